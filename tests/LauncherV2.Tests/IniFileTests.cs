/*
 * Tests IniFile on a real temporary file: each test writes lines through the Load helper, then
 * checks Read, ReadInt32, ReadBoolean and Write.
 */
using LauncherV2;
using Xunit;

namespace LauncherV2.Tests;

public sealed class IniFileTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp file, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _path = Path.GetTempFileName();

    public void Dispose() => File.Delete(_path);

    private IniFile Load(params string[] lines)
    {
        File.WriteAllLines(_path, lines);
        return IniFile.Load(_path);
    }

    [Fact]
    public void Load_KeepsLastKeySkipsCommentsAndKeylessLines_AndReadIgnoresCase()
    {
        // The later of two keys differing only in case must win, while comments (even indented
        // ones), lines without a separator and a line with an empty key must add nothing.
        IniFile ini = Load(
            "[Patch]",
            "base = one",
            "Base = two",
            ";comment = x",
            "   #indented = x",
            "no separator",
            "= no key",
            "[Other]",
            "base = other");

        Assert.Equal("two", ini.Read("PATCH", "BASE", "default"));
        Assert.Equal("other", ini.Read("Other", "base", "default"));
        Assert.Equal("default", ini.Read("Patch", ";comment", "default"));
        Assert.Equal("default", ini.Read("Patch", "#indented", "default"));
        Assert.Equal("default", ini.Read("Patch", "", "default"));
        Assert.Equal("default", ini.Read("Patch", "missing", "default"));
        Assert.Equal("default", ini.Read("Missing", "base", "default"));
    }

    [Fact]
    public void ReadInt32AndReadBoolean_ParseOrFallBackToDefault()
    {
        IniFile ini = Load("[S]", "count = 42", "flag = true", "bad = x");

        Assert.Equal(42, ini.ReadInt32("S", "count", 7));
        Assert.Equal(7, ini.ReadInt32("S", "bad", 7));
        Assert.True(ini.ReadBoolean("S", "flag", false));
        // The default true comes back for "bad", showing that an unparsable value falls back to
        // the default rather than reading as false.
        Assert.True(ini.ReadBoolean("S", "bad", true));
    }

    [Fact]
    public void Write_ReplacesLoadedValue_InInvariantCulture()
    {
        IniFile ini = Load("[S]", "value = old", "other = kept");

        // Matching ignores case, so this replaces the loaded "value"; the double must read back as
        // "1.5".
        ini.Write("s", "VALUE", 1.5);
        ini.Write("New", "key", true);

        Assert.Equal("1.5", ini.Read("S", "value", "default"));
        Assert.Equal("kept", ini.Read("S", "other", "default"));
        Assert.True(ini.ReadBoolean("New", "key", false));
    }
}
