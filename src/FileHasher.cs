internal static class FileHasher
{
    /// <summary>
    /// The file's type is its extension, dot included, e.g. ".hex".
    /// </summary>
    public static string GetFileType(string fileName)
    {
        return System.IO.Path.GetExtension(fileName);
    }
}
