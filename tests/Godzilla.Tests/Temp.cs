using System;
using System.IO;
using System.Security.Cryptography;

static class Temp {
    public static string Folder() {
        // A fresh GUID gives every call its own folder.
        string path = Path.Combine(Path.GetTempPath(), "godzilla-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static string File(string folder, string relative, string text) {
        string path = Path.Combine(folder, relative);
        // Relative paths may contain folders, such as "tools/helper.dll".
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public static string Sha256(byte[] data) {
        using (SHA256 sha = SHA256.Create()) {
            // Lowercase hex without dashes, 64 characters.
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }
}
