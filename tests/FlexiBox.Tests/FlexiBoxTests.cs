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
    static readonly Dictionary<string, int> Widths = new() { ["thumb"] = 40, ["small"] = 60, ["medium"] = 80, ["large"] = 100 };
    static readonly ConcurrentQueue<string> Asked = new();
    static readonly string Site = Serve();

    static string Serve()
    {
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
        Assert.Equal("64px", HtmlPage.Plugin.GetAttribute("width"));
        Assert.Equal("34px", HtmlPage.Plugin.GetAttribute("height"));
        Assert.Equal(Visibility.Visible, Visible(app, "ContractButton"));
        Assert.Equal(Visibility.Visible, Visible(app, "ExpandButton"));
    }
}
