// Stand-in for the host's logging (Maps.Common.Utils.Logging and Rendario.Logging): lines on the console.
using System;

namespace Maps.Common.Utils.Logging
{
    public enum LogSeverity
    {
        Debug,
        Info,
        Warning,
        Error
    }

    public enum ErrorCategory
    {
        InternalError,
        Communication
    }

    public static class Log
    {
        public static void Write(string message)
        {
            Write(message, LogSeverity.Info, "", "");
        }

        public static void Write(string message, LogSeverity severity, string category, string source)
        {
            Console.WriteLine("{0:HH:mm:ss.fff} {1} [{2}] {3}: {4}", DateTime.Now, severity, category, source, message);
        }

        public static void Trace(string message)
        {
            Write(message, LogSeverity.Debug, "Trace", "");
        }

        public static void WriteException(string message, string category, string source, Exception exception)
        {
            Write(message + " " + exception.GetBaseException().Message, LogSeverity.Error, category, source);
        }
    }
}

namespace Rendario.Logging
{
    public enum LogSeverity
    {
        Warning
    }

    public static class Log
    {
        public static void Write(string message, LogSeverity severity, string category, string source)
        {
            Console.WriteLine("{0:HH:mm:ss.fff} {1} [{2}] {3}: {4}", DateTime.Now, severity, category, source, message);
        }

        public static void WriteException(string message, string category, string source, Exception exception)
        {
            Console.WriteLine("{0:HH:mm:ss.fff} Error [{1}] {2}: {3} {4}", DateTime.Now, category, source, message, exception.GetBaseException().Message);
        }
    }
}
