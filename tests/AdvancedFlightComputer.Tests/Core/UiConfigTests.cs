/*
 * Checks UiConfig's reading and writing of ui.toml in a per-test documents folder. xUnit builds a
 * new instance for each test, so the constructor and Dispose bracket every test with a reset and a
 * fresh temp folder. The tests cover creation on first load, round trips of strings, floats and
 * bools, and malformed files that yield defaults and are never rewritten. They also cover comment
 * stripping outside quoted strings and that Flush writes only after a real change.
 */
using AdvancedFlightComputer.Core;
using KSA;

namespace AdvancedFlightComputer.Tests.Core;

[Collection(GameHostCollection.Name)]
public class UiConfigTests : IDisposable
{
    private readonly string _docs = Directory.CreateTempSubdirectory("afc-uiconfig-").FullName;
    /// <summary>
    /// The path where UiConfig keeps its file under the documents folder.
    /// </summary>
    private string File => Path.Combine(_docs, "mods", "AdvancedFlightComputer", "ui.toml");

    public UiConfigTests()
    {
        Constants.DocumentsFolderPath = _docs;
        UiConfig.Reset();
    }

    public void Dispose()
    {
        UiConfig.Reset();
        Directory.Delete(_docs, true);
    }

    private void Write(string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        System.IO.File.WriteAllText(File, text);
    }

    [Fact]
    public void FirstLoadCreatesTheFileAndChangesRoundTrip()
    {
        UiConfig.Load();
        Assert.True(System.IO.File.Exists(File));
        // The value mixes '#', quotes and a backslash, so escaping must survive the round trip.
        UiConfig.Set("panel", "A # \"1\" \\ x");
        UiConfig.Set("scale", 0.5f);
        UiConfig.Set("open", true);
        UiConfig.Flush();

        UiConfig.Load();
        Assert.Equal("A # \"1\" \\ x", UiConfig.GetString("panel", ""));
        Assert.Equal(0.5f, UiConfig.GetFloat("scale", 0));
        Assert.True(UiConfig.GetBool("open", false));
    }

    [Theory]
    [InlineData("mode = \"a\"\nno equals sign here\n")]
    [InlineData("= \"value\"\n")]
    [InlineData("key =   # only a comment\n")]
    [InlineData("name = \"unterminated\n")]
    [InlineData("name = \"ends in a backslash\\\"\n")]
    public void MalformedLineGivesDefaultsAndNoWrite(string text)
    {
        Write(text);
        UiConfig.Load();
        Assert.Equal("fallback", UiConfig.GetString("mode", "fallback"));
        UiConfig.Set("mode", "changed");
        UiConfig.Flush();
        Assert.Equal(text, System.IO.File.ReadAllText(File));
    }

    [Fact]
    public void CommentsAreStrippedOutsideStringsOnly()
    {
        Write("# header\npanel = \"A # 1\" # note\nopen = TRUE\nscale = NaN\n");
        UiConfig.Load();
        Assert.Equal("A # 1", UiConfig.GetString("panel", ""));
        Assert.True(UiConfig.GetBool("open", false));
        // NaN is rejected as a float and the default is returned; TRUE still parses as a bool.
        Assert.Equal(2f, UiConfig.GetFloat("scale", 2f));
        // Reading a bool key as a string gives the default.
        Assert.Equal("x", UiConfig.GetString("open", "x"));
    }

    [Fact]
    public void UnchangedValueLeavesTheFileAlone()
    {
        Write("open = true\n");
        UiConfig.Load();
        UiConfig.Set("open", true);
        // Setting an equal value and removing a missing key change nothing, so Flush must not
        // rewrite the file.
        UiConfig.Remove("missing");
        UiConfig.Flush();
        Assert.Equal("open = true\n", System.IO.File.ReadAllText(File));
        UiConfig.Set("open", false);
        UiConfig.Flush();
        Assert.Contains("open = false", System.IO.File.ReadAllText(File));
    }
}
