/*
 * Checks the updater against a local feed. Feed serves a JSON manifest at /update.json and the
 * installer bytes for any other path, and CheckFeed asks Updater.CheckAsync whether that manifest
 * is newer than a given version. The download test fetches the offered file and expects progress
 * to end at 1.0. With a substituted checksum it expects InvalidDataException and no file left
 * behind.
 */
using System.Security.Cryptography;
using System.Text;
using MeldeRen.Core.Update;

namespace MeldeRen.Tests;

public class UpdateTests
{
    static readonly byte[] Installer = EngineTests.Data(300_000);

    static LocalServer Feed(string version, string? sha = null) => new(async (me, ctx) =>
    {
        if (ctx.Request.Url!.AbsolutePath == "/update.json")
        {
            // Without an explicit checksum, the manifest carries the real SHA-256 of Installer as
            // uppercase hex.
            var sum = sha ?? Convert.ToHexString(SHA256.HashData(Installer));
            // In this triple-dollar raw string, single braces stay literal JSON and {{{ }}}
            // interpolates; the file url is relative and is expected to resolve against the feed
            // address.
            var json = $$$"""{"version":"{{{version}}}","notes":"Arreglos","file":{"url":"files/MeldeRen-setup.exe","size":{{{Installer.Length}}},"sha256":"{{{sum}}}"}}""";
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
        }
        else await me.Serve(ctx, Installer, ranges: false);
    });

    [Fact]
    public async Task Check_OffersOnlyANewerVersion()
    {
        var current = new Version(1, 4, 2);
        using (var newer = Feed("1.5.0"))
        {
            var offer = await CheckFeed(newer, current);
            Assert.Equal(new Version(1, 5, 0), offer!.Version);
            Assert.Equal(Installer.Length, offer.File.Size);
            Assert.Equal("Arreglos", offer.Notes);
            Assert.Equal(newer.Url("files/MeldeRen-setup.exe"), offer.File.Url);
        }
        // Equal and older versions both give null, so only a strictly newer version is offered.
        using (var same = Feed("1.4.2")) Assert.Null(await CheckFeed(same, current));
        using (var older = Feed("1.3.9")) Assert.Null(await CheckFeed(older, current));
    }

    static Task<UpdateOffer?> CheckFeed(LocalServer feed, Version current) =>
        Updater.CheckAsync(current, feed.Url("update.json").ToString());

    [Fact]
    public async Task Download_VerifiesChecksum_AndRemovesABadFile()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        using (var good = Feed("2.0"))
        {
            var fractions = new List<double>();
            var path = await Updater.DownloadAsync((await CheckFeed(good, new Version(1, 0)))!, folder,
                new SyncProgress(fractions.Add), CancellationToken.None);
            Assert.Equal(Installer, File.ReadAllBytes(path));
            Assert.Equal(1.0, fractions[^1]);
        }
        // The feed now advertises a supplied checksum instead of the computed one, so the download
        // must throw and delete the file it wrote.
        using var bad = Feed("2.0", sha: new string('0', 64));
        var offer = (await CheckFeed(bad, new Version(1, 0)))!;
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Updater.DownloadAsync(offer, folder, new SyncProgress(_ => { }), CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(folder, "MeldeRen-setup.exe")));
    }

    /// <summary>
    /// Reports synchronously; Progress&lt;T&gt; would post to a captured context, so the last
    /// fraction might be missing when the assertion runs.
    /// </summary>
    sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
