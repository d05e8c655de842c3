extern alias updater;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Xunit;

// Starts stubs/github-releases.py and sends the update requests through it, trusting only the certificate that it made.
public sealed class GitHubStandIn : IDisposable {
    public readonly string Releases = Temp.Folder();
    readonly Process server;

    public GitHubStandIn() {
        string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "github-releases.py");
        // Port 0 lets the operating system choose a free port, which the script reports back on
        // its first output line.
        server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" --port 0 --releases \"" + Releases + "\"") {UseShellExecute = false, RedirectStandardOutput = true});
        // Blocks until the script prints its ready line; field 2 is read as the port and field 4
        // as the certificate file.
        string[] ready = server.StandardOutput.ReadLine().Split(' ');
        string certificate = new X509Certificate2(ready[4]).GetCertHashString();
        WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", int.Parse(ready[2]));
        // Process-wide, so only the certificate the script made passes validation while this
        // fixture lives.
        ServicePointManager.ServerCertificateValidationCallback = (sender, presented, chain, errors) => presented != null && presented.GetCertHashString() == certificate;
    }

    public void Dispose() {
        server.Kill();
        server.Dispose();
    }
}

static class Updates {
    // A staged update of the named files (the three programs when none are named), its version.json and manifest.
    public static string Stage(string version, string written = null, params string[] names) {
        string stage = Temp.Folder();
        if (names.Length == 0) {
            names = new[] {"Godzilla.exe", "Godzilla.Update.exe", "gzport.exe"};
        }
        foreach (string name in names) {
            // Each file holds its own name and the version, so tests can tell which version ended
            // up where.
            Temp.File(stage, name, name + " " + version);
        }
        // Passing written makes version.json disagree with the manifest version.
        ReleaseUpdater.Write(Path.Combine(stage, "version.json"), new ReleaseVersion {version = written ?? version});
        // The manifest covers version.json but not itself.
        UpdateFile[] files = names.Concat(new[] {"version.json"})
            .Select(name => new UpdateFile {path = name, sha256 = ReleaseUpdater.Hash(Path.Combine(stage, name)), bytes = new FileInfo(Path.Combine(stage, name)).Length}).ToArray();
        ReleaseUpdater.Write(Path.Combine(stage, "update-manifest.json"), new UpdateManifest {product = ReleaseUpdater.Product, version = version, files = files});
        return stage;
    }

    public static string Zip(string stage, string archive) {
        Directory.CreateDirectory(Path.GetDirectoryName(archive));
        ZipFile.CreateFromDirectory(stage, archive);
        return archive;
    }

    // A release folder of the stand-in holding the update's archive, and release.json when given.
    public static string Release(string repository, string tag, string release = null) {
        // "v0.2.0" gives version "0.2.0".
        string version = tag.TrimStart('v');
        if (release != null) {
            Temp.File(repository, tag + "/release.json", release);
        }
        // For v0.2.0 the archive is v0.2.0/Godzilla-Windows-0.2.0.zip.
        return Zip(Stage(version), Path.Combine(repository, tag, "Godzilla-Windows-" + version + ".zip"));
    }
}

public class ReleaseCheckTests : IClassFixture<GitHubStandIn> {
    readonly GitHubStandIn github;

    public ReleaseCheckTests(GitHubStandIn github) {
        this.github = github;
    }

    [Fact]
    public void CheckOffersTheNewestUsableReleaseOfTheChannel() {
        string repository = Path.Combine(github.Releases, "PrinoMex", "godzilla-pc");
        Updates.Release(repository, "v0.1.0");
        string stable = Updates.Release(repository, "v0.2.0");
        Updates.Release(repository, "v0.3.0", "{\"draft\": true}");
        Updates.Release(repository, "v0.4.0", "{\"prerelease\": true}");
        // A release without an update archive has to be skipped.
        Temp.File(repository, "v0.5.0/notes.txt", "no update archive");
        string root = Temp.Folder();
        // No update-feed.json yet, so Check uses its default feed, which this test expects to be
        // this repository's stable channel.
        UpdateOffer offer = ReleaseUpdater.Check(root);
        Assert.Equal("0.2.0", offer.version);
        Assert.Equal("https://github.com/PrinoMex/godzilla-pc/releases/download/v0.2.0/Godzilla-Windows-0.2.0.zip", offer.url);
        Assert.Equal(ReleaseUpdater.Hash(stable), offer.sha256);
        Assert.Equal(new FileInfo(stable).Length, offer.bytes);
        // Preview admits the prerelease but still not the draft.
        Temp.File(root, "update-feed.json", "{\"repository\": \"PrinoMex/godzilla-pc\", \"channel\": \"preview\"}");
        Assert.Equal("0.4.0", ReleaseUpdater.Check(root).version);
        Temp.File(root, "update-feed.json", "{\"repository\": \"PrinoMex/godzilla-pc\", \"channel\": \"nightly\"}");
        Assert.Throws<InvalidDataException>(() => ReleaseUpdater.Check(root));
    }

