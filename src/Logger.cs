using System;
using System.IO;

namespace ValraRel
{
    /// <summary>
    /// Writes the log file of the commands. Before Open and after Close nothing is written.
    /// </summary>
    public static class Logger
    {
        private static readonly object sm_Lock = new object();
        private static StreamWriter sm_Writer;

        /// <summary>
        /// Opens <paramref name="filename"/> for appending, creating its folder when missing.
        /// </summary>
        public static void Open(string filename)
        {
            lock (sm_Lock)
            {
                sm_Writer?.Dispose();
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filename)));
                sm_Writer = new StreamWriter(filename, true);
                sm_Writer.AutoFlush = true;
            }
        }

        /// <summary>
        /// Writes the separator line that starts an entry.
        /// </summary>
        public static void AddLine()
        {
            write(new string('-', 80));
        }

        /// <summary>
        /// Writes <paramref name="text"/> with the time it is logged.
        /// </summary>
        public static void Log(string text)
        {
            write(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, text));
        }

        public static void Close()
        {
            lock (sm_Lock)
            {
                sm_Writer?.Dispose();
                sm_Writer = null;
            }
        }

        private static void write(string line)
        {
            lock (sm_Lock)
            {
                sm_Writer?.WriteLine(line);
            }
        }
    }
}
