// Stand-in for the build's hidden string table, which the first commit does not hold.
// It decodes nothing and holds none of the hidden strings: every id gives the same opaque
// marker, so the licence key format and parse still meet each other.
internal static class StringConstants
{
    private const string Marker = "\u0001";

    public static string yyd(int id) => Marker;
}
