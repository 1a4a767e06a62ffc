/*
 * An ObservableCollection that records the SynchronizationContext of the thread that constructs it
 * and raises its change notifications on that context. Handlers, such as bound UI, therefore run
 * on the creating thread even when a worker thread changes the collection. Exceptions thrown by
 * handlers are logged and not passed back to the code that changed the collection.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace Common
{
    /// <summary>
    /// 可跨线程修改的集合：变更事件在创建时的同步上下文（界面线程）上触发，没有上下文时直接触发
    /// </summary>
    public class AsyncObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Captured once, when the collection is constructed. It is null when the collection is
        /// created on a thread with no context, and events then fire directly on whichever thread
        /// makes the change.
        /// </summary>
        private readonly SynchronizationContext context = SynchronizationContext.Current;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            try
            {
                // Send is synchronous: the changing thread waits until the handler has finished on
                // the captured context. On that context itself, the event is raised directly
                // without dispatching.
                if (context == null || SynchronizationContext.Current == context) base.OnCollectionChanged(e);
                else context.Send(state => base.OnCollectionChanged(e), null);
            }
            catch (Exception ex)
            {
                // Only the notification fails. The item change made by the base method has already
                // happened.
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            try
            {
                if (context == null || SynchronizationContext.Current == context) base.OnPropertyChanged(e);
                else context.Send(state => base.OnPropertyChanged(e), null);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
    }
}
