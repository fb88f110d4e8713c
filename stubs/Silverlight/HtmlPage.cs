// Stands in for the Silverlight plug-in's runtime: the page that hosts the plug-in.
namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        public static HtmlWindow Window { get; } = new HtmlWindow();
        public static HtmlDocument Document { get; } = new HtmlDocument();
        public static HtmlElement Plugin { get; } = new HtmlElement();
    }

    public class HtmlWindow
    {
        // No script engine here: the script goes to standard error.
        public object Eval(string code)
        {
            Console.Error.WriteLine(code);
            return null;
        }
    }

    public class HtmlDocument
    {
        public Uri DocumentUri { get; set; }
    }

    public class HtmlElement
    {
        readonly Dictionary<string, string> attributes = new();

        public string GetAttribute(string name) => attributes.GetValueOrDefault(name);
        public void SetAttribute(string name, string value) => attributes[name] = value;
    }
}
