/// <summary>
/// Each method returns the given text between a fixed prefix and suffix from the string resources,
/// with one resource pair per method. The output depends only on text and that pair.
/// </summary>
internal static class TextWrapper
{
  public static string WrapBlock(string text, string className = "") {
    return StringResources.GetString(10857) + text + StringResources.GetString(10867);
  }

  public static string WrapInline(string text, string className = "") {
    return StringResources.GetString(10873) + text + StringResources.GetString(10876);
  }

  public static string WrapSpan(string text, string className = "") {
    return StringResources.GetString(10754) + text + StringResources.GetString(10761);
  }

  public static string WrapQuoted(string text) {
    return StringResources.GetString(10767) + text + StringResources.GetString(10771);
  }

  public static string WrapBold(string text) {
    return StringResources.GetString(10774) + text + StringResources.GetString(10787);
  }

  public static string WrapPair(string text, string label) {
    return StringResources.GetString(10788) + text + StringResources.GetString(10805);
  }

  /// <summary>
  /// Returns one resource string as it is, with no text inserted.
  /// </summary>
  public static string GetDefaultMarkup() {
    return StringResources.GetString(10808);
  }
}
