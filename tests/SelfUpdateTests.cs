/*
 * Tests the launcher self-update against a Feed handler. An empty feed gives no update, and a
 * newer build whose manifest matches its bytes is started. A download whose bytes do not match its
 * manifest must throw and leave no temp folder. Parse is also checked on manifests it must refuse.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public sealed class SelfUpdateTests : IDisposable
{
    private const string Hash = "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb";
    private readonly Feed feed = new Feed();

    public void Dispose()
    {
        feed.Dispose();
    }

    private Task<bool> Check()
    {
        return SelfUpdate.Check(new HttpClient(feed), (text, percent) => { }, CancellationToken.None);
    }

    /// <summary>
    /// Lists temp folders named for a launcher download, so a test can compare them before and
    /// after Check.
    /// </summary>
    private static string[] Downloads()
    {
        return Directory.GetDirectories(Path.GetTempPath(), "NormeLio-launcher-*");
    }

    [Fact]
    public async Task NothingPublishedIsNoUpdate()
    {
        // With nothing written, launcher/latest.json answers 404, and Check must return false
        // rather than throw.
        Assert.False(await Check());
    }

    [Fact]
    public async Task NewerBuildPublishedWithThreePartsIsStarted()
    {
        // A build of the next version with a Main that only returns, as the helper that Check starts.
        var current = typeof(SelfUpdate).Assembly.GetName().Version;
        var name = new AssemblyName("normelio-launcher") { Version = new Version(current.Major, current.Minor, current.Build + 1) };
        Directory.CreateDirectory(feed.Folder);
        // Save access lets the emitted assembly be written to the feed folder, so its bytes can be
        // hashed and served.
        var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, feed.Folder);
        var type = builder.DefineDynamicModule("normelio-launcher", "normelio-launcher.exe").DefineType("Program");
        var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), new[] { typeof(string[]) });
        main.GetILGenerator().Emit(OpCodes.Ret);
        type.CreateType();
        builder.SetEntryPoint(main);
        builder.Save("normelio-launcher.exe");
        var build = Path.Combine(feed.Folder, "normelio-launcher.exe");
        var hash = Updates.Hash(build);
        // The release folder is named by the file's own hash, matching the manifest's path and
        // sha256 below.
        feed.Write("launcher/releases/" + hash + "/normelio-launcher.exe", File.ReadAllBytes(build));
        feed.Write("launcher/latest.json", System.Text.Encoding.UTF8.GetBytes(Updates.Json.Serialize(new LauncherRelease
        {
            schema = 1, version = name.Version.ToString(), path = "launcher/releases/" + hash + "/normelio-launcher.exe", size = new FileInfo(build).Length, sha256 = hash
        })));
        Assert.True(await Check());
    }

    [Fact]
    public async Task DamagedDownloadThrowsAndLeavesNoFolder()
    {
        feed.Write("launcher/releases/" + Hash + "/normelio-launcher.exe", new byte[] { 1, 2, 3 });
        feed.Write("launcher/latest.json", System.Text.Encoding.UTF8.GetBytes(Updates.Json.Serialize(new LauncherRelease
        {
            schema = 1, version = "99.0.0.0", path = "launcher/releases/" + Hash + "/normelio-launcher.exe", size = 3, sha256 = Hash
        })));
        var before = Downloads();
        // The three served bytes do not hash to the declared sha256, so Check must throw.
        await Assert.ThrowsAsync<InvalidDataException>(Check);
        Assert.Empty(Downloads().Except(before));
    }

    /// <summary>
    /// Refused cases are a path whose hash folder differs from sha256, a size of zero, and a size
    /// one byte over 64 MiB (67,108,865 bytes).
    /// </summary>
    [Theory]
    [InlineData("launcher/releases/cccccccccccccccccccccccccccccccccccccccccccccccccccccccccccccccc/normelio-launcher.exe", 3)]
    [InlineData("launcher/releases/" + Hash + "/normelio-launcher.exe", 0)]
    [InlineData("launcher/releases/" + Hash + "/normelio-launcher.exe", 64 * 1024 * 1024 + 1)]
    public void ParseRefusesBadManifests(string path, long size)
    {
        var json = Updates.Json.Serialize(new LauncherRelease { schema = 1, version = "1.0.1.0", path = path, size = size, sha256 = Hash });
        Assert.Throws<InvalidDataException>(() => SelfUpdate.Parse(json));
    }
}
