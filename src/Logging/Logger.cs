using System;
using SelbeRia;

namespace Logging
{
    /// <summary>
    /// The agent's general log, written by one LogWriter of its own into the Agent folder under
    /// the logs directory. Each message becomes one line.
    /// </summary>
    public static class Logger
    {
        private static readonly LogWriter Writer = new LogWriter("Agent");

        /// <summary>
        /// Logs the message with the place it comes from written first.
        /// </summary>
        public static void Log(string where, string message, bool onlyIfDebug)
        {
            Write(where + ": " + message, onlyIfDebug);
        }

        public static void Info(string message, bool onlyIfDebug)
        {
            Write(message, onlyIfDebug);
        }

        public static void LogMessage(string message, bool onlyIfDebug)
        {
            Write(message, onlyIfDebug);
        }

        public static void SendLog(string message, bool onlyIfDebug)
        {
            Write(message, onlyIfDebug);
        }

        /// <summary>
        /// LogWriter adds no line separator, so it is added here.
        /// </summary>
        public static void Write(string message, bool onlyIfDebug)
        {
            Writer.Log(message + Environment.NewLine, onlyIfDebug);
        }
    }
}
