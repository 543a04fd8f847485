// Stand-in for the SIPSorcery library (not served here): the stack's static logger.
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SIPSorcery.Sys
{
    public static partial class Log
    {
        private static ILogger s_logger;

        /// <summary>Where the SIP stack logs; null gives a logger that discards.</summary>
        public static ILogger Logger
        {
            get => s_logger ?? NullLogger.Instance;
            set => s_logger = value;
        }
    }
}
