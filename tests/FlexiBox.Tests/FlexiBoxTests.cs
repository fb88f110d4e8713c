/*
 * Starts FlexiBox through HostPage.Start against a small HTTP server on the loopback address, then
 * checks what the page is left with: the picture's width, the busy indicator, the plug-in's size,
 * the buttons' visibility, the border, and the paths the server was asked for. Serve runs once,
 * when the class is first used. Its background loop records each request in Asked, and each test's
 * Start clears Asked first.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FlexiBox;
using StbImageWriteSharp;
using Xunit;

// The stand-in's state is static, as the plug-in's is.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// FlexiBox started as the host page starts it, against pictures served on 127.0.0.1:
// NAME.png is a picture WIDTH x WIDTH/2 for the widths below, text.png is not a picture, anything else is 404.
public class FlexiBoxTests
{
    /// <summary>
    /// Shown compares widths, so a picture is told apart by its width alone: thumb 40, small 60,
    /// medium 80, large 100.
    /// </summary>
    static readonly Dictionary<string, int> Widths = new() { ["thumb"] = 40, ["small"] = 60, ["medium"] = 80, ["large"] = 100 };
    static readonly ConcurrentQueue<string> Asked = new();
    static readonly string Site = Serve();

    static string Serve()
    {
        // Port 0 lets the system pick a free port, which is read back and released for
        // HttpListener to take.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string site = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(site);
        listener.Start();
        Task.Run(() =>
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Asked.Enqueue(context.Request.Url.PathAndQuery);
                // Only the file name counts, so pics/small.png and elsewhere/large.png are served
                // like small.png and large.png.
                string name = Path.GetFileNameWithoutExtension(context.Request.Url.AbsolutePath);
                var body = new MemoryStream();
                if (name == "text")
                    body.Write("not a picture"u8);
                else if (Widths.TryGetValue(name, out int width))
                    new ImageWriter().WritePng(new byte[width * width / 2 * 3], width, width / 2, ColorComponents.RedGreenBlue, body);
                else
                    context.Response.StatusCode = 404;
                context.Response.OutputStream.Write(body.ToArray());
                context.Response.Close();
            }
        });
        return site;
    }

    static App Start(string initParams, string page = "page.html")
    {
        Asked.Clear();
        return HostPage.Start(Site + page, initParams);
    }

    static int Shown(App app) => (HostPage.Find<Image>(app, "image1").Source as BitmapImage)?.PixelWidth ?? 0;
    static Visibility Visible(App app, string button) => HostPage.Find<Button>(app, button).Visibility;
    static BusyIndicator Busy(App app) => HostPage.Find<BusyIndicator>(app, "busyIndicator1");

    [Fact]
    public void StartShowsTheSmallPictureAndFitsThePluginToIt()
    {
        App app = Start("thumb_url=thumb.png,small_url=small.png,large_url=large.png,border=2");

        Assert.Equal(60, Shown(app));
        Assert.False(Busy(app).IsBusy);
        // Small is 60 x 30, and border=2 adds 2 on each side: 60+4 = 64 and 30+4 = 34.
        Assert.Equal("64px", HtmlPage.Plugin.GetAttribute("width"));
        Assert.Equal("34px", HtmlPage.Plugin.GetAttribute("height"));
        Assert.Equal(Visibility.Visible, Visible(app, "ContractButton"));
        Assert.Equal(Visibility.Visible, Visible(app, "ExpandButton"));
    }

    [Fact]
    public void ModePicksTheFirstSizeOrFallsBack()
    {
        Assert.Equal(100, Shown(Start("mode=large,thumb_url=thumb.png,small_url=small.png,large_url=large.png")));
        // medium_url is not set here, so thumb (40) is shown; in the next line there is no thumb
        // either, so small (60) is shown.
        Assert.Equal(40, Shown(Start("mode=medium,thumb_url=thumb.png,large_url=large.png")));
        Assert.Equal(60, Shown(Start("mode=medium,small_url=small.png,large_url=large.png")));
    }

    [Fact]
    public void PlusAndMinusStepBetweenTheSetSizes()
    {
        App app = Start("thumb_url=thumb.png,small_url=small.png,large_url=large.png,border=2");

        HostPage.Click(app, "ExpandButton");
        Assert.Equal(100, Shown(app));
        // Large, 100 wide, plus twice the border of 2 gives 104px; at the top size ExpandButton is
        // collapsed.
        Assert.Equal("104px", HtmlPage.Plugin.GetAttribute("width"));
        Assert.Equal(Visibility.Collapsed, Visible(app, "ExpandButton"));
        HostPage.Click(app, "ContractButton");
        Assert.Equal(60, Shown(app));
        HostPage.Click(app, "ContractButton");
        Assert.Equal(40, Shown(app));
        Assert.Equal("44px", HtmlPage.Plugin.GetAttribute("width"));
        Assert.Equal(Visibility.Collapsed, Visible(app, "ContractButton"));
        Assert.Equal(Visibility.Visible, Visible(app, "ExpandButton"));
    }

    [Fact]
    public void RelativePicturesComeFromThePagesFolderAndAbsoluteOnesAsTheyAre()
    {
        // The page's folder is folder/, and its query and fragment are not carried over, while the
        // picture keeps its own ?v=2.
        Start($"small_url=pics/small.png?v=2,large_url={Site}elsewhere/large.png", "folder/page.html?id=7#top");

        Assert.Equal(new[] { "/folder/pics/small.png?v=2", "/elsewhere/large.png" }, Asked);
    }

    [Fact]
    public void PreloadFetchesEverySetSizeUnlessTurnedOff()
    {
        Start("thumb_url=thumb.png,small_url=small.png,large_url=large.png");
        Assert.Equal(new[] { "/small.png", "/thumb.png", "/large.png" }, Asked);

        App app = Start("thumb_url=thumb.png,small_url=small.png,large_url=large.png,preload=false");
        // With preload=false only the shown picture is fetched; large is fetched only when the
        // plus click needs it.
        Assert.Equal(new[] { "/small.png" }, Asked);
        HostPage.Click(app, "ExpandButton");
        Assert.Equal(new[] { "/small.png", "/large.png" }, Asked);
        Assert.Equal(100, Shown(app));
    }

    [Fact]
    public void APictureThatFailsLeavesTheErrorOrTheCurrentPicture()
    {
        // A 404 and a body that is not a picture both leave the busy indicator up with the error
        // text.
        foreach (string broken in new[] { "missing.png", "text.png" })
        {
            App first = Start("small_url=" + broken);
            Assert.True(Busy(first).IsBusy);
            Assert.Equal("Error loading image", Busy(first).BusyContent);
        }

        App app = Start("small_url=small.png,large_url=missing.png,preload=false");
        HostPage.Click(app, "ExpandButton");
        Assert.Equal(60, Shown(app));
        // No border is set, so 66 = 60 + 2 x 3 shows a default border of 3 around the small
        // picture, which is still shown.
        Assert.Equal("66px", HtmlPage.Plugin.GetAttribute("width"));
    }

    [Fact]
    public void BorderTakesItsWidthAndColour()
    {
        static Color BorderColor(App app) => ((SolidColorBrush)HostPage.Find<Border>(app, "border1").BorderBrush).Color;

        App app = Start("border=5,border_color=Red");
        Assert.Equal(new Thickness(5, 5, 5, 5), HostPage.Find<Border>(app, "border1").BorderThickness);
        Assert.Equal(Color.FromArgb(255, 255, 0, 0), BorderColor(app));
        Assert.Equal(Color.FromArgb(128, 255, 0, 0), BorderColor(Start("border_color=#80FF0000")));
        Assert.Equal(Color.FromArgb(255, 0, 0, 0), BorderColor(Start("border_color=nocolour")));
        // Empty initParams give the default border colour, 51 for each of red, green and blue.
        Assert.Equal(Color.FromArgb(255, 51, 51, 51), BorderColor(Start("")));
        Assert.ThrowsAny<Exception>(() => "".ToColorEx());
    }

    [Fact]
    public void AnUnhandledErrorIsReportedToThePage()
    {
        Start("");
        TextWriter error = Console.Error;
        var page = new StringWriter();
        // HtmlWindow.Eval writes its script to Console.Error, so the script is caught in page, and
        // Console.Error is put back in finally.
        Console.SetError(page);
        try
        {
            Deployment.Current.Dispatcher.BeginInvoke(() => throw new InvalidOperationException("broken \"here\""));
            // Run rethrows an exception that UnhandledException leaves unhandled, so Run returning
            // here shows that App marks the exception as handled.
            Deployment.Current.Dispatcher.Run();
        }
        finally
        {
            Console.SetError(error);
        }
        // The message's double quotes come out as single quotes in the script.
        Assert.StartsWith("throw new Error(\"Unhandled Error in Silverlight Application broken 'here'", page.ToString());
    }
}
