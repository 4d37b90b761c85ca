/*
 * Tests game installation from a Feed into a temporary root. A first install fills versions/<id>
 * and records the id in current.txt. A later release goes into a new folder without fetching
 * unchanged files again, a damaged download leaves current.txt as it was, and an edited installed
 * file makes VerifiedCurrent return null. Manifest parsing and SafePath are checked on inputs they
 * must refuse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public sealed class UpdatesTests : IDisposable
{
    private const string Hash = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
    /// <summary>
    /// Manifest entries reused by the Parse cases. Each declares size 1 and the same sha256.
    /// </summary>
    private const string Exe = "{\"path\":\"treceMMO.exe\",\"size\":1,\"sha256\":\"" + Hash + "\"}";
    private const string Pck = "{\"path\":\"treceMMO.pck\",\"size\":1,\"sha256\":\"" + Hash + "\"}";
    private readonly Feed feed = new Feed();
    private readonly string root = Path.Combine(Path.GetTempPath(), "alpha-test-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        feed.Dispose();
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    private Task<string> Install()
    {
        return Updates.Install(root, new HttpClient(feed), (text, percent) => { }, CancellationToken.None);
    }

    private string CurrentId()
    {
        return File.ReadAllText(Path.Combine(root, "current.txt"));
    }

    private static Dictionary<string, byte[]> Game(byte pck)
    {
        // treceMMO.exe has the same bytes in every release, while both pck files change with the
        // argument, so two releases differ only in their pck files.
        return new Dictionary<string, byte[]> { { "treceMMO.exe", new byte[] { 1, 2, 3 } }, { "data/treceMMO.pck", new byte[] { pck } }, { "treceMMO.pck", new byte[] { pck, pck } } };
    }

    [Fact]
    public async Task InstallsThenUpdatesOnlyTheChangedFiles()
    {
        feed.Publish("1", Game(1));
        var first = await Install();
        Assert.Equal(Path.Combine(root, "versions", CurrentId()), first);
        Assert.True(File.Exists(Path.Combine(first, "data", "treceMMO.pck")));
        Assert.True(File.Exists(Path.Combine(first, "installed.json")));
        Assert.Equal(first, Updates.VerifiedCurrent(root));

        feed.Publish("2", Game(2));
        // Clearing the log leaves only the second install's requests for the asserts below.
        feed.Requests.Clear();
        var second = await Install();
        Assert.NotEqual(first, second);
        Assert.Equal(Path.Combine(root, "versions", CurrentId()), second);
        // The executable's hash is unchanged from release 1, so it must not be downloaded again.
        Assert.DoesNotContain("alpha/releases/2/treceMMO.exe", feed.Requests);
        Assert.Contains("alpha/releases/2/treceMMO.pck", feed.Requests);
        Assert.Equal(new byte[] { 2, 2 }, File.ReadAllBytes(Path.Combine(second, "treceMMO.pck")));

        // The same release again is already in place.
        Assert.Equal(second, await Install());
    }

    [Fact]
    public async Task DamagedDownloadThrowsAndKeepsTheCurrentVersion()
    {
        feed.Publish("1", Game(1));
        await Install();
        var installed = CurrentId();
        feed.Publish("2", Game(2));
        // Overwrites the served pck after Publish, so its bytes no longer match the manifest's
        // sha256.
        feed.Write("alpha/releases/2/treceMMO.pck", new byte[] { 9, 9 });
        await Assert.ThrowsAsync<InvalidDataException>(Install);
        Assert.Equal(installed, CurrentId());
    }

    [Fact]
    public async Task AlteredInstalledFileIsNotPlayed()
    {
        feed.Publish("1", Game(1));
        var folder = await Install();
        // Keeps the original three-byte length and changes only the last byte, so a size
        // comparison alone would not notice the edit.
        File.WriteAllBytes(Path.Combine(folder, "treceMMO.exe"), new byte[] { 1, 2, 4 });
        Assert.Null(Updates.VerifiedCurrent(root));
    }

    /// <summary>
    /// Refused in order: schema 2, no treceMMO.pck, an extra path differing from treceMMO.pck only
    /// by case, an entry named installed.json, other.pck in place of treceMMO.pck, and a sha256 of
    /// xyz.
    /// </summary>
    [Theory]
    [InlineData("{\"schema\":2,\"version\":\"1\",\"files\":[" + Exe + "," + Pck + "]}")]
    [InlineData("{\"schema\":1,\"version\":\"1\",\"files\":[" + Exe + "]}")]
    [InlineData("{\"schema\":1,\"version\":\"1\",\"files\":[" + Exe + "," + Pck + ",{\"path\":\"TRECEMMO.PCK\",\"size\":1,\"sha256\":\"" + Hash + "\"}]}")]
    [InlineData("{\"schema\":1,\"version\":\"1\",\"files\":[" + Exe + "," + Pck + ",{\"path\":\"installed.json\",\"size\":1,\"sha256\":\"" + Hash + "\"}]}")]
    [InlineData("{\"schema\":1,\"version\":\"1\",\"files\":[" + Exe + ",{\"path\":\"other.pck\",\"size\":1,\"sha256\":\"" + Hash + "\"}]}")]
    [InlineData("{\"schema\":1,\"version\":\"1\",\"files\":[" + Pck + ",{\"path\":\"treceMMO.exe\",\"size\":1,\"sha256\":\"xyz\"}]}")]
    public void ParseRefusesBadManifests(string json)
    {
        Assert.Throws<InvalidDataException>(() => Updates.Parse(json));
    }

    /// <summary>
    /// One path climbs above root with .., and the other has an empty segment between two slashes.
    /// </summary>
    [Theory]
    [InlineData("../root2/treceMMO.exe")]
    [InlineData("data//treceMMO.pck")]
    public void SafePathRefusesPathsOutsideTheInstallation(string relative)
    {
        Assert.Throws<InvalidDataException>(() => Updates.SafePath(root, relative));
    }
}
