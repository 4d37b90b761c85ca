/// <summary>
/// Plain data record for one release: schema, version, path, size and hash.
/// </summary>
public sealed class LauncherRelease { public int schema { get; set; } public string version { get; set; } public string path { get; set; } public long size { get; set; } public string sha256 { get; set; } }
