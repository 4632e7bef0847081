namespace StringTable
{
    /// <summary>
    /// The program's texts are hidden behind their ids and are not decoded here: each id stands for
    /// itself as the placeholder "[id]". The two file-dialog filters of the Service window keep a
    /// filter's shape.
    /// </summary>
    internal static class StringTable
    {
        public static string Lookup(int id)
        {
            return "[" + id + "]" + (id == 19770 || id == 19848 ? "|*.*" : "");
        }
    }
}
