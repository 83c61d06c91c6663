/*
 * Tests AppSettings category routing and folder resolution, settings save and load, the file-name
 * helpers and batch URL patterns, each with fixed inputs and expected outputs.
 */
using MeldeRen.Core.Config;
using MeldeRen.Core.Download;

namespace MeldeRen.Tests;

public class ConfigTests
{
    /// <summary>
    /// One fixed timestamp is used for every DownloadFacts, so results do not depend on the current
    /// time.
    /// </summary>
    static readonly DateTime Monday = new(2026, 12, 14, 10, 0, 0);

    static DownloadFacts Facts(string name, long? size = null) =>
        new(name, new Uri("https://example.com/" + name), size, DownloadSource.Browser, Monday);

    [Fact]
    public void Route_FirstActiveRuleWins_ProConditionsSkippedWhenFree_ThenDefault()
    {
        var s = new AppSettings
        {
            DownloadFolder = "/dl",
            Categories =
            [
                new("Grandes", "/big", ["zip"]) { MinSizeMB = 1 },
                new("Zips", "Zips", ["z*"]),
                new("Otros zips", "Otros", ["zip"]),
                new("General", "", []),
            ],
        };
        // 5 MiB clears the 1 MB minimum of the first category.
        var big = Facts("a.zip", 5L * 1024 * 1024);

        var pro = s.Route(big, pro: true);
        Assert.Equal("Grandes", pro.Category.Name);
        Assert.Equal("/big", pro.Folder);

        // Without Pro the size-conditioned category is not chosen. z* matches the zip extension,
        // so Zips wins over Otros zips, which is never reached, and its relative folder is joined
        // to /dl.
        var free = s.Route(big, pro: false);
        Assert.Equal("Zips", free.Category.Name);
        Assert.Equal(Path.Combine("/dl", "Zips"), free.Folder);

        // No category matches .iso, so the default General applies, and its empty folder means the
        // download folder itself.
        var none = s.Route(Facts("a.iso"), pro: true);
        Assert.Equal("General", none.Category.Name);
        Assert.Equal("/dl", none.Folder);

        // A default category that does not exist gives no category but still the download folder.
        var noDefault = (s with { DefaultCategory = "Nada" }).Route(Facts("a.iso"), pro: true);
        Assert.Null(noDefault.Category);
        Assert.Equal("/dl", noDefault.Folder);
    }

    [Fact]
    public void FolderFor_RootedRelativeAndSubfoldersOff()
    {
        var s = new AppSettings
        {
            DownloadFolder = "/dl",
            Categories = [new("Abs", "/abs", []), new("Rel", "Rel", [])],
        };
        Assert.Equal("/abs", s.FolderFor("Abs"));
        Assert.Equal(Path.Combine("/dl", "Rel"), s.FolderFor("Rel"));
        Assert.Equal("/dl", s.FolderFor("Desconocida"));
        // With subfolders off, even a relative category folder resolves to the download folder.
        Assert.Equal("/dl", (s with { CategorySubfolders = false }).FolderFor("Rel"));
    }

    [Fact]
    public void CategoryOf_MatchesExtensionGlobCaseInsensitive()
    {
        var s = new AppSettings();
        // Matching ignores case. A name with no extension, or an unknown one, falls back to
        // General.
        Assert.Equal("Videos", s.CategoryOf("PELI.MKV"));
        Assert.Equal("General", s.CategoryOf("sin-extension"));
        Assert.Equal("General", s.CategoryOf("a.xyz"));
        Assert.True(Glob.IsMatch("m?4*", "MP4V"));
        // The glob must match the whole text, and ? stands for exactly one character.
        Assert.False(Glob.IsMatch("mp?", "mp4x"));
    }

    [Fact]
    public void Settings_SaveLoadRoundTrip_BrokenFileGivesDefaults()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The sub folder does not exist yet, so Save has to create it.
        var path = Path.Combine(dir, "sub", "settings.json");
        var s = new AppSettings
        {
            DownloadFolder = "/x", QuotaHours = 1.5, VideoButton = VideoButton.Large,
            ExcludedSites = ["a.com"], Categories = [new("Rel", "Rel", ["iso"]) { Days = [DayOfWeek.Friday] }],
        };
        s.Save(path);
        var back = AppSettings.Load(path);
        Assert.Equal("/x", back.DownloadFolder);
        Assert.Equal(1.5, back.QuotaHours);
        // Large is expected to load back as Full.
        Assert.Equal(VideoButton.Full, back.VideoButton);
        Assert.Equal(["a.com"], back.ExcludedSites);
        Assert.Equal(DayOfWeek.Friday, back.Categories[0].Days[0]);

        // Unparsable JSON and a missing file both load as default settings.
        File.WriteAllText(path, "{ roto");
        Assert.Equal(new AppSettings().DownloadFolder, AppSettings.Load(path).DownloadFolder);
        Assert.Equal(8, AppSettings.Load(Path.Combine(dir, "falta.json")).MaxConnections);
    }

    [Fact]
    public void FileNames_FromUrlSanitizeAndFreeName()
    {
        Assert.Equal("mi archivo.zip", FileNames.FromUrl(new Uri("https://h/x/mi%20archivo.zip?a=1")));
        Assert.Null(FileNames.FromUrl(new Uri("https://h/")));
        // Colon and question mark become underscores, and trailing dots and spaces are removed. A
        // reserved device name gets a leading underscore.
        Assert.Equal("a_b_c", FileNames.Sanitize("a:b?c. "));
        Assert.Equal("_CON.txt", FileNames.Sanitize("CON.txt"));

        var dir = Directory.CreateTempSubdirectory().FullName;
        var src = Path.Combine(dir, "src.bin");
        File.WriteAllText(Path.Combine(dir, "a.bin"), "taken");
        File.WriteAllText(src, "new");
        // The target name is taken, so the move picks the first free numbered name, a (2).bin.
        var used = FileNames.MoveToFree(src, Path.Combine(dir, "a.bin"));
        Assert.Equal(Path.Combine(dir, "a (2).bin"), used);
        Assert.Equal("new", File.ReadAllText(used));
    }

    [Fact]
    public void BatchPattern_ListsAndRanges()
    {
        // The ftp line and the non-URL line are dropped, surrounding spaces are trimmed and the
        // duplicate is removed, with the original order kept.
        var urls = BatchPattern.ParseUrlList("https://a/1\r\nftp://b/2\nno\nhttps://a/1\n http://c/3 ");
        Assert.Equal(["https://a/1", "http://c/3"], urls.Select(u => u.ToString()));
        // 8 to 10, padded to width 2, gives f08, f09 and f10.
        Assert.Equal(["f08.jpg", "f09.jpg", "f10.jpg"], BatchPattern.ExpandNumbers("f*.jpg", 8, 10, 2));
        Assert.Equal(["pa", "pb", "pc"], BatchPattern.ExpandLetters("p*", 'a', 'c'));
        // Expansion throws when the pattern has no *, when start comes after end, and when the
        // letters run in reverse.
        Assert.Throws<ArgumentException>(() => BatchPattern.ExpandNumbers("f.jpg", 1, 2, 0));
        Assert.Throws<ArgumentException>(() => BatchPattern.ExpandNumbers("f*.jpg", 5, 2, 0));
        Assert.Throws<ArgumentException>(() => BatchPattern.ExpandLetters("p*", 'c', 'a'));
    }
}
