using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZalbeLio.Components.Events
{
    /// <summary>
    /// Waits until Prop takes one of a set of values. Only one wait at a time: each call replaces
    /// the semaphore and the allowed set.
    /// </summary>
    public class WaitUntil<T>
    {
        SemaphoreSlim _gotAllowed;
        T _prop;
        IEnumerable<T> _allowedValues;
        readonly object _releaseLock = new object();
        public T Prop {
            get { return _prop; }
            set {
                _prop = value;
                lock (_releaseLock)
                    if (_allowedValues != null && _allowedValues.Contains(value) && _gotAllowed.CurrentCount == 0)
                        _gotAllowed.Release();
            }
        }
        public async Task<bool> WaitUntilPropertyIs(int timeout, IEnumerable<T> allowedValues)
        {
            _gotAllowed = new SemaphoreSlim(0, 1);
            _allowedValues = allowedValues;
            // A value already allowed returns true at once. The timeout is in milliseconds.
            bool success = _allowedValues.Contains(Prop);
            if (!success) success = await _gotAllowed.WaitAsync(timeout);
            return success;
        }
    }


}
