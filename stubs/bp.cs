// Stand-in for the launcher's hidden string table (LauncherV2.ba.bp), which the first commit
// lacks. Its strings are not decoded here, so every member returns an empty string: the settings
// section and keys, the default patch server addresses, the file names and the size units that
// it would give are therefore empty.
// The name is the table's own, so the lower-case warning is expected.
#pragma warning disable CS8981
namespace LauncherV2.ba;

internal static class bp
{
    public static string aA() => string.Empty;
    public static string Y() => string.Empty;
    public static string L() => string.Empty;
    public static string W() => string.Empty;
    public static string e() => string.Empty;
    public static string w() => string.Empty;
    public static string X() => string.Empty;
    public static string x() => string.Empty;
    public static string y() => string.Empty;
    public static string Z() => string.Empty;
    public static string z() => string.Empty;
    public static string B() => string.Empty;
    public static string aa() => string.Empty;
    public static string aB() => string.Empty;
    public static string A() => string.Empty;
    public static string ab() => string.Empty;
    public static string aC() => string.Empty;
    public static string ac() => string.Empty;
    public static string aD() => string.Empty;
    public static string ad() => string.Empty;
    public static string aE() => string.Empty;
    public static string ae() => string.Empty;
    public static string aF() => string.Empty;
    public static string af() => string.Empty;
}
