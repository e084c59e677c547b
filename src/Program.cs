/// <summary>
/// Prepares folders, optionally opens a time-named log file, starts an API listener on port 9401
/// and connects the USB bridge. It then polls every 500 ms until X is pressed, writing register 0
/// on each pass. An exception from sample-rate setup or the loop is logged, then the bridge is
/// disconnected and a closing message with the time is written. If the listener or the connection
/// fails, Main returns before the loop.
/// </summary>
internal class Program
{
  private static int apiPort = 9401;
  private static string logFileName = "";

  private static void Main(string[] args) {
    // Folders come first because the log file is created inside AppSettings.FullPath.
    CreateDirectories();
    ParseArguments();
    Logger.SetLogFile(logFileName);
    if (logFileName != "") {
      string startMessage = StringResources.GetString(11089) + System.DateTime.Now.ToString();
      Logger.WriteLine2(startMessage);
    }
    if (!StartApiServer()) {
      return;
    }
    System.Threading.Thread.Sleep(200);
    ShowBanner();
    if (!UsbBridge.Connect(5824, 20007)) {
      return;
    }
    Logger.WriteLineColored(LogLevel.Info, StringResources.GetString(11113), System.ConsoleColor.White);
    Logger.WriteLineColored(LogLevel.Info, string.Format(StringResources.GetString(11133), apiPort), System.ConsoleColor.White);
    Logger.WriteLineColored(LogLevel.Info, StringResources.GetString(11055), System.ConsoleColor.White);
    try {
      SignalAnalysis.ConfigureSampleRate(AppSettings.SampleRate);
      SignalAnalysis.Parameters.MaxInputLevelDbv = 26;
      while (true) {
        if (System.Console.KeyAvailable && System.Console.ReadKey(true).Key == System.ConsoleKey.X) {
          break;
        }
        System.Threading.Thread.Sleep(500);
        UsbBridge.WriteRegister(0, 0u);
      }
      SignalAnalysis.Parameters.MaxInputLevelDbv = 26;
    }
    catch (System.Exception ex) {
      Logger.WriteLineColored(LogLevel.Error, StringResources.GetString(10945) + ex.Message, System.ConsoleColor.White);
    }
    if (UsbBridge.Disconnect()) {
      Logger.WriteLineColored(LogLevel.Info, StringResources.GetString(10969), System.ConsoleColor.White);
    }
    Logger.WriteLine2(StringResources.GetString(10993) + System.DateTime.Now.ToString());
  }

  private static void CreateDirectories() {
    if (!System.IO.Directory.Exists(AppSettings.DocumentsPath)) {
      System.IO.Directory.CreateDirectory(AppSettings.DocumentsPath);
    }
    if (!System.IO.Directory.Exists(AppSettings.FullPath)) {
      System.IO.Directory.CreateDirectory(AppSettings.FullPath);
    }
  }

  private static void ParseArguments() {
    System.DateTime now = System.DateTime.Now;
    // The loop starts at 1 because element 0 of GetCommandLineArgs is the program path. Each
    // argument is compared in upper case.
    for (int i = 1; i < System.Environment.GetCommandLineArgs().Length; i++) {
      if (System.Environment.GetCommandLineArgs()[i].ToUpper() == StringResources.GetString(10887)) {
        // The name is the current time with three substrings replaced. Every matching argument
        // uses the same now, so repeats give the same name.
        logFileName = now.ToString();
        logFileName = logFileName.Replace(StringResources.GetString(10888), StringResources.GetString(10890));
        logFileName = logFileName.Replace(StringResources.GetString(10892), StringResources.GetString(10890));
        logFileName = logFileName.Replace(StringResources.GetString(10894), StringResources.GetString(10890));
        logFileName = System.IO.Path.Combine(AppSettings.FullPath, logFileName + StringResources.GetString(10896));
      }
    }
  }

  private static void ShowBanner() {
    Logger.WriteLineColored(LogLevel.Info, StringResources.GetString(10903), System.ConsoleColor.White);
  }

  private static bool StartApiServer() {
    try {
      // The server instance is not kept; on failure the error is logged and Main stops before the
      // banner.
      ApiServer server = new ApiServer();
      server.StartListener(apiPort);
      return true;
    }
    catch (System.Exception ex) {
      Logger.WriteLineColored(LogLevel.Error, StringResources.GetString(10919) + ex.Message, System.ConsoleColor.White);
    }
    return false;
  }
}
