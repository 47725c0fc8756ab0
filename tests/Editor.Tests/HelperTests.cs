/*
 * Checks small editor helpers: clipboard JSON parsing, the on-disk media hash cache, git revision
 * checks, reserved project paths with the ignore and attribute lines written for git, and caption
 * id value types. Each test works on its own data. The file-system tests use fresh temporary
 * folders and delete them afterwards.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Beutl.Editor;
using Beutl.Editor.Services.Captions;
using Beutl.Editor.VersionControl;

namespace Editor.Tests;

public class HelperTests
{
    [Fact]
    public void ClipboardJson_ParsesGoodTextAndReturnsNullOnMalformed()
    {
        // Well-formed JSON yields a node whose "a" member reads back as 1. Truncated text gives
        // null instead of throwing.
        Assert.Equal(1, ClipboardJson.TryParse("""{"a":1}""")!["a"]!.GetValue<int>());
        Assert.Null(ClipboardJson.TryParse("{\"a\":"));
    }

    [Fact]
    public void MediaHashCache_RoundTripsAndSavesOnlyOnChange()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // The cache is found from the scene's folder, and the test expects its file under a
            // .beutl folder beside the scene.
            var scene = new Uri(Path.Combine(dir, "a.scene"));
            var media = new FileInfo(Path.Combine(dir, "clip.bin"));
            File.WriteAllText(media.FullName, "abc");
            string cacheFile = Path.Combine(dir, ".beutl", MediaHashCache.FileName);

            MediaHashCache first = MediaHashCache.Load(scene);
            Assert.Null(first.Find(media));
            first.Add(media, "hash");
            // Saving after an Add must create the cache file.
            first.Save(readEveryFile: false);
            Assert.True(File.Exists(cacheFile));

            MediaHashCache second = MediaHashCache.Load(scene);
            Assert.Equal("hash", second.Find(media));
            DateTime written = File.GetLastWriteTimeUtc(cacheFile);
            // Backdating the file's write time by an hour shows whether Save rewrote it. Adding
            // the same hash again counts as no change, so the time must stay backdated even with
            // readEveryFile set.
            File.SetLastWriteTimeUtc(cacheFile, written.AddHours(-1));
            second.Add(media, "hash");
            second.Save(readEveryFile: true);
            Assert.Equal(written.AddHours(-1), File.GetLastWriteTimeUtc(cacheFile));

            // Moving the media file's write time one minute later must make the stored hash stale,
            // so a fresh load finds nothing for it.
            media.LastWriteTimeUtc = media.LastWriteTimeUtc.AddMinutes(1);
            Assert.Null(MediaHashCache.Load(scene).Find(new FileInfo(media.FullName)));

            // A corrupt cache file loads as an empty cache rather than failing.
            File.WriteAllText(cacheFile, "{ not json");
            Assert.Null(MediaHashCache.Load(scene).Find(media));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void GitRevisionValidator_TellsFullAbbreviatedAndNonHex()
    {
        // Forty hex characters form a full object id, which is a hexadecimal revision but not an
        // abbreviated one. Four hex characters pass as abbreviated. Three characters, or any
        // non-hex character, fail, and ValidateCommitId throws for them.
        string full = new('a', 40);
        Assert.True(GitRevisionValidator.IsHexadecimalRevision(full));
        Assert.False(GitRevisionValidator.IsAbbreviatedObjectId(full));
        Assert.True(GitRevisionValidator.IsAbbreviatedObjectId("abc1"));
        Assert.False(GitRevisionValidator.IsHexadecimalRevision("abc"));
        Assert.False(GitRevisionValidator.IsHexadecimalRevision("xyz1"));
        Assert.Throws<ArgumentException>(() => GitRevisionValidator.ValidateCommitId("xyz1", "rev"));
    }

    [Fact]
    public void ProjectPathRules_ReservesStateFoldersAndTempFilesInAnyCase()
    {
        // Reservation ignores case: the .beutl state folder and .tmp files match in upper case,
        // while a plain beutl folder without the dot is not reserved.
        Assert.True(ProjectPathRules.IsReserved("a/.BEUTL/x.json"));
        Assert.True(ProjectPathRules.IsReserved("scene.TMP"));
        Assert.False(ProjectPathRules.IsReserved("a/beutl/x.scene"));
        // Each letter is a bracket class of both cases, so git applies the attribute whatever the
        // case of the extension.
        Assert.Equal("*.[bB][eE][pP] text eol=lf", ProjectPathRules.DocumentAttributeLines[0]);

        // git itself ignores a state folder in any case with the written rules.
        string repository = Directory.CreateTempSubdirectory("ignore").FullName;
        File.WriteAllLines(Path.Combine(repository, ".gitignore"), ProjectPathRules.GitIgnoreLines);
        // Runs git init and then git check-ignore inside the scratch repository. check-ignore -q
        // exits with 0 only when the path is ignored, so both exit codes must be 0. This needs git
        // on the PATH.
        foreach (string[] arguments in (string[][])[["init", "-q"], ["check-ignore", "-q", "a/.BEUTL/x.json"]])
        {
            using var git = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("git", arguments) { WorkingDirectory = repository })!;
            git.WaitForExit();
            Assert.Equal(0, git.ExitCode);
        }
        Directory.Delete(repository, recursive: true);
    }

    [Fact]
    public void CaptionIds_CompareTrimmedAndCaseBlindAndRejectBlank()
    {
        // Ids are trimmed and compared without regard to case, so equal ids must also hash alike,
        // as the upper-cased, space-padded template id shows. Blank or empty text throws.
        Assert.Equal(CaptionFormats.Srt, new CaptionFormatId(" SRT "));
        Assert.Equal(CaptionTemplateIds.DefaultText.GetHashCode(), new CaptionTemplateId(" " + CaptionTemplateIds.DefaultText.Value.ToUpperInvariant()).GetHashCode());
        Assert.NotEqual(CaptionTemplateProviders.BuiltIn, CaptionTemplateProviders.User);
        Assert.ThrowsAny<ArgumentException>(() => new CaptionFormatId("  "));
        Assert.ThrowsAny<ArgumentException>(() => new CaptionTemplateProviderId(""));
    }
}
