/*
 * Records where and when a trace was issued. _Init walks the current stack to a chosen frame to
 * get assembly, version, class and method, falling back to "Unknown" values. It then stamps the
 * UTC time, a process-wide sequence number taken under a lock, the process name and the thread.
 * Exception text is copied into string data members, so ExceptionStr still works when the
 * Exception property, which has no DataMember, is not carried. CompareTo orders by time, then
 * sequence.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Threading;

namespace CydaNia.Diagnostics
{
    /// <summary>
    /// Information about the location where a message was issued
    /// </summary>
    [Serializable]
    [DataContract]
    public class TraceCallSite : IComparable<TraceCallSite>
    {
        /// <summary>
        /// Shared by every instance in the process and incremented under _orderLock, because
        /// volatile alone does not make the read-and-increment atomic. It starts at 0, so the first
        /// call site gets Order 0.
        /// </summary>
        [DataMember] private static volatile UInt32 _order;
        private static readonly object _orderLock = new object();
        [DataMember] private static readonly string _processName;

        // Information about an exception thrown, if relevant.
        [DataMember]
        private string exceptiondata;
        [DataMember]
        private string exceptionMessage;

        /// <summary>
        /// Sequence number within this process; it settles ties between records with equal When.
        /// </summary>
        [DataMember]
        public UInt32 Order { get; private set; }

        [DataMember]
        public DateTime When { get; private set; }

        [DataMember]
        public string ProcessName { get; private set; }

        [DataMember]
        public string AssemblyName { get; private set; }

        [DataMember]
        public Version AssemblyVersion { get; private set; }

        [DataMember]
        public string ThreadName { get; private set; }

        [DataMember]
        public string Class { get; private set; }

        [DataMember]
        public string Method { get; private set; }

        /// <summary>
        /// Not a data member, so data-contract deserialization leaves it null and ExceptionStr
        /// falls back to the cached strings.
        /// </summary>
        public Exception Exception { get; private set; }

        static TraceCallSite()
        {
            _processName = Process.GetCurrentProcess().ProcessName;
        }

        private void _Init(int whereInCallStack, Exception exception)
        {
            // Compute call site information
            bool found = false;
            System.Reflection.MethodBase thisMeth = null;
            // Frame 0 is the constructor that called _Init, so whereInCallStack 1 is that
            // constructor's caller. From Logging.Post the value arrives as 3: frame 1 is the
            // TraceRecord constructor, frame 2 is Post and frame 3 is Post's caller.
            StackTrace stackTrace = new StackTrace(1); // frame 0 is _Init's caller
            if (stackTrace != null)
            {
                // GetFrame returns null when the index is past the end of the stack, which leads
                // to the all-"Unknown" branch.
                StackFrame stackFrame = stackTrace.GetFrame(whereInCallStack);
                if (stackFrame != null)
                {
                    thisMeth = stackFrame.GetMethod();
                    if (thisMeth != null)
                    {
                        // A method with no declaring type keeps its own name but gets placeholder
                        // assembly, version and class values.
                        if (thisMeth.DeclaringType != null)
                        {
                            AssemblyName = thisMeth.DeclaringType.Assembly.GetName().Name;
                            AssemblyVersion = thisMeth.DeclaringType.Assembly.GetName().Version;
                            Class = thisMeth.DeclaringType.Name;
                        }
                        else
                        {
                            AssemblyName = "Unknown";
                            AssemblyVersion = new Version("0.0.0.0");
                            Class = "Unknown";
                        }
                        Method = thisMeth.Name;
                        found = true;
                    }
                }
            }

            if (!found)
            {
                AssemblyName = "Unknown";
                AssemblyVersion = new Version("0.0.0.0");
                Class = "Unknown";
                Method = "Unknown";
            }

            lock (_orderLock) Order = _order++;
            When = DateTime.UtcNow;
            ProcessName = _processName;
            // An unnamed thread is shown by its managed thread id padded to at least two digits:
            // id 7 gives "07", and id 123 stays "123".
            ThreadName = !string.IsNullOrEmpty(Thread.CurrentThread.Name) ? Thread.CurrentThread.Name : Thread.CurrentThread.ManagedThreadId.ToString("00");
            Exception = exception;
            if (exception != null)
            {
                exceptionMessage = exception.Message;
                exceptiondata = exception.ToString();
            }
            else
            {
                exceptionMessage = null;
                exceptiondata = null;
            }
        }

        public TraceCallSite(Exception exception = null)
        {
            _Init(1, exception);
        }

        /// <summary>
        /// whereInCallStack counts frames above this constructor's caller; the +1 covers this
        /// constructor's own frame. If _Init throws, the exception is dropped, and properties not
        /// yet set keep their defaults.
        /// </summary>
        public TraceCallSite(int whereInCallStack, Exception exception = null)
        {
            // if it throws, ignore it.  Using convenience class makes call stack levels pretty deap sometimes.
            try
            {
                _Init(whereInCallStack + 1, exception);
            }
            catch (Exception)
            {
                // Just want to make sure that nothing happends here
            }
        }

        /// <summary>
        /// Fills the same fields from a given method without walking the stack; method and its
        /// DeclaringType must not be null.
        /// </summary>
        private TraceCallSite(System.Reflection.MethodBase method, Exception exception)
        {
            lock (_orderLock) Order = _order++;
            When = DateTime.UtcNow;
            ProcessName = _processName;

            AssemblyName = method.DeclaringType.Assembly.GetName().Name;
            AssemblyVersion = method.DeclaringType.Assembly.GetName().Version;

            ThreadName = !string.IsNullOrEmpty(Thread.CurrentThread.Name)
                             ? Thread.CurrentThread.Name
                             : Thread.CurrentThread.ManagedThreadId.ToString("00");

            Class = method.DeclaringType.Name;
            Method = method.Name;
            Exception = exception;
            if (exception != null)
            {
                exceptionMessage = exception.Message;
                exceptiondata = exception.ToString();
            }
            else
            {
                exceptionMessage = null;
                exceptiondata = null;
            }
        }

        /// <summary>
        /// Converts the stored UTC time to local time. Extended appends the sequence number, as in
        /// " (42)", and an unrecognized format gives an empty string.
        /// </summary>
        public string WhenStr(TraceFormat format)
        {
            switch (format)
            {
                case TraceFormat.Simple:
                    return When.ToLocalTime().ToString("t");

                case TraceFormat.Standard:
                    return When.ToLocalTime().ToString("yy/MM/dd - HH:mm:ss.ffff");

                case TraceFormat.Extended:
                    return When.ToLocalTime().ToString("yy/MM/dd - HH:mm:ss.ffff") + string.Format(" ({0})", Order);

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Prefers the live Exception. Without it, the cached strings are used: the message for
        /// Simple and Standard, the full text for Extended. Any other format yields an empty
        /// string.
        /// </summary>
        public string ExceptionStr(TraceFormat format)
        {
            if (Exception != null)
            {
                switch (format)
                {
                    case TraceFormat.Simple:
                        return Exception.Message;

                    case TraceFormat.Standard:
                        return Exception.Message;

                    case TraceFormat.Extended:
                        return Exception.ToString();
                }
            }

            if (exceptionMessage != null && (format == TraceFormat.Simple || format == TraceFormat.Standard))
            {
                return exceptionMessage;
            }

            if (exceptiondata != null && format == TraceFormat.Extended)
            {
                return exceptiondata;
            }

            return string.Empty;
        }

        /// <summary>
        /// Sorts chronologically, with Order settling equal timestamps; Order only ranks call sites
        /// from the same process.
        /// </summary>
        public int CompareTo(TraceCallSite other)
        {
            int result = When.CompareTo(other.When);

            if (result == 0)
            {
                result = Order.CompareTo(other.Order);
            }

            return result;
        }

        /// <summary>
        /// Groups call sites by process name, then sorts them by issue order within each process.
        /// </summary>
        public int ProcessCompareTo(TraceCallSite other)
        {
            int result = ProcessName.CompareTo(other.ProcessName);

            if (result == 0)
            {
                result = Order.CompareTo(other.Order);
            }

            return result;
        }
    }
}
