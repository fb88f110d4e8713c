// Stands in for the Silverlight plug-in's runtime: the XAML loader behind InitializeComponent and XamlReader.Load.
using System.Drawing;
using System.Globalization;
using System.Windows.Controls;
using System.Xml.Linq;
using Color = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace System.Windows.Markup
{
    public static class XamlReader
    {
        public static object Load(string xaml) => Build(XElement.Parse(xaml), null, null);

        // What Silverlight's build generates as InitializeComponent: the XAML resource of the component's class.
        internal static void LoadComponent(object component)
        {
            Type type = component.GetType();
            using Stream xaml = type.Assembly.GetManifestResourceStream(type.FullName + ".xaml");
            Build(XElement.Load(xaml), component, component);
        }

        static object Build(XElement element, object target, object root)
        {
            // Element names are matched by local name against this assembly's types alone,
            // ignoring the XML namespace that Silverlight uses to resolve them.
            target ??= Activator.CreateInstance(typeof(XamlReader).Assembly.GetTypes().Single(t => t.Name == element.Name.LocalName));
            root ??= target;
            var scope = root as FrameworkElement;
            foreach (XAttribute attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                string name = attribute.Name.LocalName, text = attribute.Value;
                var property = target.GetType().GetProperty(name);
                var handler = target.GetType().GetEvent(name);
                if (name == "Name")
                    scope.Names[text] = target;
                else if (handler != null)
                    handler.AddEventHandler(target, Delegate.CreateDelegate(handler.EventHandlerType, root, text));
                else if (text.StartsWith("{Binding "))
                    scope.Bindings.Add((target, property, text[9..^1].Trim()));
                else if (property != null)
                    property.SetValue(target, Convert(text, property.PropertyType));
            }
            // property elements such as Application.Resources are passed over
            foreach (XElement child in element.Elements().Where(e => !e.Name.LocalName.Contains('.')))
            {
                object item = Build(child, null, root);
                if (target is Panel panel)
                    panel.Children.Add((UIElement)item);
                else
                    (target.GetType().GetProperty("Child") ?? target.GetType().GetProperty("Content")).SetValue(target, item);
            }
            return target;
        }

        static object Convert(string text, Type type)
        {
            if (type.IsEnum)
                return Enum.Parse(type, text);
            if (type == typeof(Media.Brush))
            {
                var color = ColorTranslator.FromHtml(text);
                return new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
            }
            return System.Convert.ChangeType(text, type == typeof(object) ? typeof(string) : type, CultureInfo.InvariantCulture);
        }
    }
}
