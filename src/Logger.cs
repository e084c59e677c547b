/// <summary>
/// Writes messages to the console in a chosen color and, once SetLogFile has opened a file, mirrors
/// each write there and flushes at once. If a file write or flush fails, the error is shown on the
/// console and the writer is disposed and cleared. Later calls then log to the console only.
/// </summary>
internal static class Logger
{
  private static System.IO.StreamWriter logWriter;

  public static void SetLogFile(string path) {
    // An empty path leaves the current writer as it is, so file logging stays off by default.
    if (path != "") {
      logWriter = new System.IO.StreamWriter(path);
    }
  }

  public static void WriteLine2(string message) {
    WriteLineColored(LogLevel.Info, message, System.ConsoleColor.White);
  }

  public static void WriteLineFormat(string format, params object[] args) {
    WriteLineColored(LogLevel.Info, string.Format(format, args), System.ConsoleColor.White);
  }

  public static void WriteLineColored(LogLevel level, string message, System.ConsoleColor color = System.ConsoleColor.White) {
    System.Console.ForegroundColor = color;
    System.Console.WriteLine(message);
    try {
      logWriter?.WriteLine(message);
      logWriter?.Flush();
    }
    catch (System.Exception ex) {
      System.Console.WriteLine(StringResources.GetString(11202) + ex.Message);
      System.Console.WriteLine(StringResources.GetString(11222));
      try { logWriter.Dispose(); } catch (System.Exception) { }
      logWriter = null;
    }
  }

  public static void Write2(string message) {
    WriteColored(LogLevel.Info, message, System.ConsoleColor.White);
  }

  public static void WriteColored(LogLevel level, string message, System.ConsoleColor color = System.ConsoleColor.White) {
    System.Console.ForegroundColor = color;
    System.Console.Write(message);
    try {
      logWriter?.Write(message);
      logWriter?.Flush();
    }
    catch (System.Exception ex) {
      System.Console.WriteLine(StringResources.GetString(11202) + ex.Message);
      System.Console.WriteLine(StringResources.GetString(11222));
      try { logWriter.Dispose(); } catch (System.Exception) { }
      logWriter = null;
    }
  }

  public static string Truncate(string text, int maxLength) {
    // The resource suffix is appended after cutting, so the result can be longer than maxLength.
    if (text.Length > maxLength) {
      return text.Substring(0, maxLength) + StringResources.GetString(11243);
    }
    return text;
  }
}

internal enum LogLevel
{
  Trace,
  Debug,
  Info,
  Error
}
