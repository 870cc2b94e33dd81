// Plays the game's part for PhoneUIDispatcher: takes the dispatcher on the UI thread, queues work
// to it from other threads, and shows that it can't be taken off the UI thread.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PhoneUIDispatcher;
using ThreadUtils.Dispatcher;
using Windows.UI.Core;

static class Program
{
    static void Main()
    {
        TaskCompletionSource<PortableUIDispatcher> taken = new TaskCompletionSource<PortableUIDispatcher>();
        Deployment.Current.Dispatcher.BeginInvoke(() => taken.SetResult(XamlUIDispatcher.GetDispatcher()));
        PortableUIDispatcher dispatcher = taken.Task.Result;
        Console.WriteLine("dispatcher taken on the UI thread");

        Task[] workers = new Task[3];
        for (int i = 0; i < workers.Length; i++)
        {
            int worker = i;
            workers[i] = Task.Run(() =>
            {
                int from = Environment.CurrentManagedThreadId;
                dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                    Console.WriteLine("work " + worker + " queued from thread " + from + " ran on " + Thread.CurrentThread.Name
                        + " (on the UI thread: " + Deployment.Current.Dispatcher.CheckAccess() + ")")).AsTask().Wait();
            });
        }
        Task.WaitAll(workers);

        try
        {
            XamlUIDispatcher.GetDispatcher();
        }
        catch (InvalidOperationException e)
        {
            Console.WriteLine("off the UI thread: InvalidOperationException: " + e.Message);
        }
    }
}
