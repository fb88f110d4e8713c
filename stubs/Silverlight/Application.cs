// Stands in for the Silverlight plug-in's runtime: the application, its start and the UI thread.
using System.Windows.Markup;
using System.Windows.Threading;

namespace System.Windows
{
    public class Application
    {
        public static Application Current { get; private set; }
        public SilverlightHost Host { get; } = new SilverlightHost();
        public UIElement RootVisual { get; set; }
        public event EventHandler<StartupEventArgs> Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public Application()
        {
            Current = this;
        }

        protected void InitializeComponent()
        {
            XamlReader.LoadComponent(this);
        }

        // What the plug-in does once the page has handed in its initParams: Startup, on the UI thread.
        public void Start()
        {
            // Startup is only queued here and fires when Dispatcher.Run drains the queue; in
            // Silverlight the plug-in raises Startup itself, with no call from the page.
            Deployment.Current.Dispatcher.BeginInvoke(() => Startup?.Invoke(this, new StartupEventArgs()));
        }

        internal bool Handle(Exception exception)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(exception);
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }
    }

    public class SilverlightHost
    {
        public IDictionary<string, string> InitParams { get; } = new Dictionary<string, string>();
    }

    public class StartupEventArgs : EventArgs
    {
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception exceptionObject)
        {
            ExceptionObject = exceptionObject;
        }

        public Exception ExceptionObject { get; }
        public bool Handled { get; set; }
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }
}

namespace System.Windows.Threading
{
    using System.Collections.Concurrent;

    // The UI thread: work queued here, and the completions of WebClient's downloads started here.
    public class Dispatcher : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback, object)> queue = new();
        int underWay;

        public void BeginInvoke(Action action)
        {
            Post(_ => action(), null);
        }

        public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));
        public override void OperationStarted() => Interlocked.Increment(ref underWay);
        public override void OperationCompleted() => Interlocked.Decrement(ref underWay);

        // Works through the queue until nothing is queued or under way.
        public void Run()
        {
            SetSynchronizationContext(this);
            // Run returns once nothing is queued or under way; Silverlight's Dispatcher has no
            // Run, as the plug-in pumps its UI thread itself.
            while (queue.Count > 0 || Volatile.Read(ref underWay) > 0)
            {
                if (!queue.TryTake(out var work, 100))
                    continue;
                try
                {
                    work.Item1(work.Item2);
                }
                catch (Exception exception)
                {
                    if (Application.Current?.Handle(exception) != true)
                        throw;
                }
            }
        }
    }
}
