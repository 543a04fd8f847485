/*
 * A log entry carrying level, source file, method, line number and message, plus a separately
 * rendered text that ToString returns as is. It derives from EventArgs directly, not from
 * B2BuaEventArgs.
 */
using System;

namespace CALBEREL.Atlas.SipB2Bua.Events {

    public class LogEventArgs : EventArgs {

        private string m_rendered;

        public EnumSipB2BuaLogLevel Level { get; private set; }
        public string FileName { get; private set; }
        public string MethodName { get; private set; }
        public int LineNumber { get; private set; }
        public string Message { get; private set; }

        public LogEventArgs(EnumSipB2BuaLogLevel a_level, string a_message, string a_rendered, string a_fileName = "", string a_methodName = "", int a_lineNumber = 0) {

            // Rejects a null or empty message or rendered text with ArgumentException; file,
            // method and line may be left at their defaults.
            if (string.IsNullOrEmpty(a_message) || string.IsNullOrEmpty(a_rendered)) {
                throw new ArgumentException("The arguments may not be null or empty!");
            }


            Level = a_level;
            Message = a_message;
            m_rendered = a_rendered;
            FileName = a_fileName;
            MethodName = a_methodName;
            LineNumber = a_lineNumber;
        }


        public override string ToString() {
            return m_rendered;
        }
    }
}
