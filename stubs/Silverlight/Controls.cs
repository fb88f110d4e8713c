// Stands in for the Silverlight plug-in's runtime: the elements that FlexiBox's XAML is made of. Nothing is drawn.
using System.ComponentModel;
using System.Reflection;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }

    public record struct Thickness(double Left, double Top, double Right, double Bottom);

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class UIElement
    {
        public Visibility Visibility { get; set; }
    }

    public class FrameworkElement : UIElement
    {
        internal readonly Dictionary<string, object> Names = new();
        internal readonly List<(object Target, PropertyInfo Property, string Path)> Bindings = new();
        object dataContext;

        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }

        public object DataContext
        {
            get => dataContext;
            set
            {
                if (dataContext is INotifyPropertyChanged old)
                    old.PropertyChanged -= Update;
                dataContext = value;
                if (value is INotifyPropertyChanged source)
                    source.PropertyChanged += Update;
                Update(value, new PropertyChangedEventArgs(null));
            }
        }

        /// <summary>
        /// Names are filled on the root only, so FindName on any other element gives null here,
        /// unlike Silverlight, which searches the element's whole namescope.
        /// </summary>
        public object FindName(string name) => Names.GetValueOrDefault(name);

        // Sets each {Binding Path} of this element's XAML from the DataContext.
        void Update(object sender, PropertyChangedEventArgs e)
        {
            foreach (var (target, property, path) in Bindings)
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == path)
                    property.SetValue(target, dataContext.GetType().GetProperty(path).GetValue(dataContext));
        }
    }
}

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }

    public class Control : FrameworkElement
    {
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class UserControl : Control
    {
        public UIElement Content { get; set; }

        protected void InitializeComponent()
        {
            XamlReader.LoadComponent(this);
        }
    }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;

        // What a person's click does.
        public void PerformClick()
        {
            Click?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class Border : FrameworkElement
    {
        public Thickness BorderThickness { get; set; }
        public Brush BorderBrush { get; set; }
        public UIElement Child { get; set; }
    }

    public class Panel : FrameworkElement
    {
        public Brush Background { get; set; }
        public List<UIElement> Children { get; } = new();
    }

    public class Grid : Panel
    {
    }

    public class Canvas : Panel
    {
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
        public Stretch Stretch { get; set; }
    }
}
