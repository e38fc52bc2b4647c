using System;
using System.IO;

namespace Log
{
  /// <summary>
  /// Logger returned by LogManager.GetLogger(): appends time-stamped lines to the log file.
  /// </summary>
  public interface ILogger
  {
    void Info(object _message);

    void Warn(object _message);

    void Error(object _message);
  }

  /// <summary>
  /// Access point to the application logger. The start sets LogFilePath; until then nothing is
  /// written.
  /// </summary>
  public static class LogManager
  {
    public static string LogFilePath { get; set; }

    public static ILogger GetLogger()
    {
      return mLogger;
    }

    private static readonly ILogger mLogger = new FileLogger();

    private class FileLogger : ILogger
    {

      public void Info(object _message)
      {
        Write("INFO", _message);
      }

      public void Warn(object _message)
      {
        Write("WARN", _message);
      }

      public void Error(object _message)
      {
        Write("ERROR", _message);
      }

      private void Write(string _level, object _message)
      {
        string path = LogFilePath;
        if (path == null)
        {
          return;
        }
        lock (mLock)
        {
          File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {_level} {_message}{Environment.NewLine}");
        }
      }

      private static readonly object mLock = new object();
    }
  }
}
