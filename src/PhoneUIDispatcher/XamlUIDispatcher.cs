/*
 * Builds a PortableUIDispatcher that queues work onto the XAML UI thread through a task scheduler
 * captured from that thread's synchronization context, so it must be created on the UI thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ThreadUtils.Dispatcher;
using Windows.Foundation;
using Windows.UI.Core;

namespace PhoneUIDispatcher
{
    public static class XamlUIDispatcher
    {
        public static bool BenignMethod()
        {
            return false;
        }

        public static PortableUIDispatcher GetDispatcher()
        {
            TaskScheduler context;
            // The check must come first, since the scheduler captures whichever context the
            // calling thread has.
            if (!Deployment.Current.Dispatcher.CheckAccess())
            {
                throw new InvalidOperationException("Can only get dispatcher from the UI thread");
            }

            context = TaskScheduler.FromCurrentSynchronizationContext();
            // The priority argument is ignored, and each method becomes a task on the captured
            // scheduler, returned as a Windows Runtime async action.
            return PortableUIDispatcherFactory.CreateCustomDispatcher((priority, method) => Task.Factory.StartNew(method.Invoke, CancellationToken.None, TaskCreationOptions.None, context).AsAsyncAction());
        }
    }
}
