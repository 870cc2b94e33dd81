/*
 * Checks that a dispatcher obtained on the UI thread runs work queued from a thread-pool thread on
 * the UI thread, and that asking for the dispatcher off the UI thread throws
 * InvalidOperationException.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using PhoneUIDispatcher;
using ThreadUtils.Dispatcher;
using Windows.UI.Core;
using Xunit;

public class PhoneUIDispatcherTests
{
    [Fact]
    public async Task WorkQueuedFromAnotherThreadRunsOnTheUIThreadAndTheDispatcherIsRefusedOffIt()
    {
        TaskCompletionSource<PortableUIDispatcher> taken = new TaskCompletionSource<PortableUIDispatcher>();
        // GetDispatcher only works on the UI thread, so it is fetched inside BeginInvoke.
        Deployment.Current.Dispatcher.BeginInvoke(() => taken.SetResult(XamlUIDispatcher.GetDispatcher()));
        PortableUIDispatcher dispatcher = await taken.Task;

        bool onUIThread = false;
        await Task.Run(() => dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => onUIThread = Deployment.Current.Dispatcher.CheckAccess()).AsTask());

        Assert.True(onUIThread);
        Assert.Throws<InvalidOperationException>(() => XamlUIDispatcher.GetDispatcher());
    }
}