    [Fact]
    public void DownloadStagesAVerifiedReleaseAndRefusesAChangedArchive() {
        string root = Temp.Folder();
        // Its own repository, because the shared fixture also holds the other test's releases.
        Temp.File(root, "update-feed.json", "{\"repository\": \"tests/download\", \"channel\": \"stable\"}");
        string archive = Updates.Release(Path.Combine(github.Releases, "tests", "download"), "v0.2.0");
        UpdateOffer offer = ReleaseUpdater.Check(root);
        string stage = ReleaseUpdater.Download(offer);
        Assert.Equal("0.2.0", ReleaseUpdater.Validate(stage).version);
        Assert.Equal("gzport.exe 0.2.0", File.ReadAllText(Path.Combine(stage, "gzport.exe")));
        byte[] bytes = File.ReadAllBytes(archive);
        // One flipped bit, so the archive no longer matches the hash in the earlier offer.
        bytes[10] ^= 1;
        File.WriteAllBytes(archive, bytes);
        Assert.Equal("Download verification failed.", Assert.Throws<InvalidDataException>(() => ReleaseUpdater.Download(offer)).Message);
    }
}

public class ReleaseApplyTests {
    static string Refused(string stage) {
        string archive = Updates.Zip(stage, Path.Combine(Temp.Folder(), "update.zip"));
        return Assert.Throws<InvalidDataException>(() => ReleaseUpdater.Extract(archive, Path.Combine(Temp.Folder(), "stage"))).Message;
    }

    [Fact]
    public void ExtractRefusesForeignEntriesIncompleteAndMismatchedUpdates() {
        string stage = Updates.Stage("0.2.0");
        // A file the update does not list must be refused.
        Temp.File(stage, "tools/helper.dll", "");
        Assert.Equal("Invalid archive entry.", Refused(stage));
        // gzport.exe is left out.
        Assert.Equal("Incomplete application update.", Refused(Updates.Stage("0.2.0", null, "Godzilla.exe", "Godzilla.Update.exe")));
        // version.json says 0.1.9 while the manifest says 0.2.0.
        Assert.Equal("Version mismatch.", Refused(Updates.Stage("0.2.0", "0.1.9")));
    }

    [Fact]
    public void ApplyReplacesFilesKeepsTheOldOnesAndRefusesAnUpdateThatIsNotNewer() {
        string root = Temp.Folder();
        Temp.File(root, "Godzilla.exe", "old launcher");
        // Apply returns the folder holding the replaced files.
        string backup = updater::ReleaseUpdater.Apply(root, Updates.Stage("0.2.0"));
        Assert.Equal("Godzilla.exe 0.2.0", File.ReadAllText(Path.Combine(root, "Godzilla.exe")));
        Assert.Equal("gzport.exe 0.2.0", File.ReadAllText(Path.Combine(root, "gzport.exe")));
        Assert.Equal("old launcher", File.ReadAllText(Path.Combine(backup, "Godzilla.exe")));
        // The same version again counts as not newer.
        Assert.Equal("Update is not newer.", Assert.Throws<InvalidDataException>(() => updater::ReleaseUpdater.Apply(root, Updates.Stage("0.2.0"))).Message);
    }

    [Fact]
    public void ApplyPutsBackEveryReplacedFileWhenItFailsPartWay() {
        string root = Temp.Folder();
        Temp.File(root, "Godzilla.exe", "old launcher");
        // A folder where a file must go makes Apply fail.
        Directory.CreateDirectory(Path.Combine(root, "assets", "title.png"));
        string stage = Updates.Stage("0.2.0", null, "Godzilla.exe", "Godzilla.Update.exe", "gzport.exe", "assets/title.png");
        Assert.Throws<IOException>(() => updater::ReleaseUpdater.Apply(root, stage));
        Assert.Equal("old launcher", File.ReadAllText(Path.Combine(root, "Godzilla.exe")));
        // Files the failed Apply added are removed, not only the replaced ones restored.
        Assert.False(File.Exists(Path.Combine(root, "gzport.exe")));
        Assert.False(File.Exists(Path.Combine(root, "version.json")));
    }
}
