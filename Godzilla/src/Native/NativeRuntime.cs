using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

public static class NativeRuntime {
    /// <summary>
    /// Maps each file name to its lowercase SHA-256. Only these four libraries are accepted, and
    /// each must appear exactly once.
    /// </summary>
    private static readonly Dictionary<string, string> Expected = new Dictionary<string, string>(StringComparer.Ordinal) {
        {"msvcp140.dll", "0f885b509a685d2bbfa652fed26b5fb31d88fbdab0a978c641d1c7b8aa460aa9"},
        {"msvcp140_atomic_wait.dll", "640b2aefced484d0368eea5bdd06addd0658a3a70a49256e560d6923b404a479"},
        {"vcruntime140.dll", "d5e4d9a3e835fa679450145d6a7d94e36573a509317111904d9b3712c30d9066"},
        {"vcruntime140_1.dll", "1f2d41c4aa5db0bc33ebf7b66d72943a817d7ce6cbe880502a9403823633093f"}
    };

    private static string Hash(byte[] data) {
        using (SHA256 sha = SHA256.Create()) {
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }

    private static void NoLinks(string path) {
        for (string item = Path.GetFullPath(path); item != null; item = Path.GetDirectoryName(item)) {
            if (File.Exists(item) || Directory.Exists(item)) {
                if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) {
                    throw new InvalidDataException("Linked runtime path.");
                }
            }
        }
    }

    /// <summary>
    /// Returns false when the payload is absent; otherwise returns true only if at least one
    /// library was newly written.
    /// </summary>
    public static bool Ensure(string root) {
        string payload = Path.Combine(root, "assets", "visual-cpp-runtime.json");
        if (!File.Exists(payload)) {
            return false;
        }
        NoLinks(payload);
        // The size cap is 4 MiB, and MaxJsonLength matches it.
        if (new FileInfo(payload).Length > 4194304) {
            throw new InvalidDataException("Runtime payload too large.");
        }
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        serializer.MaxJsonLength = 4194304;
        RuntimePayload value = serializer.Deserialize<RuntimePayload>(File.ReadAllText(payload));
        return Install(root, value, Expected);
    }

    /// <summary>
    /// All entries are validated before anything is written, so any rejection leaves root
    /// unchanged. Files already present with the right hash are left alone.
    /// </summary>
    internal static bool Install(string root, RuntimePayload payload, Dictionary<string, string> expected) {
        NoLinks(root);
        if (payload == null || payload.format != 1 || payload.files == null || payload.files.Length != expected.Count) {
            throw new InvalidDataException("Invalid runtime payload.");
        }
        Dictionary<string, byte[]> decoded = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (RuntimeLibrary item in payload.files) {
            string hash;
            // 2097152 limits the base64 text to 2 MiB, which decodes to at most 1572864 bytes. The
            // declared hash must equal the built-in one, not just match the data.
            if (item == null || item.name == null || !expected.TryGetValue(item.name, out hash) || item.sha256 != hash || item.data == null || item.data.Length > 2097152 || decoded.ContainsKey(item.name)) {
                throw new InvalidDataException("Unsupported runtime library.");
            }
            byte[] data = Convert.FromBase64String(item.data);
            if (data.Length == 0 || Hash(data) != hash) {
                throw new InvalidDataException("Runtime library differs.");
            }
            string existing = Path.Combine(root, item.name);
            NoLinks(existing);
            // A directory with this name, or a file with different content, blocks the install
            // instead of being overwritten.
            if (Directory.Exists(existing) || File.Exists(existing) && Hash(File.ReadAllBytes(existing)) != hash) {
                throw new InvalidDataException("Existing runtime library differs; previous files preserved.");
            }
            decoded.Add(item.name, data);
        }
        // Missing libraries are first written to unique ".new-<guid>" temps; CreateNew fails
        // rather than overwrite. They are then renamed into place.
        Dictionary<string, string> staged = new Dictionary<string, string>();
        List<string> published = new List<string>();
        try {
            foreach (KeyValuePair<string, byte[]> item in decoded) {
                string destination = Path.Combine(root, item.Key);
                if (!File.Exists(destination)) {
                    string temp = destination + ".new-" + Guid.NewGuid().ToString("N");
                    staged.Add(destination, temp);
                    using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        stream.Write(item.Value, 0, item.Value.Length);
                    }
                }
            }
            foreach (KeyValuePair<string, string> item in staged) {
                File.Move(item.Value, item.Key);
                published.Add(item.Key);
            }
            return published.Count > 0;
        } catch {
            // Only files published in this call are removed, and only while they still hold the
            // expected bytes.
            foreach (string destination in published) {
                if (File.Exists(destination) && Hash(File.ReadAllBytes(destination)) == expected[Path.GetFileName(destination)]) {
                    File.Delete(destination);
                }
            }
            throw;
        } finally {
            // Temps that were moved are already gone; this removes the rest on success or failure.
            foreach (string temp in staged.Values) {
                if (File.Exists(temp)) {
                    File.Delete(temp);
                }
            }
        }
    }
}
