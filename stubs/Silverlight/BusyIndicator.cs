// Stands in for the Silverlight Toolkit's BusyIndicator. Nothing is drawn.
namespace System.Windows.Controls
{
    public class BusyIndicator : ContentControl
    {
        public bool IsBusy { get; set; }
        public object BusyContent { get; set; }
    }
}
