/*
 * Appends timestamped messages, with optional exception text, to a per-day log file in a logs
 * folder under the install directory that Pathfinder resolves. A single lock serializes every
 * call, and the first call in the process writes a separator banner before its message.
 */
using System;
using System.IO;
using System.Text;

namespace JallaLor.Updater
{
    internal static class Logger
    {
        private static readonly object Locker = new object();

        /// <summary>
        /// Static, so the banner is written once per process and then cleared, even when the day's
        /// file changes.
        /// </summary>
        private static bool _isNewLogSession = true;

        private static readonly string SourcePath = Pathfinder.SourcePath;

        public static void Log(string message, Exception exception = null)
        {
            lock (Locker)
            {
                if (!Directory.Exists(SourcePath + "\\logs"))
                {
                    Directory.CreateDirectory(SourcePath + "\\logs");
                }

                // The date in the file name starts a new file each day; Append creates the file if
                // needed, and FileShare.None blocks other writers while it is open.
                using (var fileStream = new FileStream($@"{SourcePath}\logs\log{DateTime.Now.ToString("[dd.MM.yyyy]")}.txt", FileMode.Append, FileAccess.Write, FileShare.None))
                {
                    var streamWriter = new StreamWriter(fileStream);
                    
                    if(_isNewLogSession)
                    {
                        streamWriter.WriteLine(Environment.NewLine + "------------------------------------Updater------------------------------------" + Environment.NewLine);
                        streamWriter.Flush();
                        _isNewLogSession = false;
                    }

                    var logBuilder = new StringBuilder();
                    // The timestamp carries the local UTC offset so entries can be aligned across
                    // time zones.
                    logBuilder.Append(DateTime.Now.ToString("[dd.MM.yyyy HH:mm:ss.ffff (UTCzzz)] ")).Append(message).Append(Environment.NewLine);
                    if(exception != null)
                    {
                        // The exception's ToString adds its type, message and stack trace.
                        logBuilder.Append(exception).Append(Environment.NewLine);
                    }

                    WriteLog(logBuilder.ToString(), streamWriter);
                    streamWriter.Flush();
                    fileStream.Close();
                }
            }
        }

        /// <summary>
        /// Errors from the write itself are swallowed so that logging does not throw into the
        /// caller.
        /// </summary>
        private static void WriteLog(string logMessage, TextWriter writer)
        {
            try
            {
                writer.WriteLine(logMessage);
            }
            catch
            {
                // ignored
            }
        }
    }
}
