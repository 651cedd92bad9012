using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ZentaVik.VPNServices;

namespace ZalbeLio.Helpers
{
    /// <summary>
    /// Task helpers: a scheduler running at most N tasks at once, exception logging for tasks
    /// nobody waits for, and the machine's IP version.
    /// </summary>
    public static partial class HelperFunctions
    {
        /// <summary>
        /// Runs the queued tasks in order on at most the given number of pool threads at once.
        /// </summary>
        public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
        {
            [ThreadStatic] private static bool _currentThreadIsProcessingItems;
            private readonly LinkedList<Task> _tasks = new LinkedList<Task>();
            private readonly int _maxDegreeOfParallelism;
            private int _delegatesQueuedOrRunning;

            public LimitedConcurrencyLevelTaskScheduler(int maxDegreeOfParallelism)
            {
                _maxDegreeOfParallelism = maxDegreeOfParallelism;
            }

            public override int MaximumConcurrencyLevel => _maxDegreeOfParallelism;

            protected override void QueueTask(Task task)
            {
                lock (_tasks)
                {
                    _tasks.AddLast(task);
                    if (_delegatesQueuedOrRunning < _maxDegreeOfParallelism)
                    {
                        ++_delegatesQueuedOrRunning;
                        ThreadPool.UnsafeQueueUserWorkItem(_ => ProcessQueuedTasks(), null);
                    }
                }
            }

            private void ProcessQueuedTasks()
            {
                _currentThreadIsProcessingItems = true;
                try
                {
                    while (true)
                    {
                        Task item;
                        lock (_tasks)
                        {
                            if (_tasks.Count == 0)
                            {
                                --_delegatesQueuedOrRunning;
                                break;
                            }
                            item = _tasks.First.Value;
                            _tasks.RemoveFirst();
                        }
                        TryExecuteTask(item);
                    }
                }
                finally
                {
                    _currentThreadIsProcessingItems = false;
                }
            }

            /// <summary>
            /// Only a thread already running this scheduler's tasks may run one inline.
            /// </summary>
            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
            {
                if (!_currentThreadIsProcessingItems) return false;
                if (taskWasPreviouslyQueued && !TryDequeue(task)) return false;
                return TryExecuteTask(task);
            }

            protected override bool TryDequeue(Task task)
            {
                lock (_tasks) return _tasks.Remove(task);
            }

            protected override IEnumerable<Task> GetScheduledTasks()
            {
                lock (_tasks) return _tasks.ToArray();
            }
        }

        /// <summary>
        /// Logs the task's exceptions when it fails, so none goes unobserved, and returns the task.
        /// </summary>
        public static Task GrabExceptionsAndReturnTask(this Task task)
        {
            task.ContinueWith(HandleExceptions, TaskContinuationOptions.OnlyOnFaulted);
            return task;
        }

        public static Task<T> GrabExceptionsAndReturnTask<T>(this Task<T> task)
        {
            task.ContinueWith(HandleExceptions, TaskContinuationOptions.OnlyOnFaulted);
            return task;
        }

        /// <summary>
        /// Logs every exception a failed task holds, which marks them observed.
        /// </summary>
        public static void HandleExceptions(Task task)
        {
            if (task.Exception == null) return;
            foreach (var ex in task.Exception.Flatten().InnerExceptions)
            {
                LogException(ex);
            }
        }

        /// <summary>
        /// IPv6 when an active network interface other than loopback has an IPv6 address beyond
        /// link-local, else IPv4.
        /// </summary>
        public static Task<IpVersion> GetCurrentIpVersion()
        {
            return Task.Run(() =>
                NetworkInterface.GetAllNetworkInterfaces()
                    .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                    .Any(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetworkV6 && !unicast.Address.IsIPv6LinkLocal)
                    ? IpVersion.IPv6
                    : IpVersion.IPv4);
        }
    }
}
