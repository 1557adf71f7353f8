// Stand-in for the maker's Melmeno.Logging library: loggers write time-stamped lines through the one
// logger that is set (nothing before one is set); FileLogger appends them to a file. It has no levels
// to filter by, no rotation and no other targets.
using System;
using System.IO;

namespace Melmeno.Logging
{
    public static class Log
    {
        private static Logger s_Logger;

        public static void SetLogger(Logger logger)
        {
            s_Logger = logger;
        }

        /// <summary>
        /// A named logger that writes through whatever logger is set when it writes.
        /// </summary>
        public static Logger GetLogger(string name)
        {
            return new Logger(name);
        }

        public static void Info(string format, params object[] args)
        {
            Write("INFO", null, string.Format(format, args));
        }

        public static void Warn(string format, params object[] args)
        {
            Write("WARN", null, string.Format(format, args));
        }

        internal static void Write(string level, string name, string text)
        {
            var logger = s_Logger;
            if (logger != null)
            {
                logger.WriteLine(level, name, text);
            }
        }
    }

    public class Logger
    {
        private readonly string m_Name;

        public Logger(string name)
        {
            m_Name = name;
        }

        public void WriteInfo(string format, params object[] args)
        {
            WriteLine("INFO", m_Name, string.Format(format, args));
        }

        protected internal virtual void WriteLine(string level, string name, string text)
        {
            Log.Write(level, name, text);
        }
    }

    public class FileLogger : Logger
    {
        private readonly string m_Path;
        private readonly object m_SyncRoot = new object();

        public FileLogger(string path) : base(null)
        {
            m_Path = path;
        }

        protected internal override void WriteLine(string level, string name, string text)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}{4}", DateTime.Now, level, name, name == null ? "" : ": ", text);
            lock (m_SyncRoot)
            {
                File.AppendAllText(m_Path, line + Environment.NewLine);
            }
        }
    }
}
