/*
 * Checks the patch model types: NeedsPatch on PatchComparison, JSON reading and writing through
 * the source-generated LauncherJsonContext, and how PatchSizeFormatter handles sizes at or below
 * zero.
 */
using System.Text.Json;
using LauncherV2;
using PatchJson;
using Xunit;

namespace LauncherV2.Tests;

public sealed class PatchTests
{
    [Fact]
    public void NeedsPatch_OnlyForMissingOrChangedFiles()
    {
        // Only missing or changed files require a patch; two same files out of two need none.
        Assert.False(new PatchComparison { TotalFiles = 2, SameFiles = 2 }.NeedsPatch);
        Assert.True(new PatchComparison { TotalFiles = 2, SameFiles = 1, MissingFiles = 1 }.NeedsPatch);
        Assert.True(new PatchComparison { TotalFiles = 2, SameFiles = 1, ChangedFiles = 1 }.NeedsPatch);
    }

    [Fact]
    public void PatchNotesJson_ReadsIntoDocument()
    {
        // The lower-case JSON names must map onto the Title, Items, Heading and Body properties.
        const string json = """{"title":"Notas","items":[{"heading":"Cambios","body":"Arreglos"}]}""";

        PatchNotesDocument? notes = JsonSerializer.Deserialize(json, LauncherJsonContext.Default.PatchNotesDocument);

        Assert.NotNull(notes);
        Assert.Equal("Notas", notes.Title);
        PatchNoteItem item = Assert.Single(notes.Items);
        Assert.Equal("Cambios", item.Heading);
        Assert.Equal("Arreglos", item.Body);
    }

    [Fact]
    public void PatchManifest_RoundTripsWithFiles()
    {
        // The path with a slash and a space, and the 1536-byte size, must come back unchanged
        // after serializing and reading back.
        PatchManifest manifest = new()
        {
            FormatVersion = 2,
            BuildType = "release",
            ReleaseVersion = "1.2.3",
            Files = { new PatchFileEntry { Path = "data/a b.bin", Size = 1536, Sha256 = "abc123" } }
        };

        string json = JsonSerializer.Serialize(manifest, LauncherJsonContext.Default.PatchManifest);
        PatchManifest? copy = JsonSerializer.Deserialize(json, LauncherJsonContext.Default.PatchManifest);

        Assert.NotNull(copy);
        Assert.Equal("1.2.3", copy.ReleaseVersion);
        Assert.Equal("release", copy.BuildType);
        PatchFileEntry file = Assert.Single(copy.Files);
        Assert.Equal(("data/a b.bin", 1536L, "abc123"), (file.Path, file.Size, file.Sha256));
    }

    [Fact]
    public void SizeFormatter_GivesZeroAndNegativeSizesTheSameText()
    {
        // Only equality is asserted, so the test holds whatever text the formatter gives for an
        // empty or negative size.
        Assert.Equal(PatchSizeFormatter.Format(0), PatchSizeFormatter.Format(-1024));
    }
}
