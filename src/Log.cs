using System;
using System.IO;

namespace Cyleno.Backup.PSDirectLib
{
    /// <summary>
    /// Appends timestamped lines to PSDirectLib.log in the temp folder while
    /// CSettings.Instance.EnableLogging is on. It never throws.
    /// </summary>
    internal static class Log
    {
        private static readonly object _lock = new object();

        public static void Message(string format, params object[] args)
        {
            TabMessage(0, format, args);
        }

        /// <summary>
        /// Writes the message indented by the given number of tabs. A format given no args is
        /// written as it is.
        /// </summary>
        public static void TabMessage(int tabs, string format, params object[] args)
        {
            Write(() => new string('\t', tabs) +
                ((args == null || args.Length == 0) ? format : String.Format(format, args)));
        }

        public static void Exception(Exception ex)
        {
            Write(() => ex.ToString());
        }

        public static void Exception(Exception ex, string message)
        {
            Write(() => String.Format("{0}: {1}", message, ex));
        }

        private static void Write(Func<string> compose)
        {
            try
            {
                if (!CSettings.Instance.EnableLogging)
                {
                    return;
                }

                string line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, compose(), Environment.NewLine);
                lock (_lock)
                {
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "PSDirectLib.log"), line);
                }
            }
            catch (System.Exception)
            {
            }
        }
    }
}
