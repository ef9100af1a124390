/*
 * Plain property holders: TaskInfo records a task's id, state, start and optional end time, error
 * text, context object and callback name, and is marked COM-visible, while NotificationInfo pairs
 * a task id with a type, result and message.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace CalreRen.FoxCore
{
    [ComVisible(true)]
    public class TaskInfo
    {
        [ComVisible(true)]
        public string Id { get; set; }
        [ComVisible(true)]
        public TaskState State { get; set; }
        [ComVisible(true)]
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Nullable, so it stays null until a caller assigns an end time.
        /// </summary>
        [ComVisible(true)]
        public DateTime? EndTime { get; set; }
        [ComVisible(true)]
        public string Error { get; set; }
        [ComVisible(true)]
        public object Context { get; set; }
        [ComVisible(true)]
        public string Callback { get; set; }
    }

    public class NotificationInfo
    {
        public string TaskId { get; set; }
        public string Type { get; set; }
        public object Result { get; set; }
        public string Message { get; set; }
    }
}
