/*
 * Appends log lines to a per-day text file in a logs folder beside the running assembly. A single
 * lock serialises callers so their writes never interleave. While IsNewLogSession is true, a
 * session separator is written before the line.
 */
using System;
using System.IO;

namespace JallaLor.Logic
{
  public static class LogBuilder
  {
    public static void LogLineAdded(string logLine)
    {
      lock (Locker)
      {
        var path = ProgramPath + "\\logs";
        if (!Directory.Exists(path))
        {
          Directory.CreateDirectory(path);
        }
        // Any I/O failure is swallowed, so logging never throws to callers and the line is
        // dropped.
        try
        {
          // The name embeds today's date as day.month.year in brackets, so each day gets its own
          // file. FileShare.None keeps the file exclusive while it is written.
          using (var fileStream = new FileStream(ProgramPath + "\\logs\\log" + DateTime.Now.ToString("[dd.MM.yyyy]") + ".txt",
            FileMode.Append, FileAccess.Write, FileShare.None))
          {
            using (var streamWriter = new StreamWriter(fileStream))
            {
              if (IsNewLogSession)
              {
                streamWriter.WriteLine(
                  Environment.NewLine + "------------------------------------New Session------------------------------------" +
                  Environment.NewLine);
                streamWriter.Flush();
                // Cleared only after the separator has been flushed, so if an exception is thrown
                // earlier, the flag stays set for the next call.
                IsNewLogSession = false;
              }
              Log(logLine, streamWriter);
              streamWriter.Flush();
              fileStream.Close();
            }
          }
        }
        catch
        {
        }
      }
    }
    private static void Log(string logMessage, TextWriter writer)
    {
      try
      {
        writer.WriteLine(logMessage);
      }
      catch
      {
      }
    }

    private static readonly object Locker = new object();
    public static bool IsNewLogSession = true;
    private static readonly string ProgramPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
  }
}
