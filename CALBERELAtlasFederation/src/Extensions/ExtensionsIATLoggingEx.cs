extern alias AtlasSrvExport;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using AtlasSrvExport::CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.Federation.Extensions
{
    /// <summary>
    /// Summary description for ExtensionsIAtLogging.
    /// </summary>
    public static class ExtensionsIATLoggingEx
    {
        /// <summary>
        /// Trace a Xphone log item with log type (0x0000000F) Security
        /// </summary>
        /// <param name="a_log"><see cref="IATLoggingEx"/></param>
        /// <param name="a_msg">obj for parsed to the message of log item</param>
        /// <param name="a_params">obj array for parsed to the message of log item</param>
        ///  <param name="a_type">The type of the event is passed via ETW to any event consumer, e.g. Debugview, when the event is delivered. The default type is defined in TraceManagerExtended.cs and defined dynamically in TraceLogSubsystem() </param>
        /// <param name="a_memberName">name of the method called TRACE, get autоmatically by compiler</param>
        /// <param name="a_filePath">the file name of the file calling TRACE, get autоmatically by compiler</param>
        /// <param name="a_lineNumber">the line number of the line calling TRACE, get autоmatically by compiler</param>
        public static void TRACEHIGH(this IATLoggingEx a_log, object a_msg, IEnumerable<object>
            a_params = null, ATLogEventType a_type = ATLogEventType.Security, [CallerMemberName] string a_memberName = "", [CallerFilePath] string
                                            a_filePath = "", [CallerLineNumber] int a_lineNumber = 0)
        {
            // TRACEHIGH always logs at Debug9, one level above TRACE, which uses Debug8.
            a_log.TRACE(a_msg, a_params, a_type, ATLogLevel.Debug9, a_memberName, a_filePath, a_lineNumber);
        }

        /// <summary>
        /// Trace a Xphone log item with log type
        /// </summary>
        /// <param name="a_log"><see cref="IATLoggingEx"/></param>
        /// <param name="a_msgFunc">function for parsed to the message of log item</param>
        /// <param name="a_type">The type of the event is passed via ETW to any event consumer, e.g. Debugview, when the event is delivered. The default type is defined in TraceManagerExtended.cs and defined dynamically in TraceLogSubsystem() </param>
        /// <param name="a_memberName">name of the method called TRACE, get autоmatically by compiler</param>
        /// <param name="a_filePath">the file name of the file calling TRACE, get autоmatically by compiler</param>
        /// <param name="a_lineNumber">the line number of the line calling TRACE, get autоmatically by compiler</param>
        public static void TRACEHIGH(this IATLoggingEx a_log, Func<object> a_msgFunc, ATLogEventType
            a_type = ATLogEventType.Security, [CallerMemberName] string a_memberName = "",
                                        [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0)
        {
            // The message delegate is handed to the logger, so building the text is left to it.
            a_log.TRACE(a_msgFunc, a_type, ATLogLevel.Debug9, a_memberName, a_filePath, a_lineNumber);
        }

        /// <summary>
        /// Trace a Xphone log item with log type
        /// </summary>
        /// <param name="a_log"><see cref="IATLoggingEx"/></param>
        /// <param name="a_sourceFunc">function for parsed to the name of the method called TRACE</param>
        /// <param name="a_msgFunc">function for parsed to the message of log item</param>
        /// <param name="a_type">The type of the event is passed via ETW to any event consumer, e.g. Debugview, when the event is delivered. The default type is defined in TraceManagerExtended.cs and defined dynamically in TraceLogSubsystem() </param>
        public static void TRACEHIGH(this IATLoggingEx a_log, Func<string> a_sourceFunc, Func<object> a_msgFunc, ATLogEventType a_type = ATLogEventType.Security)
        {
            // The level check comes first so a_sourceFunc runs only when Debug9 is on; file path
            // and line are passed as null and 0 because no caller info is captured.
            if (a_log.IsLogEnabled(ATLogLevel.Debug9))
            {
                a_log.TRACE(a_msgFunc, a_type, ATLogLevel.Debug9, a_sourceFunc(), null, 0);
            }
        }

        /// <summary>
        /// Trace a Xphone log item with log type
        /// </summary>
        /// <param name="a_log"><see cref="IATLoggingEx"/></param>
        /// <param name="a_sourceFunc">function for parsed to the name of the method called TRACE</param>
        /// <param name="a_msgFunc">function for parsed to the message of log item</param>
        /// <param name="a_type">The type of the event is passed via ETW to any event consumer, e.g. Debugview, when the event is delivered. The default type is defined in TraceManagerExtended.cs and defined dynamically in TraceLogSubsystem() </param>
        public static void TRACE(this IATLoggingEx a_log, Func<string> a_sourceFunc, Func<object> a_msgFunc, ATLogEventType a_type = ATLogEventType.Security)
        {
            // Same as TRACEHIGH above, but at Debug8.
            if (a_log.IsLogEnabled(ATLogLevel.Debug8))
            {
                a_log.TRACE(a_msgFunc, a_type, ATLogLevel.Debug8, a_sourceFunc(), null, 0);
            }
        }

        /// <summary>
        /// Writes a debug message to the debugger output window. Can be used for quick and dirty 
        /// tests, but should ALWAYS be removed before a code review. 
        /// </summary>
        /// <remarks>Use Func&lt;&gt; as a parameter so the arguments are only evaluated if verbose logs are on</remarks>
        /// <param name="a_memberName">name of the method called TRACE, get autоmatically by compiler</param>
        /// <param name="a_filePath">the file name of the file calling TRACE, get autоmatically by compiler</param>
        /// <param name="a_lineNumber">the line number of the line calling TRACE, get autоmatically by compiler</param>
        /// <remarks>
        /// Note that the log message object can also be evaluated
        /// </remarks>
        public static void DebugWriteLine(this IATLoggingEx a_log, Func<object> a_msgFunc, ATLogEventType
            a_type = ATLogEventType.Security, [CallerMemberName] string a_memberName = "", [CallerFilePath] string
                                            a_filePath = "", [CallerLineNumber] int a_lineNumber = 0)
        {
            // Routed through the logger at Debug9 with the caller info, like TRACEHIGH.
            a_log.TRACE(a_msgFunc, a_type, ATLogLevel.Debug9, a_memberName, a_filePath, a_lineNumber);
        }
    }
}
