/*
 * A List that raises OnInsert after Add and OnDeleteALL after RemoveAll. Both methods hide the
 * base ones with new, so calls through a List<T> reference, and other changes such as AddRange,
 * Insert or Remove, raise no event.
 */
using System;
using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// 带通知的列表：Add 之后触发 OnInsert，RemoveAll 之后触发 OnDeleteALL
    /// </summary>
    public class PList<T> : List<T>
    {
        public event EventHandler OnInsert;      //新增后
        public event EventHandler OnDeleteALL;   //批量删除后

        public new void Add(T item)
        {
            try
            {
                base.Add(item);
                // The item is already in the list when handlers run. A handler exception is logged
                // and the item stays.
                OnInsert?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        public new int RemoveAll(Predicate<T> match)
        {
            int count = 0;
            try
            {
                count = base.RemoveAll(match);
                // Raised even when nothing matched and count is 0.
                OnDeleteALL?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
            // After an exception this is 0, even if the handler threw after base.RemoveAll had
            // already removed items.
            return count;
        }
    }
}
