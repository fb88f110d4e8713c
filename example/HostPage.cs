// The host page's part of FlexiBox, with no browser here: the page's address, the plug-in's <object>
// element with its initParams, FlexiBox started, and what the page would show.
// dotnet run --project example -- PAGE_URL INIT_PARAMS [+|-]...
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FlexiBox;

/// <summary>
/// Start and Click each run the dispatcher until nothing is queued or under way, so Show, called
/// after them, reads the page once that work has settled.
/// </summary>
public static class HostPage
{
    public static void Main(string[] args)
    {
        // args[0] must be an absolute page address and args[1] the initParams text; fewer than two
        // arguments throws before anything starts.
        App app = Start(args[0], args[1]);
        Console.WriteLine(Show(app));
        foreach (string step in args.Skip(2))
        {
            // Any argument other than "+" counts as a click on ContractButton.
            Click(app, step == "+" ? "ExpandButton" : "ContractButton");
            Console.WriteLine(Show(app));
        }
    }

    // <object width="100" height="100"> with <param name="initParams" value="key=value,...">
    public static App Start(string pageUrl, string initParams)
    {
        HtmlPage.Document.DocumentUri = new Uri(pageUrl);
        HtmlPage.Plugin.SetAttribute("width", "100");
        HtmlPage.Plugin.SetAttribute("height", "100");
        var app = new App();
        foreach (string pair in initParams.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the first '=' splits, so "a=b=c" gives a the value "b=c"; a pair with no '='
            // throws, and a repeated key keeps its last value.
            string[] keyValue = pair.Split('=', 2);
            app.Host.InitParams[keyValue[0]] = keyValue[1];
        }
        // Start only queues Startup; Run carries it out and returns once idle.
        app.Start();
        Deployment.Current.Dispatcher.Run();
        return app;
    }

    /// <summary>
    /// A name the root does not hold gives null, and a root that is not a FrameworkElement throws.
    /// </summary>
    public static T Find<T>(App app, string name) => (T)((FrameworkElement)app.RootVisual).FindName(name);

    public static void Click(App app, string buttonName)
    {
        Find<Button>(app, buttonName).PerformClick();
        Deployment.Current.Dispatcher.Run();
    }

    public static string Show(App app)
    {
        var image = Find<Image>(app, "image1").Source as BitmapImage;
        var busy = Find<BusyIndicator>(app, "busyIndicator1");
        var border = Find<Border>(app, "border1");
        return $"plug-in {HtmlPage.Plugin.GetAttribute("width")} x {HtmlPage.Plugin.GetAttribute("height")}; "
            + $"image1 {(image == null ? "none" : $"{image.PixelWidth} x {image.PixelHeight}")}; "
            + $"busy {busy.IsBusy} \"{busy.BusyContent}\"; "
            + $"- {Find<Button>(app, "ContractButton").Visibility}, + {Find<Button>(app, "ExpandButton").Visibility}; "
            + $"border {border.BorderThickness.Left} {((SolidColorBrush)border.BorderBrush).Color}";
    }
}
