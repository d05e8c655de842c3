/*
 * Finds, downloads, checks and installs application updates from GitHub releases, and separately
 * patches a user artwork file. Check picks the newest qualifying release. Download streams its zip
 * into a fresh temp folder, checks the size and digest, and unpacks it with Extract into a stage
 * that Validate checks against its manifest. Apply checks the stage again, backs up every file it
 * will overwrite, and swaps files in one by one, rolling back on any exception.
 * PromptArtworkUpdate.Apply rebuilds a user binary from a JSON patch, optionally embeds an image
 * decoded from the game archive, and replaces the file only after the result hash matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public static class ReleaseUpdater
{
    public const string Product = "GodzillaWindows";
    public const string LegacyAssetName = "Godzilla-Windows-update.zip";
    /// <summary>
    /// MaxArchive caps the downloaded zip and any single entry at 512 MiB. MaxExpanded caps the
    /// summed uncompressed size of all entries at 1 GiB.
    /// </summary>
    public const long MaxArchive = 512L * 1024 * 1024;
    public const long MaxExpanded = 1024L * 1024 * 1024;

    /// <summary>
    /// Every request this client makes must be https, or GetWebRequest throws before any connection
    /// is opened. Connect and read/write timeouts are 15 seconds each.
    /// </summary>
    private sealed class Client : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            if (address.Scheme != "https") throw new InvalidDataException("HTTPS required.");
            var request = base.GetWebRequest(address);
            request.Timeout = 15000;
            var web = request as HttpWebRequest;
            if (web != null) web.ReadWriteTimeout = 15000;
            return request;
        }
    }

    static JavaScriptSerializer Json()
    {
        return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
    }
    public static T Read<T>(string path) { return Json().Deserialize<T>(File.ReadAllText(path)); }
    /// <summary>
    /// The file is written as UTF-8 without a byte order mark.
    /// </summary>
    public static void Write(string path, object value) { File.WriteAllText(path, Json().Serialize(value), new UTF8Encoding(false)); }
    public static ReleaseVersion Current(string root)
    {
        // Version.Parse only serves as a check here. A missing or unreadable version.json, or a
        // version that won't parse, yields a fresh ReleaseVersion instead of an exception.
        try { var value = Read<ReleaseVersion>(Path.Combine(root, "version.json")); Version.Parse(value.version); return value; }
        catch { return new ReleaseVersion(); }
    }

    public static UpdateFeed Feed(string root)
    {
        var path = Path.Combine(root, "update-feed.json");
        // Defaults apply only when update-feed.json is absent. A file that exists but lacks a
        // field still has to pass the checks below.
        var feed = File.Exists(path) ? Read<UpdateFeed>(path) : new UpdateFeed { repository = "PrinoMex/godzilla-pc", channel = "stable" };
        // The repository must be exactly one owner/name pair of letters, digits, '_', '.' or '-',
        // and channel must be "stable" or "preview". Otherwise the method throws.
        if (!Regex.IsMatch(feed.repository ?? "", @"\A[A-Za-z0-9_.-]+/[A-Za-z0-9_.-]+\z") || (feed.channel != "preview" && feed.channel != "stable"))
            throw new InvalidDataException("Update channel is not configured.");
        return feed;
    }

    static Client Network()
    {
        // OR-ing in TLS 1.2 keeps any protocols already enabled for the process.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        var client = new Client();
        client.Headers["User-Agent"] = "GodzillaWindows/0.1";
        client.Headers["Accept"] = "application/vnd.github+json";
        return client;
    }

    /// <summary>
    /// Returns null when no release qualifies. Otherwise it returns the highest newer version
    /// together with its download URL, lowercase hex digest and exact size, which Download enforces
    /// later.
    /// </summary>
    public static UpdateOffer Check(string root)
    {
        var feed = Feed(root);
        string body;
        using (var client = Network())
            body = client.DownloadString("https://api.github.com/repos/" + feed.repository + "/releases?per_page=20");
        var releases = Json().Deserialize<RemoteRelease[]>(body);
        var current = Version.Parse(Current(root).version);
        UpdateOffer best = null;
        foreach (var release in releases ?? new RemoteRelease[0])
        {
            // Drafts are always skipped. Prereleases are skipped only on the stable channel, so
            // preview sees both.
            if (release.draft || (release.prerelease && feed.channel == "stable")) continue;
            Version version;
            // Only a leading lowercase 'v' is trimmed. "v1.4.0" becomes 1.4.0 and is kept only if
            // above the installed version; a tag that won't parse is skipped.
            if (!Version.TryParse((release.tag_name ?? "").TrimStart('v'), out version) || version <= current) continue;
            // A name such as "Godzilla-Windows-1.4.0.zip" or "Godzilla-Windows.zip" is preferred.
            // LegacyAssetName is the fallback.
            var asset = (release.assets ?? new ReleaseAsset[0]).FirstOrDefault(x => Regex.IsMatch(x.name ?? "", @"\AGodzilla-Windows(-[0-9.]+)?\.zip\z"));
            if (asset == null) asset = (release.assets ?? new ReleaseAsset[0]).FirstOrDefault(x => x.name == LegacyAssetName);
            // The asset needs a size in 1..MaxArchive and a digest of "sha256:" followed by 64 hex
            // digits; without one the release is skipped.
            if (asset == null || asset.size <= 0 || asset.size > MaxArchive || !Regex.IsMatch(asset.digest ?? "", @"\Asha256:[0-9a-fA-F]{64}\z")) continue;
            var uri = new Uri(asset.browser_download_url);
            // The download URL must point at github.com over https, under this repository's
            // /releases/download/ path, compared case-sensitively.
            if (uri.Scheme != "https" || uri.Host != "github.com" || !uri.AbsolutePath.StartsWith("/" + feed.repository + "/releases/download/", StringComparison.Ordinal))
                continue;
            // Substring(7) strips the "sha256:" prefix. The stored version is Version.ToString(),
            // so tag "v1.4" is offered as "1.4".
            if (best == null || version > Version.Parse(best.version))
                best = new UpdateOffer { version = version.ToString(), url = uri.AbsoluteUri, sha256 = asset.digest.Substring(7).ToLowerInvariant(), bytes = asset.size };
        }
        return best;
    }

    /// <summary>
    /// Returns the SHA-256 as lowercase hex with no separators, the form the manifest and offer
    /// digests are compared against.
    /// </summary>
    public static string Hash(string path)
    {
        using (var sha = SHA256.Create()) using (var input = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Decides whether a relative path may be installed or staged. Backslashes become '/' first.
    /// Absolute paths, paths over 220 characters and empty segments (so "a//b" and a trailing '/')
    /// are rejected. So are "." and "..", trailing dots or spaces, invalid filename characters and
    /// device names; "com1.txt" fails because the regex accepts a dot after the name.
    /// </summary>
    public static bool Managed(string relative)
    {
        var path = relative.Replace('\\', '/');
        if (path.StartsWith("/", StringComparison.Ordinal) || path.Length > 220) return false;
        foreach (var part in path.Split('/'))
            if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                Regex.IsMatch(part, @"\A(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\.|$)", RegexOptions.IgnoreCase)) return false;
        string[] app = { "Godzilla.exe", "gzport.exe", "Godzilla.Update.exe", "version.json", "SOURCE.zip", "CODIGO-FONTE.zip", "README.txt", "LEIA-ME.txt", "THIRD-PARTY-NOTICES.txt" };
        // The exact top-level application files are allowed, case-insensitively.
        if (app.Contains(path, StringComparer.OrdinalIgnoreCase)) return true;
        string[] prefixes = { "assets/", "fonts/", "licenses/" };
        string[] extensions = { ".png", ".jpg", ".jpeg", ".ico", ".svg", ".ttf", ".ttc", ".otf", ".txt", ".md", ".json", ".xaml" };
        // Anything else must sit under assets/, fonts/ or licenses/ with a listed extension.
        // "fonts/Main.ttf" passes, "assets/run.exe" and "bin/icon.png" fail.
        return prefixes.Any(x => path.StartsWith(x, StringComparison.OrdinalIgnoreCase)) &&
            extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks from the path up to its root and throws if any existing component is a reparse point.
    /// Components that don't exist yet are skipped, so it can run before a target is created.
    /// </summary>
    static void NoLinks(string full)
    {
        for (var p = full; p != null; p = Path.GetDirectoryName(p))
            if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Links are not update targets.");
    }
    /// <summary>
    /// Combines the Managed allowlist, containment in root and the link check, and returns the full
    /// path.
    /// </summary>
    static string Within(string root, string relative)
    {
        if (!Managed(relative)) throw new InvalidDataException("Unmanaged update path.");
        var full = Path.GetFullPath(Path.Combine(root, relative));
        // Appending the separator keeps a sibling such as "C:\App2" from passing as inside
        // "C:\App".
        if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Path escapes installation.");
        NoLinks(full); return full;
    }

    public static UpdateManifest Validate(string stage)
    {
        var manifest = Read<UpdateManifest>(Path.Combine(stage, "update-manifest.json"));
        Version version;
        // The product must match exactly, the version must parse, and there must be 1 to 2048
        // entries.
        if (manifest.product != Product || !Version.TryParse(manifest.version, out version) || manifest.files == null || manifest.files.Length == 0 || manifest.files.Length > 2048)
            throw new InvalidDataException("Invalid update manifest.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var entry in manifest.files)
        {
            // Duplicates are detected after normalising to '/' and ignoring case, so
            // "Assets\a.png" and "assets/A.png" collide. A null entry throws like any other bad
            // entry.
            if (entry == null || !Managed(entry.path) || !seen.Add(entry.path.Replace('\\', '/')) || entry.bytes < 0 || entry.bytes > MaxArchive || !Regex.IsMatch(entry.sha256 ?? "", @"\A[0-9a-fA-F]{64}\z"))
                throw new InvalidDataException("Invalid update file.");
            // checked makes an overflowing sum throw instead of wrapping past MaxExpanded.
            var file = Within(stage, entry.path); total = checked(total + entry.bytes);
            // Each staged file's real length and hash must equal the manifest. The running total
            // is checked against MaxExpanded before any hashing.
            if (total > MaxExpanded || new FileInfo(file).Length != entry.bytes || !Hash(file).Equals(entry.sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Update file verification failed.");
        }
        // These four core files are top-level names, so the normalised keys in seen match them
        // directly.
        if (!seen.Contains("Godzilla.exe") || !seen.Contains("Godzilla.Update.exe") || !seen.Contains("gzport.exe") || !seen.Contains("version.json"))
            throw new InvalidDataException("Incomplete application update.");
        // This is a plain string comparison, so "1.4" in the manifest and "1.4.0" in version.json
        // count as a mismatch.
        if (Read<ReleaseVersion>(Path.Combine(stage, "version.json")).version != manifest.version)
            throw new InvalidDataException("Version mismatch.");
        return manifest;
    }

    public static void Extract(string archive, string stage)
    {
        // The stage must be new, so extraction never mixes with earlier files.
        if (Directory.Exists(stage)) throw new IOException("Staging folder already exists.");
        Directory.CreateDirectory(stage);
        long total = 0;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var zip = ZipFile.OpenRead(archive))
        {
            // 2049 is the manifest's 2048-file limit plus update-manifest.json itself.
            if (zip.Entries.Count > 2049) throw new InvalidDataException("Too many update entries.");
            foreach (var item in zip.Entries)
            {
                var name = item.FullName.Replace('\\', '/');
                // Directory entries are skipped; folders are created from file paths below.
                if (name.EndsWith("/")) continue;
                // The upper 16 bits of ExternalAttributes hold a Unix mode when present, and file
                // type 0xA000 marks a symbolic link. update-manifest.json is the only name exempt
                // from Managed and is limited to 4 MiB.
                if (!seen.Add(name) || ((item.ExternalAttributes >> 16) & 0xF000) == 0xA000 || item.Length > MaxArchive ||
                    (name == "update-manifest.json" && item.Length > 4 * 1024 * 1024) || (name != "update-manifest.json" && !Managed(name)))
                    throw new InvalidDataException("Invalid archive entry.");
                // The declared uncompressed lengths are summed before extracting, so an oversized
                // archive stops before writing past the limit.
                total = checked(total + item.Length); if (total > MaxExpanded) throw new InvalidDataException("Update too large.");
                // The manifest goes straight to the stage root; every other entry goes through
                // Within.
                var target = name == "update-manifest.json" ? Path.Combine(stage, name) : Within(stage, name);
                // With overwrite false, ExtractToFile throws if the file already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(target)); item.ExtractToFile(target, false);
            }
        }
        // Files are hashed right after unpacking, so Extract fails on any entry that doesn't match
        // the manifest.
        Validate(stage);
    }

    public static string Download(UpdateOffer offer)
    {
        // A new GUID folder per call keeps concurrent or repeated downloads apart.
        var root = Path.Combine(Path.GetTempPath(), "GodzillaUpdate-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var archive = Path.Combine(root, "update.zip");
        using (var client = Network()) using (var input = client.OpenRead(offer.url)) using (var output = File.Create(archive))
        {
            var buffer = new byte[65536]; long total = 0; int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Reading stops as soon as the stream exceeds the advertised size, so a longer
                // response is never fully written.
                total = checked(total + read); if (total > offer.bytes || total > MaxArchive) throw new InvalidDataException("Download exceeds release size.");
                output.Write(buffer, 0, read);
            }
        }
        // The exact length and the release digest must both match before the zip is opened.
        if (new FileInfo(archive).Length != offer.bytes || !Hash(archive).Equals(offer.sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Download verification failed.");
        var stage = Path.Combine(root, "stage"); Extract(archive, stage);
        // The offer version came from Version.ToString, so a release tagged "v1.4" needs a
        // manifest saying "1.4".
        if (Validate(stage).version != offer.version) throw new InvalidDataException("Release version mismatch.");
        return stage;
    }

    /// <summary>
    /// Returns the backup folder path. On failure, files already replaced are put back and the
    /// exception is rethrown.
    /// </summary>
    public static string Apply(string root, string stage)
    {
        root = Path.GetFullPath(root); stage = Path.GetFullPath(stage);
        var manifest = Validate(stage);
        // Reinstalls and downgrades are refused.
        if (Version.Parse(manifest.version) <= Version.Parse(Current(root).version)) throw new InvalidDataException("Update is not newer.");
        // The backup sits in root\.updates and is built with Path.Combine rather than Within,
        // because ".updates" isn't a managed path. NoLinks still covers it and its parents.
        var backup = Path.Combine(root, ".updates", "backup-" + Guid.NewGuid().ToString("N")); NoLinks(backup);
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var changed = new List<UpdateFile>();
        foreach (var entry in manifest.files)
        {
            var target = Within(root, entry.path);
            // Only files that already exist are backed up. The existing set later decides between
            // restoring a file and deleting it.
            if (File.Exists(target))
            {
                var backupFile = Path.Combine(backup, entry.path); Directory.CreateDirectory(Path.GetDirectoryName(backupFile));
                // The backup copy is hashed against the original before any install step begins.
                File.Copy(target, backupFile, false); if (Hash(backupFile) != Hash(target)) throw new IOException("Backup verification failed.");
                existing.Add(entry.path);
            }
        }
        try
        {
            foreach (var entry in manifest.files)
            {
                // The temporary file sits beside its target so Replace and Move stay on one
                // volume.
                var target = Within(root, entry.path); var temporary = target + ".update-" + Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // The finally removes the temporary copy whenever copying, checking or replacing
                // stops before it is moved into place.
                try
                {
                    File.Copy(Within(stage, entry.path), temporary, false);
                    // The stage is hashed again after copying, since it may have changed after
                    // Validate.
                    if (!Hash(temporary).Equals(entry.sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("Staged file changed.");
                    if (File.Exists(target)) File.Replace(temporary, target, null); else File.Move(temporary, target);
                    // The entry joins changed before the post-install hash check, so a mismatch
                    // still rolls this file back.
                    changed.Add(entry);
                    if (!Hash(target).Equals(entry.sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("Installed file differs.");
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }
        catch
        {
            // Rollback runs in reverse order. Backed-up files are copied back, new files are
            // deleted, and entries never reached stay untouched.
            foreach (var entry in changed.AsEnumerable().Reverse())
            {
                var target = Within(root, entry.path);
                if (existing.Contains(entry.path)) File.Copy(Path.Combine(backup, entry.path), target, true); else File.Delete(target);
            }
            throw;
        }
        return backup;
    }
}

/// <summary>
/// The base64 data is written repeat times back to back, starting at offset.
/// </summary>
public sealed class ArtworkWrite { public int offset; public string data; public int repeat = 1; }
/// <summary>
/// Format 1 is one direct patch. Format 2 holds up to eight format-1 alternatives, chosen by the
/// hash of the current file.
/// </summary>
public sealed class ArtworkPatch
{
    public int format; public int inputBytes, outputBytes;
    public string inputSha256, outputSha256; public int identityOffset; public string identitySha256;
    public ArtworkWrite[] writes; public ArtworkPatch[] alternatives;
}

public static class PromptArtworkUpdate
{
    /// <summary>
    /// Caps the source file, the output size and the bytes of each write at 64 MiB.
    /// </summary>
    const int Limit = 64 * 1024 * 1024;
    static string Hash(byte[] value)
    {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Same ancestor walk as ReleaseUpdater.NoLinks, but it resolves the full path first.
    /// </summary>
    static void NoLinks(string path)
    {
        for (var p = Path.GetFullPath(path); p != null; p = Path.GetDirectoryName(p))
            if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked artwork path.");
    }

    /// <summary>
    /// Reads four bytes as a UInt32 in the machine's byte order.
    /// </summary>
    static uint U(byte[] data, int at)
    {
        return BitConverter.ToUInt32(data, at);
    }

    /// <summary>
    /// Finds the entry named "buttonicon_grow.dds" in the game archive, decompresses it, and
    /// requires its hash to equal expected. It returns the last 256x256 level reordered into
    /// row-major 4-byte pixels: 256*256*4 = 0x40000 bytes.
    /// </summary>
    static byte[] Identity(string game, string expected)
    {
        byte[] found = null;
        using (var input = File.OpenRead(game)) using (var reader = new BinaryReader(input))
        {
            var header = reader.ReadBytes(32);
            // The header must carry fixed values at offsets 0, 4 and 12, a recorded length equal
            // to the file length, and at most 100000 table entries.
            if (header.Length != 32 || U(header, 0) != 0x646461u || U(header, 4) != 4 || U(header, 12) != 32 || U(header, 20) != input.Length || U(header, 16) > 100000)
                throw new InvalidDataException("Unsupported game archive.");
            var tableOffset = U(header, 8);
            var tableCount = U(header, 16);
            // The end is computed in 64-bit arithmetic so a large offset can't wrap past the file
            // length.
            if ((long)(tableOffset + 32UL * tableCount) > input.Length) throw new InvalidDataException("Archive table outside file.");
            for (uint i = 0; i < tableCount; i++)
            {
                input.Position = tableOffset + 32L * i;
                var item = reader.ReadBytes(32);
                var offset = U(item, 0); var size = U(item, 4); var nameOffset = U(item, 16);
                // An entry whose data passes the end of file, whose name doesn't lie before its
                // data, or which is over 1 MiB is skipped, not treated as an error.
                if ((long)offset + size > input.Length || nameOffset >= offset || size > 1048576) continue;
                input.Position = nameOffset;
                var chars = new StringBuilder();
                // The name is read one byte per character until a NUL, 256 bytes or the entry's
                // data offset.
                for (int j = 0; j < 256 && input.Position < offset; j++)
                {
                    var next = reader.ReadByte();
                    if (next == 0) break;
                    chars.Append((char)next);
                }
                if (chars.ToString() != "buttonicon_grow.dds") continue;
                input.Position = offset;
                found = reader.ReadBytes((int)size);
                break;
            }
        }
        if (found == null || found.Length < 32 || U(found, 0) != 0x535A4Cu || found[6] != 8) throw new InvalidDataException("Missing native artwork identity.");

        // The blob header gives the flag/reference stream start, the literal data start, the
        // decoded size and the data end. Byte 5 sets the reference split and byte 25 the minimum
        // match.
        var control = (int)U(found, 8); var dataStart = (int)U(found, 12);
        var outputSize = (int)U(found, 16); var dataEnd = (int)U(found, 20);
        var distanceBits = found[5]; var minimumMatch = found[25];
        // The decoded size must be 256 KiB to 1 MiB, and the stream offsets must be ordered within
        // the blob.
        if (distanceBits < 1 || distanceBits > 15 || minimumMatch < 1 || control < 32 || dataStart < control || dataEnd != found.Length || dataStart > dataEnd || outputSize < 0x40000 || outputSize > 0x100000)
            throw new InvalidDataException("Invalid compressed artwork.");
        var rgba = new byte[outputSize];
        // Each 16-bit flag word is read low bit first. A set bit copies one literal byte; a clear
        // bit reads a reference whose low bits plus minimumMatch give the length and whose high
        // bits give the distance. With distanceBits 4 and minimumMatch 3, reference 0x25 copies
        // 5+3 = 8 bytes from 2 back.
        int source = dataStart, target = 0, mask = (1 << distanceBits) - 1;
        while (target < rgba.Length)
        {
            if (control + 2 > dataStart) throw new InvalidDataException("Truncated artwork flags.");
            var flags = BitConverter.ToUInt16(found, control); control += 2;
            for (int bit = 0; bit < 16 && target < rgba.Length; bit++)
            {
                if ((flags & (1 << bit)) != 0)
                {
                    if (source >= dataEnd) throw new InvalidDataException("Truncated artwork literal.");
                    rgba[target++] = found[source++];
                    continue;
                }
                if (control + 2 > dataStart) throw new InvalidDataException("Truncated artwork reference.");
                var reference = BitConverter.ToUInt16(found, control); control += 2;
                int length = (reference & mask) + minimumMatch, distance = reference >> distanceBits;
                if (distance < 1 || distance > target || length > rgba.Length - target) throw new InvalidDataException("Invalid artwork reference.");
                // Copying byte by byte lets a reference overlap the output it produces. Distance 2
                // and length 8 repeat the last two bytes four times.
                for (int i = 0; i < length; i++) { rgba[target] = rgba[target - distance]; target++; }
            }
        }
        // Both streams must be used up exactly, and the whole decoded output must hash to
        // expected.
        if (control != dataStart || source != dataEnd || Hash(rgba) != expected)
            throw new InvalidDataException("Native artwork identity changed.");

        var ordered = new byte[0x40000]; // 256px level, reordered from Morton blocks into rows.
        // The 256px level occupies the final 0x40000 bytes of the output, and full is its start.
        int full = rgba.Length - ordered.Length;
        for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++)
        {
            // Within an 8x8 block, pixel bits interleave as x0,y0,x1,y1,x2,y2, and blocks run 32
            // per row. For x=3, y=1 the Morton index is 1+2+4 = 7, in block 0.
            var morton = (x & 1) | ((y & 1) << 1) | ((x & 2) << 1) | ((y & 2) << 2) | ((x & 4) << 2) | ((y & 4) << 3);
            int block = ((y / 8 * 32) + x / 8) * 64 + morton;
            Buffer.BlockCopy(rgba, full + block * 4, ordered, (y * 256 + x) * 4, 4);
        }
        return ordered;
    }

    /// <summary>
    /// Returns false when there is no patch file or the target already has the patched hash, and
    /// true after replacing the target. Every other problem throws.
    /// </summary>
    public static bool Apply(string root, string user, string game)
    {
        var patchPath = Path.Combine(root, "assets", "tutorial-symbols-patch.json");
        if (!File.Exists(patchPath)) return false;
        NoLinks(patchPath);
        if (new FileInfo(patchPath).Length > 4 * 1024 * 1024) throw new InvalidDataException("Artwork patch too large.");
        var patch = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }.Deserialize<ArtworkPatch>(File.ReadAllText(patchPath));
        if (patch == null) throw new InvalidDataException("Invalid artwork patch.");
        var target = Path.Combine(user, "patches", "pc-prompts.bin");
        NoLinks(target);
        // FileInfo.Length throws if pc-prompts.bin doesn't exist.
        if (new FileInfo(target).Length > Limit) throw new InvalidDataException("Artwork source too large.");
        var before = File.ReadAllBytes(target);
        var actualHashBefore = Hash(before);
        if (patch.format == 2)
        {
            if (patch.alternatives == null || patch.alternatives.Length < 1 || patch.alternatives.Length > 8)
                throw new InvalidDataException("Invalid artwork alternatives.");
            ArtworkPatch selected = null;
            foreach (var candidate in patch.alternatives)
            {
                if (candidate == null || candidate.format != 1) throw new InvalidDataException("Invalid artwork alternative.");
                // A match on any alternative's output means the work is already done. When several
                // inputs match, the last one wins.
                if (actualHashBefore == candidate.outputSha256) return false;
                if (actualHashBefore == candidate.inputSha256) selected = candidate;
            }
            if (selected == null) throw new InvalidDataException("Unsupported artwork source.");
            patch = selected;
        }
        if (patch.format != 1 || patch.inputBytes <= 0 || patch.inputBytes > Limit || patch.outputBytes < patch.inputBytes ||
            patch.outputBytes > Limit || patch.writes == null || patch.writes.Length > 50000) throw new InvalidDataException("Invalid artwork patch.");
        // An already-patched file returns before its size is compared with inputBytes.
        if (actualHashBefore == patch.outputSha256) return false;
        if (before.Length != patch.inputBytes || actualHashBefore != patch.inputSha256) throw new InvalidDataException("Artwork source differs from the supported version.");
        var after = new byte[patch.outputBytes];
        // Output may be longer than input, and bytes beyond the input start as zero.
        Buffer.BlockCopy(before, 0, after, 0, before.Length);
        long previousEnd = 0;
        foreach (var patchWrite in patch.writes)
        {
            // Writes must ascend without overlapping. Offset 100 with 4 data bytes and repeat 3
            // fills 100..111, so the next write must start at 112 or later.
            if (patchWrite == null || patchWrite.offset < previousEnd || patchWrite.repeat < 1) throw new InvalidDataException("Invalid artwork write.");
            var bytes = Convert.FromBase64String(patchWrite.data ?? "");
            long count = (long)bytes.Length * patchWrite.repeat;
            // count and offset + count are long, so large repeats can't wrap past the checks.
            if (bytes.Length == 0 || count > Limit || patchWrite.offset + count > after.Length) throw new InvalidDataException("Artwork write outside file.");
            for (int repeat = 0; repeat < patchWrite.repeat; repeat++)
                Buffer.BlockCopy(bytes, 0, after, patchWrite.offset + repeat * bytes.Length, bytes.Length);
            previousEnd = patchWrite.offset + count;
        }
        // An identityOffset of 0 means no game image is embedded. Otherwise the 0x40000-byte image
        // must fit after the last write.
        if (patch.identityOffset != 0)
        {
            if (patch.identityOffset < previousEnd || patch.identityOffset + 0x40000L > after.Length)
                throw new InvalidDataException("Invalid identity destination.");
            var identity = Identity(game, patch.identitySha256);
            Buffer.BlockCopy(identity, 0, after, patch.identityOffset, identity.Length);
        }
        // The whole result is verified before anything on disk is touched.
        if (Hash(after) != patch.outputSha256) throw new InvalidDataException("Artwork result verification failed.");
        var replacement = target + ".update-" + Guid.NewGuid().ToString("N");
        // The backup name carries the input hash, so each source version keeps a single backup.
        var backup = target + ".before-" + patch.inputSha256;
        NoLinks(backup);
        try
        {
            // CreateNew refuses an existing name, and Flush(true) pushes the bytes to disk before
            // the swap.
            using (var output = new FileStream(replacement, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { output.Write(after, 0, after.Length); output.Flush(true); }
            // The target is read again under FileShare.Read so a change since the first read
            // aborts the update.
            using (var current = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (current.Length != before.Length) throw new IOException("Artwork changed during update.");
                var bytes = new byte[before.Length];
                int offset = 0, read;
                while (offset < bytes.Length && (read = current.Read(bytes, offset, bytes.Length - offset)) > 0) offset += read;
                if (offset != bytes.Length || Hash(bytes) != patch.inputSha256)
                    throw new IOException("Artwork changed during update.");
                // An existing backup is reused only if it still hashes to the input version.
                if (!File.Exists(backup)) File.WriteAllBytes(backup, bytes);
                else if (Hash(File.ReadAllBytes(backup)) != patch.inputSha256) throw new IOException("Artwork backup differs.");
            }
            // The target is replaced only after these checks pass. The finally deletes the
            // replacement whenever an exception stops it earlier.
            File.Replace(replacement, target, null);
            return true;
        }
        finally { if (File.Exists(replacement)) File.Delete(replacement); }
    }
}
/// <summary>
/// Plain JSON shapes: a named file with its hash and data string, and a formatted list of such
/// files.
/// </summary>
public sealed class RuntimeLibrary { public string name, sha256, data; }
public sealed class RuntimePayload { public int format; public RuntimeLibrary[] files; }
