using System;
using System.Reflection;
using System.Threading;

namespace NorraTix
{
    /// <summary>
    /// Runs one method of a client on a worker thread for a Begin/End pair, and holds its result:
    /// the return value, or the exception the method threw.
    /// </summary>
    public class AsyncResultEx : IAsyncResult
    {
        private readonly object _owner;
        private readonly MethodInfo _method;
        private readonly AsyncCallback _callback;
        private readonly object _state;
        private readonly object[] _args;
        private readonly ManualResetEvent _done = new ManualResetEvent(false);
        private Thread _thread;
        private volatile bool _completed;
        private object _result;

        internal AsyncResultEx(object owner, MethodInfo method, AsyncCallback callback, object state, object[] args)
        {
            _owner = owner;
            _method = method;
            _callback = callback;
            _state = state;
            _args = args;
        }

        /// <summary>Gets the worker thread, set before the thread starts.</summary>
        internal Thread AsyncThread
        {
            get { return _thread; }
        }

        internal void Start()
        {
            _thread = new Thread(Run);
            _thread.IsBackground = true;
            _thread.Start();
        }

        private void Run()
        {
            try
            {
                _result = _method.Invoke(_owner, _args);
            }
            catch (TargetInvocationException x)
            {
                _result = x.InnerException ?? x;
            }
            catch (Exception x)
            {
                _result = x;
            }
            _completed = true;
            _done.Set();
            if (_callback != null)
            {
                _callback(this);
            }
        }

        /// <summary>
        /// Waits for the method to end and returns its result, or the exception it threw as the value.
        /// Any overload of the started method's name on the same owner is accepted.
        /// </summary>
        internal object Finish(object owner, MethodInfo method)
        {
            if (owner != _owner || method == null || method.Name != _method.Name)
            {
                throw new ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "The IAsyncResult object supplied to End{0} was not returned from the corresponding Begin{0} method on this class.", method == null ? "" : method.Name), "asyncResult");
            }
            _done.WaitOne();
            return _result;
        }

        public object AsyncState
        {
            get { return _state; }
        }

        public WaitHandle AsyncWaitHandle
        {
            get { return _done; }
        }

        public bool CompletedSynchronously
        {
            get { return false; }
        }

        public bool IsCompleted
        {
            get { return _completed; }
        }
    }
}
