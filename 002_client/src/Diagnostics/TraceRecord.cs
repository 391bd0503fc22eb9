/*
 * A trace entry holding a new Guid, version 1, category, level, call site and a message object,
 * which may be a string, an enum display or a StackTrace. In data contracts the message travels as
 * its ToString text under the name "Message", so a deserialized record holds a string there.
 * ToString fills a resource template chosen by TraceFormat with eleven positional values.
 */
using System;
using System.Runtime.Serialization;
using CydaNia.Data.ClientTypes;
using CydaNia.Diagnostics.Properties;

namespace CydaNia.Diagnostics
{
    /// <summary>
    /// The data record by which activity is message between applications
    /// </summary>

    [Serializable]
    [DataContract]
    [KnownType(typeof(TraceCallSite))]
    public class TraceRecord
    {
        [DataMember] public readonly Guid Id;

        [DataMember]
        public int Version { get; private set; }

        [DataMember]
        public TraceCategory Category { get; private set; }

        [DataMember]
        public ActivityLogLevel Level { get; private set; }

        [DataMember]
        public TraceCallSite CallSite { get; private set; }

        /// <summary>
        /// The private constructor turns null details into an empty string, so FormattedMessage
        /// never calls ToString on null for records built here.
        /// </summary>
        public object Message { get; private set; }
        [DataMember(Name = "Message")]
        public string FormattedMessage
        {
            get { return Message.ToString(); }
            // Used by deserialization; it replaces the original message object with its text.
            set
            {
                Message = value;
            }
        }

        // Required by deserializations that run on classes that are otherwise automatically registered for deserialization
        // Not required by C# but the compiler apparently forgets when the of serialization trait changes?!
        static TraceRecord()
        {
            DiagnosticsResourcesEnums.Register();
        }

        private TraceRecord(TraceCategory category, ActivityLogLevel level, TraceCallSite callsite, object details)
        {
            Id = Guid.NewGuid();
            Version = 1;
            Category = category;
            Level = level;
            CallSite = callsite;
            Message = details ?? string.Empty;
        }

        /// <summary>
        /// A whereInCallStack of 0 records the method that builds the record, and 1 records its
        /// caller. The +1 here and the +1 in TraceCallSite skip the two constructor frames.
        /// </summary>
        public TraceRecord(TraceCategory category, ActivityLogLevel level, int whereInCallStack, Exception exception = null) : this(category, level, new TraceCallSite(whereInCallStack + 1, exception), null)
        {
        }

        public TraceRecord(TraceCategory category, ActivityLogLevel level, int whereInCallStack, object details) : this(category, level, new TraceCallSite(whereInCallStack + 1), details)
        {
        }

        public TraceRecord(TraceCategory category, ActivityLogLevel level, int whereInCallStack, Exception exception, object details) : this(category, level, new TraceCallSite(whereInCallStack + 1, exception), details)
        {
        }

        public string CategoryStr
        {
            get { return MaFormat.FormatEnum<TraceCategory>(DiagnosticsResources.ResourceManager, Category); }
        }

        public string TraceLevelStr
        {
            get { return MaFormat.FormatEnum<ActivityLogLevel>(DiagnosticsResources.ResourceManager, Level); }
        }

        public override string ToString()
        {
            return ToString(TraceFormat.Standard);
        }

        public string ToString(TraceFormat format)
        {

            // Looks up the template for this format through the resource manager. The template
            // must refer to the values below by position, 0 to 10, in this order.
            string formatText = MaFormat.FormatEnumAlt<TraceFormat>(DiagnosticsResources.ResourceManager, "Format_", format);

            return string.Format(
                formatText,
                CategoryStr,                                // tm_category
                TraceLevelStr,                              // tm_level 
                CallSite.WhenStr(format),                   // cs_when
                CallSite.ProcessName,                       // cs_processName
                CallSite.AssemblyName,                      // cs_assemblyName 
                CallSite.AssemblyVersion,                   // cs_assemblyVersion
                CallSite.ThreadName,                        // cs_threadName
                CallSite.Class,                             // cs_class
                CallSite.Method,                            // cs_method
                CallSite.ExceptionStr(format),              // Exception string formatting applied to cs_extra
                Message                                     // tm details
            );


        }
    }
}
