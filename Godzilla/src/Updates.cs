using System;

/// <summary>Public update source and channel.</summary>
public sealed class UpdateFeed
{
    public string repository = "";
    public string channel = "preview";
}

/// <summary>Version of this build.</summary>
public sealed class ReleaseVersion
{
    /// <summary>
    /// version is the four-part number and display is the text shown for it; both describe the same
    /// build.
    /// </summary>
    public string version = "0.1.0.1";
    public string display = "0.1.0 Preview 1";
}

/// <summary>One asset of a remote release.</summary>
public sealed class ReleaseAsset
{
    public string name;
    /// <summary>
    /// The snake_case names follow the API's keys; if fields are matched by name, renaming one
    /// leaves it unset.
    /// </summary>
    public string browser_download_url;
    public string digest;
    /// <summary>
    /// Sizes are long so files beyond the int range still fit.
    /// </summary>
    public long size;
}

/// <summary>A release as returned by the release API.</summary>
public sealed class RemoteRelease
{
    public string tag_name;
    public bool draft;
    public bool prerelease;
    public ReleaseAsset[] assets;
}

/// <summary>An update usable by this build on the chosen channel.</summary>
public sealed class UpdateOffer
{
    public string version;
    public string url;
    public string sha256;
    public long bytes;
}

/// <summary>Digest of one managed file shipped in the manifest.</summary>
public sealed class UpdateFile
{
    public string path;
    public string sha256;
    public long bytes;
}

/// <summary>Product, version and managed files of an update.</summary>
public sealed class UpdateManifest
{
    public string product;
    public string version;
    public UpdateFile[] files;
}

/// <summary>State of an update in progress.</summary>
public sealed class UpdateJob
{
    public string root;
    public string stage;
    public int parent;
    public long started;
}
