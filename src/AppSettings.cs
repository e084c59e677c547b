/*
 * Holds application-wide constants and static settings: amplitude limits, sample rate, buffer
 * sizes, and folder paths built from the user's Documents folder plus resource strings. Static
 * field initializers run in the order they are declared. That order is what lets FullPath and
 * OutputPath reuse DocumentsPath.
 */
using System;
using System.IO;

internal static class AppSettings
{
    public const string Version = "0.9991";

    public static string FpgaFileExtension = StringResources.GetString(10390);

    public static string HexFileExtension = StringResources.GetString(10401);

    public static double MaxAmplitudeDbv = 5.8;

    public static double MinAmplitudeDbv = -120.0;

    public static double Gain = Math.Pow(10.0, 0.5555);

    public static double Ratio = 1.9551;

    public static float MaxSamples = 100000f;

    public static float Offset = 0f;

    public static float MinDb = -150f;

    public static int SampleRate = 48000;

    public static int DefaultBufferSize = 32768;

    public static int MinBufferSize = 2048;

    /// <summary>
    /// The cast of 2^18 gives 262144, so valid buffer sizes run from 2048 to 262144.
    /// </summary>
    public static int MaxBufferSize = (int)Math.Pow(2.0, 18.0);

    public static int FftSize = 1024;

    /// <summary>
    /// Ends with a directory separator so that SubFolderName and FolderSuffix can be appended
    /// directly without adding another separator.
    /// </summary>
    public static string DocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + Path.DirectorySeparatorChar + StringResources.GetString(10408) + Path.DirectorySeparatorChar + StringResources.GetString(10420) + Path.DirectorySeparatorChar;

    public static string SubFolderName = StringResources.GetString(10426);

    /// <summary>
    /// This must stay below DocumentsPath, because an initializer that ran earlier would read null
    /// and lose the folder prefix.
    /// </summary>
    public static string FullPath = DocumentsPath + SubFolderName;

    public static string FolderSuffix = StringResources.GetString(10311) + Path.DirectorySeparatorChar;

    public static string OutputPath = DocumentsPath + FolderSuffix;
}
