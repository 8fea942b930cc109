namespace Interface.Controller
{
    using System;
    using System.IO;

    /// <summary>
    /// The log of each connection profile, in Constants.userDir.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// The UI, login and keepalive threads write one at a time.
        /// </summary>
        private static readonly object WriteLock = new object();

        /// <summary>
        /// Appends a dated line to the profile's log.
        /// </summary>
        /// <param name="connName">Name of the connection.</param>
        /// <param name="text">The text to log.</param>
        public static void Write(string connName, string text)
        {
            Write(connName, text, false);
        }

        /// <summary>
        /// Appends a dated line to the profile's log.
        /// </summary>
        /// <param name="connName">Name of the connection.</param>
        /// <param name="text">The text to log.</param>
        /// <param name="fresh">If the log starts afresh with this line.</param>
        public static void Write(string connName, string text, bool fresh)
        {
            string path = Constants.userDir + connName + ".log";
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine;
            lock (WriteLock)
            {
                try
                {
                    if (fresh)
                    {
                        File.WriteAllText(path, line);
                    }
                    else
                    {
                        File.AppendAllText(path, line);
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // A log that cannot be written is no reason to stop a login or keepalive.
                }
            }
        }
    }
}
