// Stand-in for the Windows Phone UI platform (System.Windows and Microsoft.Phone.Controls): the
// application's UI thread, the host's size, the element tree the game adds a browser to, and an
// embedded web browser that renders nothing. Navigate loads a page by raising Navigated on the UI
// thread with the address it was sent to, so a caller plays a web page by sending the browser to
// the address that page would redirect to.
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;

namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Stretch
    }

    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom,
        Stretch
    }

    public sealed class Deployment
    {
        public static Deployment Current { get; } = new Deployment();

        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    /// <summary>
    /// The UI thread: one thread running a message loop, with a synchronization context that
    /// queues to it. Work queued with BeginInvoke runs there in order. As on the phone, an
    /// exception that the work leaves unhandled ends the app.
    /// </summary>
    public sealed class Dispatcher
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly Thread thread;

        internal Dispatcher()
        {
            thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Name = "UI thread";
            thread.Start();
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == thread;
        }

        public void BeginInvoke(Action action)
        {
            queue.Add(action);
        }

        private void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(this));
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                action();
            }
        }

        private sealed class DispatcherSynchronizationContext : SynchronizationContext
        {
            private readonly Dispatcher dispatcher;

            public DispatcherSynchronizationContext(Dispatcher dispatcher)
            {
                this.dispatcher = dispatcher;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                dispatcher.BeginInvoke(() => d(state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }

    public sealed class Application
    {
        public static Application Current { get; } = new Application();

        public Host Host { get; } = new Host();
    }

    public sealed class Host
    {
        public Content Content { get; } = new Content();
    }

    /// <summary>
    /// The phone's screen in portrait.
    /// </summary>
    public sealed class Content
    {
        public double ActualWidth
        {
            get { return 480; }
        }

        public double ActualHeight
        {
            get { return 800; }
        }
    }

    public class UIElement
    {
        public Visibility Visibility { get; set; }
    }

    public class FrameworkElement : UIElement
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public FrameworkElement Parent { get; internal set; }
    }
}

namespace System.Windows.Controls
{
    public sealed class Grid : FrameworkElement
    {
        public Grid()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; }
    }

    /// <summary>
    /// The surface the game draws on; it shows nothing here.
    /// </summary>
    public sealed class DrawingSurface : FrameworkElement
    {
    }

    /// <summary>
    /// A panel's children; an element added becomes the panel's child.
    /// </summary>
    public sealed class UIElementCollection : Collection<UIElement>
    {
        private readonly FrameworkElement owner;

        internal UIElementCollection(FrameworkElement owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            FrameworkElement element = item as FrameworkElement;
            if (element != null)
            {
                element.Parent = owner;
            }
        }
    }
}

namespace System.Windows.Navigation
{
    public sealed class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }
}

namespace Microsoft.Phone.Controls
{
    public sealed class WebBrowser : FrameworkElement
    {
        public event EventHandler<NavigationEventArgs> Navigated;

        public bool IsScriptEnabled { get; set; }

        public Uri Source { get; private set; }

        public void Navigate(Uri uri)
        {
            Source = uri;
            Deployment.Current.Dispatcher.BeginInvoke(() => OnNavigated(uri));
        }

        /// <summary>
        /// A page given as a string has no address.
        /// </summary>
        public void NavigateToString(string html)
        {
            Source = null;
            Deployment.Current.Dispatcher.BeginInvoke(() => OnNavigated(null));
        }

        public Task ClearCookiesAsync()
        {
            return Task.CompletedTask;
        }

        private void OnNavigated(Uri uri)
        {
            EventHandler<NavigationEventArgs> handler = Navigated;
            if (handler != null)
            {
                handler(this, new NavigationEventArgs(uri));
            }
        }
    }
}
