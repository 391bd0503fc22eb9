using System;


namespace CydaNia.Diagnostics
{
    /// <summary>
    /// Describes the trace record format preference.
    /// </summary>
    /// <remarks>
    /// <para>The simple format is "Message" only. The Standard format is
    /// "Message [ Type ] - Time". And the Extended format is
    /// "Type : Message - Time x.yy.zzz"</para>
    /// </remarks>
    [Serializable]
    public enum TraceFormat
    {
        /// <summary>
        /// Selects the simple trace message source-only format.
        /// </summary>
        Simple,

        /// <summary>
        /// Selects the standard Message/Type/Time format.
        /// </summary>
        Standard,

        /// <summary>
        /// Selects the extended Type/Message/Time/Days format.
        /// </summary>
        Extended
    }
}
