// Stand-in for the program's hidden strings: it returns the id's number as text, the same rule
// for every id, with no table. A reply or message built from it shows that number.
internal static class StringResources
{
    public static string GetString(int id)
    {
        return id.ToString();
    }
}
