/*
 * Answers an HttpClient's requests from files in a temporary folder. The part of each address
 * after the SelfUpdate.Feed prefix names a file under Folder, which is returned with 200 or
 * answered with 404 if it is absent. Tests fill the folder with Write or Publish, then read
 * Requests to see which paths were fetched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// A feed laid out in a temp folder as the downloads server serves it; what is missing answers 404.
/// </summary>
public sealed class Feed : HttpMessageHandler, IDisposable
{
    /// <summary>
    /// A new GUID for each instance keeps tests from sharing files.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "feed-test-" + Guid.NewGuid().ToString("N"));
    public readonly List<string> Requests = new List<string>();

    public string Write(string relative, byte[] bytes)
    {
        var path = Path.Combine(Folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>Publishes a game release whose manifest is computed from the files.</summary>
    public void Publish(string version, Dictionary<string, byte[]> files)
    {
        // Each file is written first and then hashed from disk. The manifest's sha256 therefore
        // matches what SendAsync serves, unless a test later overwrites the file.
        var release = new Release { schema = 1, version = version, files = files.Select(f => new ReleaseFile
        {
            path = f.Key,
            size = f.Value.Length,
            sha256 = Updates.Hash(Write("alpha/releases/" + version + "/" + f.Key, f.Value))
        }).ToArray() };
        Write("alpha/latest.json", System.Text.Encoding.UTF8.GetBytes(Updates.Json.Serialize(release)));
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        // Every requested address must start with SelfUpdate.Feed. The remainder, for example
        // alpha/latest.json, is both the logged entry and the path under Folder.
        var relative = request.RequestUri.AbsoluteUri.Substring(SelfUpdate.Feed.Length);
        Requests.Add(relative);
        var path = Path.Combine(Folder, relative);
        return Task.FromResult(File.Exists(path)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(File.ReadAllBytes(path)) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    protected override void Dispose(bool disposing)
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }
}
