using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

/// <summary>
/// One manifest entry. path is archive-relative with '/' separators, sha256 is the lowercase hex
/// digest of the contents, and bytes is the exact length.
/// </summary>
public sealed class PreparationFile {
    public string path;
    public string sha256;
    public long bytes;
}

public sealed class PreparationPayload {
    public int format;
    public string sha256;
    public string data;
    public PreparationFile[] files;
}

public static class GamePreparation {
    /// <summary>
    /// Gives lowercase hex without dashes, so it can be compared by plain ordinal string equality.
    /// A manifest hash written in uppercase never matches.
    /// </summary>
    private static string Hash(byte[] bytes) {
        using (SHA256 sha = SHA256.Create()) {
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Walks from the full path up to the drive root and throws if any existing component is a
    /// reparse point (symlink or junction). Components that don't exist yet are skipped.
    /// </summary>
    private static void NoLinks(string path) {
        for (string current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current)) {
            if (File.Exists(current) || Directory.Exists(current)) {
                FileAttributes attributes = File.GetAttributes(current);
                if ((attributes & FileAttributes.ReparsePoint) != 0) {
                    throw new InvalidDataException("Preparation path contains a link.");
                }
            }
        }
    }

    /// <summary>
    /// Accepts only relative '/' paths of at most 220 characters under one of four top-level
    /// folders. Empty, "." and ".." segments are rejected so an entry can't escape the destination.
    /// Segments ending in a dot or space are rejected because Windows trims those and two names
    /// could collide.
    /// </summary>
    private static bool Allowed(string path) {
        if (string.IsNullOrEmpty(path) || path.Length > 220 || path.IndexOf('\\') >= 0 || path.StartsWith("/", StringComparison.Ordinal)) {
            return false;
        }
        foreach (string part in path.Split('/')) {
            if (part == "" || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) {
                return false;
            }
        }
        return path.StartsWith("python/", StringComparison.Ordinal) || path.StartsWith("scripts/", StringComparison.Ordinal) || path.StartsWith("tools/", StringComparison.Ordinal) || path.StartsWith("assets/input-prompts/", StringComparison.Ordinal);
    }

    /// <summary>
    /// True only when out/installation.json is at most 64 KiB and its "preparation" value is
    /// exactly "native-services-v1". Malformed JSON throws instead of returning false.
    /// </summary>
    public static bool NativeInstallation(string work) {
        string marker = Path.Combine(work, "out", "installation.json");
        if (!File.Exists(marker) || new FileInfo(marker).Length > 65536) {
            return false;
        }
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        Dictionary<string, object> value = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(marker));
        object preparation;
        return value != null && value.TryGetValue("preparation", out preparation) && object.Equals(preparation, "native-services-v1");
    }

    /// <summary>
    /// Makes root/preparation hold exactly the manifest's files. It rebuilds the folder in staging
    /// and swaps it in when the marker or any file differs.
    /// </summary>
    public static void Ensure(string root) {
        string payloadPath = Path.Combine(root, "assets", "preparation-runtime.json");
        if (!File.Exists(payloadPath)) {
            throw new FileNotFoundException("Extract the complete application download.", payloadPath);
        }
        NoLinks(payloadPath);
        // 67108864 bytes is 64 MiB. MaxJsonLength is raised to the same value so a file that
        // passes this check isn't refused by the serializer.
        if (new FileInfo(payloadPath).Length > 67108864) {
            throw new InvalidDataException("Preparation payload too large.");
        }
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        serializer.MaxJsonLength = 67108864;
        PreparationPayload payload = serializer.Deserialize<PreparationPayload>(File.ReadAllText(payloadPath));
        if (payload == null || payload.format != 1 || payload.files == null || payload.files.Length < 1 || payload.files.Length > 512) {
            throw new InvalidDataException("Invalid preparation manifest.");
        }
        // The hash covers the decoded zip bytes, not the base64 text.
        byte[] archive = Convert.FromBase64String(payload.data);
        if (!string.Equals(Hash(archive), payload.sha256, StringComparison.Ordinal)) {
            throw new InvalidDataException("Preparation payload hash mismatch.");
        }
        // Keys are case-insensitive because "a/x" and "A/x" would land on the same Windows file.
        Dictionary<string, PreparationFile> expected = new Dictionary<string, PreparationFile>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (PreparationFile file in payload.files) {
            if (file == null || !Allowed(file.path) || file.bytes < 0 || file.bytes > 67108864 || file.sha256 == null || file.sha256.Length != 64 || expected.ContainsKey(file.path)) {
                throw new InvalidDataException("Invalid preparation file.");
            }
            // The running total is capped at 96 MiB (100663296), so two 64 MiB files already fail.
            total += file.bytes;
            if (total > 100663296) {
                throw new InvalidDataException("Preparation files exceed size limit.");
            }
            expected.Add(file.path, file);
        }
        string destination = Path.Combine(root, "preparation");
        NoLinks(destination);
        string marker = Path.Combine(destination, ".payload.sha256");
        // A matching marker only permits the early return after every file is re-hashed.
        bool current = File.Exists(marker) && File.ReadAllText(marker) == payload.sha256;
        if (current) {
            foreach (PreparationFile file in expected.Values) {
                string path = Path.Combine(destination, file.path.Replace('/', Path.DirectorySeparatorChar));
                NoLinks(path);
                if (!File.Exists(path) || new FileInfo(path).Length != file.bytes || Hash(File.ReadAllBytes(path)) != file.sha256) {
                    current = false;
                    break;
                }
            }
            if (current) {
                return;
            }
        } else if (Directory.Exists(destination) && !File.Exists(marker)) {
            throw new IOException("An unrecognized preparation folder was preserved.");
        }
        string temporary = Path.Combine(root, "preparation-staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);
        using (MemoryStream source = new MemoryStream(archive))
        using (ZipArchive zip = new ZipArchive(source, ZipArchiveMode.Read)) {
            // Equal counts, unique names and dictionary lookups together mean every manifest file
            // appears exactly once.
            if (zip.Entries.Count != expected.Count) {
                throw new InvalidDataException("Preparation archive file count mismatch.");
            }
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ZipArchiveEntry entry in zip.Entries) {
                PreparationFile wanted;
                // entry.Length is the declared size; the real content is checked by hash after
                // writing.
                if (!names.Add(entry.FullName) || !expected.TryGetValue(entry.FullName, out wanted) || entry.Length != wanted.bytes) {
                    throw new InvalidDataException("Unexpected preparation archive entry.");
                }
                string output = Path.Combine(temporary, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                using (Stream input = entry.Open())
                using (FileStream stream = File.Create(output)) {
                    input.CopyTo(stream);
                }
                if (Hash(File.ReadAllBytes(output)) != wanted.sha256) {
                    throw new InvalidDataException("Preparation file hash mismatch.");
                }
            }
        }
        // The marker is written last, after every file has been verified.
        File.WriteAllText(Path.Combine(temporary, ".payload.sha256"), payload.sha256);
        string backup = null;
        // The old folder is moved aside rather than deleted, so it can be restored if the swap
        // fails.
        if (Directory.Exists(destination)) {
            backup = Path.Combine(root, "preparation-backup-" + Guid.NewGuid().ToString("N"));
            Directory.Move(destination, backup);
        }
        try {
            Directory.Move(temporary, destination);
        } catch {
            if (backup != null) {
                Directory.Move(backup, destination);
            }
            throw;
        }
    }
}
