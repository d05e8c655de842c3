/*
 * Downloads, verifies, stages and installs application updates from GitHub releases, then
 * re-embeds an icon into the installed executables. ReleaseUpdater.Check picks the newest eligible
 * release asset. Download fetches it into a fresh temp folder, checks its size and SHA-256, and
 * has Extract unpack it into a stage folder, which Validate checks against its
 * update-manifest.json. Main runs as its own process with --apply and a job file: it waits for the
 * launcher to exit and refuses to go on while the app's executables run from this root. It then
 * calls Apply, which backs up and swaps each manifest file and rolls back on failure, and finally
 * calls OwnerIcon.Restore and relaunches Godzilla.exe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;

public static class GodzillaUpdater
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length != 2 || args[0] != "--apply") return 2;
        try
        {
            UpdateJob job = ReleaseUpdater.Read<UpdateJob>(args[1]);
            // Normalized so the comparisons with process module paths below see an absolute path.
            string root = Path.GetFullPath(job.root);
            try
            {
                // Matching both start time and executable path keeps a reused process id of
                // another program from passing as the launcher. If the id is not running at all,
                // GetProcessById throws ArgumentException, which is caught below, and the update
                // goes on.
                using (Process parent = Process.GetProcessById(job.parent))
                {
                    if (parent.StartTime.ToUniversalTime().Ticks != job.started ||
                        !string.Equals(parent.MainModule.FileName, Path.Combine(root, "Godzilla.exe"), StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Launcher identity changed.");
                    // Waits at most 30 seconds; a launcher still open after that aborts the
                    // update.
                    if (!parent.WaitForExit(30000)) throw new IOException("Launcher is still open.");
                }
            }
            catch (ArgumentException) { }
            // Any gzport or Godzilla process whose executable lies in this install root blocks the
            // update. Same-named processes from other folders are ignored.
            foreach (string process in new[] { "gzport", "Godzilla" })
                foreach (Process running in Process.GetProcessesByName(process))
                    using (running)
                        if (string.Equals(running.MainModule.FileName,
                            Path.Combine(root, process + ".exe"), StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Application is still running.");
            // Icon restore and relaunch happen only after every file was replaced; an exception
            // from Apply has already rolled the files back.
            ReleaseUpdater.Apply(root, job.stage);
            OwnerIcon.Restore(root);
            Process.Start(new ProcessStartInfo(Path.Combine(root, "Godzilla.exe"))
            { WorkingDirectory = root, UseShellExecute = true });
            return 0;
        }
        catch
        {
            // Every failure, including an unreadable job file, ends here with the same bilingual
            // message and exit code 1.
            MessageBox.Show("Não foi possível concluir a atualização. Seus saves não foram alterados.\n\nThe update could not be completed. Your saves were not changed.", "Godzilla", MessageBoxButton.OK, MessageBoxImage.Information);
            return 1;
        }
    }
}

/// <summary>
/// The defaults apply only to fields absent from the JSON; when update-feed.json is missing, Feed
/// supplies its own repository and the stable channel instead.
/// </summary>
public sealed class UpdateFeed { public string repository = ""; public string channel = "preview"; }
public sealed class ReleaseVersion { public string version = "0.1.0.1"; public string display = "0.1.0 Preview 1"; }
/// <summary>
/// Field names mirror the GitHub releases API JSON so JavaScriptSerializer can fill them; digest
/// must look like sha256: followed by 64 hex digits.
/// </summary>
public sealed class ReleaseAsset { public string name; public string browser_download_url; public string digest; public long size; }
public sealed class RemoteRelease { public string tag_name; public bool draft; public bool prerelease; public ReleaseAsset[] assets; }
/// <summary>
/// sha256 holds lowercase hex without the prefix, and bytes is the exact archive length Download
/// must receive.
/// </summary>
public sealed class UpdateOffer { public string version; public string url; public string sha256; public long bytes; }
public sealed class UpdateFile { public string path; public string sha256; public long bytes; }
public sealed class UpdateManifest { public string product; public string version; public UpdateFile[] files; }
public sealed class UpdateJob { public string root; public string stage; public int parent; public long started; }

public static class ReleaseUpdater
{
    public const string Product = "GodzillaWindows";
    public const string LegacyAssetName = "Godzilla-Windows-update.zip";
    /// <summary>
    /// 512 MiB caps the archive and any single file, while MaxExpanded caps the summed extracted or
    /// manifest sizes at 1 GiB.
    /// </summary>
    public const long MaxArchive = 512L * 1024L * 1024L;
    public const long MaxExpanded = 1024L * 1024L * 1024L;

    /// <summary>
    /// Creates a new serializer on each call, allowing up to 4 MiB of JSON for release lists,
    /// manifests and job files.
    /// </summary>
    private static JavaScriptSerializer Json()
    { return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }; }

    public static T Read<T>(string path) { return Json().Deserialize<T>(File.ReadAllText(path)); }
    /// <summary>
    /// Writes UTF-8 without a byte-order mark.
    /// </summary>
    public static void Write(string path, object value) { File.WriteAllText(path, Json().Serialize(value), new UTF8Encoding(false)); }

    public static ReleaseVersion Current(string root)
    {
        // Version.Parse only checks the format here; any read or parse failure returns the default
        // ReleaseVersion instead of throwing.
        try { ReleaseVersion value = Read<ReleaseVersion>(Path.Combine(root, "version.json")); Version.Parse(value.version); return value; }
        catch { return new ReleaseVersion(); }
    }

    public static UpdateFeed Feed(string root)
    {
        string path = Path.Combine(root, "update-feed.json");
        UpdateFeed feed = File.Exists(path) ? Read<UpdateFeed>(path) : new UpdateFeed { repository = "PrinoMex/godzilla-pc", channel = "stable" };
        // The repository must be exactly owner/name built from letters, digits, underscore, dot or
        // dash, because it is pasted into the API URL and the download path check. A malformed
        // feed throws.
        if (!Regex.IsMatch(feed.repository ?? "", @"\A[A-Za-z0-9_.-]+/[A-Za-z0-9_.-]+\z") ||
            (feed.channel != "preview" && feed.channel != "stable")) throw new InvalidDataException("Update channel is not configured.");
        return feed;
    }

    static Client Network()
    {
        // Adds TLS 1.2 to the process-wide protocol set without removing the others.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        Client client = new Client();
        client.Headers["User-Agent"] = "GodzillaWindows/0.1";
        client.Headers["Accept"] = "application/vnd.github+json";
        return client;
    }

    public static UpdateOffer Check(string root)
    {
        UpdateFeed feed = Feed(root);
        string body;
        using (Client client = Network())
            body = client.DownloadString("https://api.github.com/repos/" + feed.repository + "/releases?per_page=20");
        RemoteRelease[] releases = Json().Deserialize<RemoteRelease[]>(body);
        Version remote; Version current = Version.Parse(Current(root).version); UpdateOffer best = null;
        foreach (RemoteRelease release in releases ?? new RemoteRelease[0])
        {
            // Skips drafts, skips prereleases on the stable channel, and skips tags that don't
            // parse after dropping leading v characters. For example, v0.2.0 becomes 0.2.0, which
            // beats the default 0.1.0.1.
            if (release.draft || (release.prerelease && feed.channel == "stable") ||
                !Version.TryParse((release.tag_name ?? "").TrimStart('v'), out remote) || remote <= current) continue;
            // A versioned name such as Godzilla-Windows-1.2.zip is preferred, and the legacy fixed
            // name is the fallback.
            ReleaseAsset asset = (release.assets ?? new ReleaseAsset[0]).FirstOrDefault(x => Regex.IsMatch(x.name ?? "", @"\AGodzilla-Windows(-[0-9.]+)?\.zip\z"));
            if (asset == null) asset = (release.assets ?? new ReleaseAsset[0]).FirstOrDefault(x => x.name == LegacyAssetName);
            // An asset without a size in 1..MaxArchive or without a sha256 digest skips that
            // release instead of failing the whole check.
            if (asset == null || asset.size <= 0 || asset.size > MaxArchive ||
                !Regex.IsMatch(asset.digest ?? "", @"\Asha256:[0-9a-fA-F]{64}\z")) continue;
            Uri uri = new Uri(asset.browser_download_url);
            // The download link must be https on github.com under this repository's release
            // download path; any other asset URL is skipped.
            if (uri.Scheme != "https" || uri.Host != "github.com" || !uri.AbsolutePath.StartsWith("/" + feed.repository + "/releases/download/", StringComparison.Ordinal)) continue;
            // Substring(7) strips the sha256: prefix.
            if (best == null || remote > Version.Parse(best.version))
                best = new UpdateOffer { version = remote.ToString(), url = uri.AbsoluteUri, sha256 = asset.digest.Substring(7).ToLowerInvariant(), bytes = asset.size };
        }
        return best;
    }

    public static string Hash(string path)
    {
        using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Allows a relative path only if it is one of the listed top-level files, or a file under
    /// assets, fonts or licenses with a listed extension. Backslashes count as separators.
    /// </summary>
    public static bool Managed(string relative)
    {
        string value = relative.Replace('\\', '/');
        // Rejects paths starting with a slash and any path over 220 characters.
        if (value.StartsWith("/", StringComparison.Ordinal) || value.Length > 220) return false;
        // Each segment must be non-empty, so doubled or trailing slashes fail. It must also not be
        // . or .., not end in a dot or space, hold no invalid file-name characters, and not be a
        // reserved device name such as CON or COM1.txt.
        foreach (string part in value.Split(new[] { '/' }, StringSplitOptions.None))
            if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") ||
                part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\.|$)", RegexOptions.IgnoreCase)) return false;
        string[] roots = { "Godzilla.exe", "gzport.exe", "Godzilla.Update.exe", "version.json", "SOURCE.zip", "CODIGO-FONTE.zip", "README.txt", "LEIA-ME.txt", "THIRD-PARTY-NOTICES.txt" };
        if (roots.Contains(value, StringComparer.OrdinalIgnoreCase)) return true;
        string[] prefixes = { "assets/", "fonts/", "licenses/" };
        string[] extensions = { ".png", ".jpg", ".jpeg", ".ico", ".svg", ".ttf", ".ttc", ".otf", ".txt", ".md", ".json", ".xaml" };
        // For example, assets/ui/logo.PNG passes, while assets/tool.exe and data/logo.png do not.
        return prefixes.Any(x => value.StartsWith(x, StringComparison.OrdinalIgnoreCase)) && extensions.Contains(Path.GetExtension(value), StringComparer.OrdinalIgnoreCase);
    }

    static void NoLinks(string full)
    {
        // Walks from the path up through every ancestor, root included, and throws if any existing
        // one is a reparse point such as a symlink or junction. Components that don't exist yet
        // are skipped.
        for (string checking = full; checking != null; checking = Path.GetDirectoryName(checking))
            if ((File.Exists(checking) || Directory.Exists(checking)) && (File.GetAttributes(checking) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Links are not update targets.");
    }

    static string Within(string root, string relative)
    {
        if (!Managed(relative)) throw new InvalidDataException("Unmanaged update path.");
        string full = Path.GetFullPath(Path.Combine(root, relative));
        // Appending the separator stops a sibling folder such as C:\App2 from passing as inside
        // C:\App.
        if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Path escapes installation.");
        NoLinks(full);
        return full;
    }

    /// <summary>
    /// Checks the staged files from scratch, so it can run again just before installing.
    /// </summary>
    public static UpdateManifest Validate(string stage)
    {
        UpdateManifest manifest = Read<UpdateManifest>(Path.Combine(stage, "update-manifest.json"));
        Version version;
        // Allows 1 to 2048 entries, which matches the archive entry cap in Extract once room is
        // left for the manifest itself.
        if (manifest.product != Product || !Version.TryParse(manifest.version, out version) ||
            manifest.files == null || manifest.files.Length == 0 || manifest.files.Length > 2048) throw new InvalidDataException("Invalid update manifest.");
        HashSet<string> allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (UpdateFile file in manifest.files)
        {
            // Duplicates are detected case-insensitively after backslashes are turned into
            // slashes.
            if (file == null || !Managed(file.path) || !allowed.Add(file.path.Replace('\\', '/')) || file.bytes < 0 || file.bytes > MaxArchive ||
                !Regex.IsMatch(file.sha256 ?? "", @"\A[0-9a-fA-F]{64}\z")) throw new InvalidDataException("Invalid update file.");
            // checked makes an overflowing sum throw instead of wrapping around.
            string path = Within(stage, file.path); total = checked(total + file.bytes);
            if (total > MaxExpanded || new FileInfo(path).Length != file.bytes ||
                !Hash(path).Equals(file.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update file verification failed.");
        }
        // Every update must carry the three executables and version.json.
        if (!allowed.Contains("Godzilla.exe") || !allowed.Contains("Godzilla.Update.exe") || !allowed.Contains("gzport.exe") || !allowed.Contains("version.json"))
            throw new InvalidDataException("Incomplete application update.");
        // The staged version.json must agree with the manifest, so that Current reports the new
        // version after install.
        if (Read<ReleaseVersion>(Path.Combine(stage, "version.json")).version != manifest.version) throw new InvalidDataException("Version mismatch.");
        return manifest;
    }

    public static void Extract(string archive, string stage)
    {
        // The stage folder must not exist yet, so extraction never mixes with older files.
        if (Directory.Exists(stage)) throw new IOException("Staging folder already exists.");
        Directory.CreateDirectory(stage); long expanded = 0; HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (ZipArchive zip = ZipFile.OpenRead(archive))
        {
            // 2049 allows 2048 managed files plus the manifest.
            if (zip.Entries.Count > 2049) throw new InvalidDataException("Too many update entries.");
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                string name = entry.FullName.Replace('\\', '/');
                // Directory entries are skipped; folders are created from the file paths instead.
                if (name.EndsWith("/")) continue;
                // For zips made on Unix, the upper 16 bits of ExternalAttributes hold the mode
                // bits, and file type 0xA000 is a symbolic link. The manifest is the only
                // unmanaged name allowed, and it is limited to 4 MiB.
                if (!seen.Add(name) || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 ||
                    entry.Length > MaxArchive || (name == "update-manifest.json" && entry.Length > 4 * 1024 * 1024 || name != "update-manifest.json" && !Managed(name))) throw new InvalidDataException("Invalid archive entry.");
                // Sums the declared entry lengths and stops before extracting once the running
                // total passes 1 GiB.
                expanded = checked(expanded + entry.Length); if (expanded > MaxExpanded) throw new InvalidDataException("Update too large.");
                string destination = name == "update-manifest.json" ? Path.Combine(stage, name) : Within(stage, name);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                entry.ExtractToFile(destination, false);
            }
        }
        // Only files listed in the manifest are hash-checked here, and Apply copies only those.
        Validate(stage);
    }

    public static string Download(UpdateOffer offer)
    {
        // Each download gets its own GUID-named temp folder; the archive and the stage both live
        // in it, and the stage path is returned.
        string work = Path.Combine(Path.GetTempPath(), "GodzillaUpdate-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(work);
        string archive = Path.Combine(work, "update.zip");
        using (Client client = Network()) using (Stream input = client.OpenRead(offer.url)) using (FileStream output = File.Create(archive))
        {
            byte[] buffer = new byte[64 * 1024]; long total = 0; int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Stops as soon as more bytes arrive than the release declared, before writing
                // them.
                total = checked(total + read); if (total > offer.bytes || total > MaxArchive) throw new InvalidDataException("Download exceeds release size.");
                output.Write(buffer, 0, read);
            }
        }
        // The exact length check catches a short download, and then the whole file is hashed
        // against the release digest.
        if (new FileInfo(archive).Length != offer.bytes || !Hash(archive).Equals(offer.sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Download verification failed.");
        string stage = Path.Combine(work, "stage"); Extract(archive, stage);
        // The comparison is on strings, so the manifest must spell the version the way
        // Version.ToString spells the tag, e.g. 0.2.0 rather than 0.2.0.0.
        if (Validate(stage).version != offer.version) throw new InvalidDataException("Release version mismatch.");
        return stage;
    }

    /// <summary>
    /// Installs the staged files into root and returns the backup folder. It first copies every
    /// existing target into a new .updates backup folder, checking each copy by hash, then replaces
    /// the files one by one. On any failure, the files already replaced are restored in reverse
    /// order and the exception is rethrown.
    /// </summary>
    public static string Apply(string root, string stage)
    {
        root = Path.GetFullPath(root); stage = Path.GetFullPath(stage);
        UpdateManifest manifest = Validate(stage);
        // Refuses equal or older versions, so applying the same stage again after success fails.
        if (Version.Parse(manifest.version) <= Version.Parse(Current(root).version)) throw new InvalidDataException("Update is not newer.");
        string backup = Path.Combine(root, ".updates", "backup-" + Guid.NewGuid().ToString("N"));
        // Checked before the backup folder is created, so a link on that path aborts before any
        // file is touched.
        NoLinks(backup);
        HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<UpdateFile> replaced = new List<UpdateFile>();
        foreach (UpdateFile file in manifest.files)
        {
            string target = Within(root, file.path);
            // Files new in this update get no backup; rollback deletes them instead.
            if (!File.Exists(target)) continue;
            string copy = Path.Combine(backup, file.path); Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(target, copy, false); if (Hash(copy) != Hash(target))
                throw new IOException("Backup verification failed.");
            existing.Add(file.path);
        }
        try
        {
            foreach (UpdateFile file in manifest.files)
            {
                // The temp file sits beside its target, so the swap stays within one folder.
                string target = Within(root, file.path), temp = target + ".update-" + Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                try
                {
                    File.Copy(Within(stage, file.path), temp, false);
                    // Hashing the copy again catches stage contents changed since Validate.
                    if (!Hash(temp).Equals(file.sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("Staged file changed.");
                    if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
                    // Recorded before the final hash check, so a mismatch is still rolled back.
                    replaced.Add(file);
                    if (!Hash(target).Equals(file.sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("Installed file differs.");
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }
        catch
        {
            // Undoes the newest change first: backups are copied back with overwrite, and files
            // new in this update are deleted.
            foreach (UpdateFile file in replaced.AsEnumerable().Reverse())
            {
                string target = Within(root, file.path);
                if (existing.Contains(file.path)) File.Copy(Path.Combine(backup, file.path), target, true);
                else File.Delete(target);
            }
            throw;
        }
        return backup;
    }

    /// <summary>
    /// Every request this WebClient creates must use https and gets 15-second connect and
    /// read/write timeouts.
    /// </summary>
    sealed class Client : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            if (address.Scheme != "https") throw new InvalidDataException("HTTPS required.");
            WebRequest request = base.GetWebRequest(address); request.Timeout = 15000;
            HttpWebRequest http = request as HttpWebRequest; if (http != null) http.ReadWriteTimeout = 15000;
            return request;
        }
    }
}

/// <summary>
/// Renders PNG icon frames from an image in the install's game folder and writes them into the
/// executables' icon resources.
/// </summary>
public static class OwnerIcon
{
    /// <summary>
    /// Frame edge lengths in pixels; Embed indexes this array in step with the frames list.
    /// </summary>
    static readonly int[] Sizes = { 16, 32, 48, 64, 128, 256 };
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr BeginUpdateResource(string file, bool deleteExisting);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool UpdateResource(IntPtr handle, IntPtr type, IntPtr name, ushort language, byte[] data, uint size);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool EndUpdateResource(IntPtr handle, bool discard);

    public static string Source(string root)
    { return Path.Combine(root, "game", "CUSA02046", "sce_sys", "icon0.png"); }

    static List<byte[]> Frames(string source)
    {
        List<byte[]> frames = new List<byte[]>();
        using (Image image = Image.FromFile(source))
            foreach (int size in Sizes)
            using (Bitmap canvas = new Bitmap(size, size, PixelFormat.Format32bppArgb))
            using (Graphics graphics = Graphics.FromImage(canvas))
            {
                graphics.Clear(Color.Transparent); graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // Scales the image to fit inside the square and centers it. For example, a 400x200
                // image at size 32 gives scale 0.08, so it is drawn 32x16 at offset 0,8 with
                // transparent space above and below.
                double scale = Math.Min((double)size / image.Width, (double)size / image.Height);
                int width = (int)Math.Round(image.Width * scale), height = (int)Math.Round(image.Height * scale);
                graphics.DrawImage(image, (size - width) / 2, (size - height) / 2, width, height);
                using (MemoryStream memory = new MemoryStream())
                { canvas.Save(memory, ImageFormat.Png); frames.Add(memory.ToArray()); }
            }
        return frames;
    }

    public static void Embed(string executable, List<byte[]> frames)
    {
        // Passing false keeps the existing resources, so only the icon entries written below are
        // added or replaced.
        IntPtr handle = BeginUpdateResource(executable, false);
        if (handle == IntPtr.Zero) throw new IOException("Cannot open executable resources.");
        bool committed = false;
        try
        {
            using (MemoryStream memory = new MemoryStream())
            using (BinaryWriter directory = new BinaryWriter(memory))
            {
                // The icon group header is reserved 0, type 1 for icons, then the frame count.
                directory.Write((ushort)0); directory.Write((ushort)1); directory.Write((ushort)frames.Count);
                for (int i = 0; i < frames.Count; i++)
                {
                    ushort id = (ushort)(101 + i);
                    // Resource type 3 is a single icon; frames get ids 101, 102 and so on, in
                    // Sizes order.
                    if (!UpdateResource(handle, (IntPtr)3, (IntPtr)id, 0, frames[i], (uint)frames[i].Length)) throw new IOException("Icon frame update failed.");
                    // For 256 pixels this writes 0 for width and height, which the icon format
                    // reads as 256.
                    directory.Write((byte)(Sizes[i] % 256)); directory.Write((byte)(Sizes[i] % 256));
                    // Color count and reserved are 0, then one plane and 32 bits per pixel,
                    // followed by byte size and resource id, 14 bytes per entry.
                    directory.Write((byte)0); directory.Write((byte)0); directory.Write((ushort)1); directory.Write((ushort)32);
                    directory.Write((uint)frames[i].Length); directory.Write(id);
                }
                directory.Flush();
                byte[] group = memory.ToArray();
                // Resource type 14 is the icon group; the same group is written under ids 1 and
                // 32512.
                foreach (int resource in new[] { 1, 32512 })
                    if (!UpdateResource(handle, (IntPtr)14, (IntPtr)resource, 0, group, (uint)group.Length)) throw new IOException("Icon group update failed.");
            }
            committed = true; // EndUpdateResource frees the handle whether or not the write succeeds.
            if (!EndUpdateResource(handle, false)) throw new IOException("Icon commit failed.");
        }
        finally { if (!committed) EndUpdateResource(handle, true); }
    }

    /// <summary>
    /// Best effort: a missing source image, a failed render or a failed embed into any one
    /// executable is ignored, so icons never fail the update.
    /// </summary>
    public static void Restore(string root)
    {
        try
        {
            string source = Source(root);
            if (!File.Exists(source)) return;
            List<byte[]> frames = Frames(source);
            foreach (string name in new[] { "Godzilla.exe", "Godzilla.Update.exe", "gzport.exe" })
            {
                string executable = Path.Combine(root, name);
                if (File.Exists(executable)) try { Embed(executable, frames); } catch { }
            }
        }
        catch { }
    }
}
