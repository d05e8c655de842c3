using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

public class NativeRuntimeTests {
    static RuntimeLibrary Library(string name, string text) {
        byte[] data = Encoding.UTF8.GetBytes(text);
        // The digest is taken over the same bytes that are base64-encoded, so each entry agrees
        // with its own data.
        return new RuntimeLibrary {name = name, sha256 = Temp.Sha256(data), data = Convert.ToBase64String(data)};
    }

    [Fact]
    public void EnsureNeedsThePayloadAndKeepsTheRealDigests() {
        string root = Temp.Folder();
        // Without assets/visual-cpp-runtime.json, Ensure returns false instead of throwing.
        Assert.False(NativeRuntime.Ensure(root));
        Directory.CreateDirectory(Path.Combine(root, "assets"));
        // Digests that match inside the payload are not enough, and these four libraries are still
        // refused.
        RuntimeLibrary[] others = Enumerable.Range(1, 4).Select(at => Library("other" + at + ".dll", "other")).ToArray();
        ReleaseUpdater.Write(Path.Combine(root, "assets", "visual-cpp-runtime.json"), new RuntimePayload {format = 1, files = others});
        Assert.Equal("Unsupported runtime library.", Assert.Throws<InvalidDataException>(() => NativeRuntime.Ensure(root)).Message);
    }

    [Fact]
    public void InstallWritesTheLibrariesOnceAndKeepsOneThatDiffers() {
        string root = Temp.Folder();
        RuntimePayload payload = new RuntimePayload {format = 1, files = new[] {Library("msvcp140.dll", "one"), Library("vcruntime140.dll", "two")}};
        Dictionary<string, string> expected = payload.files.ToDictionary(library => library.name, library => library.sha256);
        // The first install writes both files and returns true.
        Assert.True(NativeRuntime.Install(root, payload, expected));
        Assert.Equal("two", File.ReadAllText(Path.Combine(root, "vcruntime140.dll")));
        // Files that already match are left alone, and false is returned.
        Assert.False(NativeRuntime.Install(root, payload, expected));
        File.WriteAllText(Path.Combine(root, "vcruntime140.dll"), "changed");
        // A file on disk that differs makes Install throw rather than overwrite it.
        Assert.Throws<InvalidDataException>(() => NativeRuntime.Install(root, payload, expected));
        Assert.Equal("changed", File.ReadAllText(Path.Combine(root, "vcruntime140.dll")));
    }
}

public class GamePreparationTests {
    // Writes assets/preparation-runtime.json: a zip of two files in base64 with their digests, and the zip's own unless given.
    static void Payload(string root, string sha256 = null) {
        // ASCII content, so the character count used as bytes below equals the byte count.
        Dictionary<string, string> files = new Dictionary<string, string> {{"scripts/prepare.py", "print('prepared')"}, {"assets/input-prompts/keys.json", "{}"}};
        byte[] archive;
        using (MemoryStream memory = new MemoryStream()) {
            // leaveOpen keeps the stream usable afterwards. The archive must be disposed before
            // ToArray so that its central directory is written.
            using (ZipArchive zip = new ZipArchive(memory, ZipArchiveMode.Create, true)) {
                foreach (KeyValuePair<string, string> file in files) {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(file.Key).Open())) {
                        writer.Write(file.Value);
                    }
                }
            }
            archive = memory.ToArray();
        }
        Directory.CreateDirectory(Path.Combine(root, "assets"));
        ReleaseUpdater.Write(Path.Combine(root, "assets", "preparation-runtime.json"), new PreparationPayload {
            format = 1, sha256 = sha256 ?? Temp.Sha256(archive), data = Convert.ToBase64String(archive),
            files = files.Select(file => new PreparationFile {path = file.Key, sha256 = Temp.Sha256(Encoding.UTF8.GetBytes(file.Value)), bytes = file.Value.Length}).ToArray()
        });
    }

    [Fact]
    public void EnsureExtractsThePayloadAndKeepsItOnTheNextCall() {
        string root = Temp.Folder();
        Payload(root);
        GamePreparation.Ensure(root);
        Assert.Equal("print('prepared')", File.ReadAllText(Path.Combine(root, "preparation", "scripts", "prepare.py")));
        Temp.File(root, "preparation/kept.txt", "");
        // A second call over an intact extraction leaves extra files in place.
        GamePreparation.Ensure(root);
        Assert.True(File.Exists(Path.Combine(root, "preparation", "kept.txt")));
    }

    [Fact]
    public void EnsureRefusesAChangedPayloadAndKeepsAnUnrecognizedFolder() {
        string root = Temp.Folder();
        // Sixty-four zeros do not match the archive's digest, so Ensure refuses with this message.
        Payload(root, new string('0', 64));
        Assert.Equal("Preparation payload hash mismatch.", Assert.Throws<InvalidDataException>(() => GamePreparation.Ensure(root)).Message);
        Payload(root);
        // An existing preparation folder that Ensure did not produce is refused with IOException
        // and left as it was.
        Temp.File(root, "preparation/mine.txt", "");
        Assert.Throws<IOException>(() => GamePreparation.Ensure(root));
        Assert.True(File.Exists(Path.Combine(root, "preparation", "mine.txt")));
    }

    [Fact]
    public void NativeInstallationNeedsTheNativeServicesMarker() {
        string work = Temp.Folder();
        Assert.False(GamePreparation.NativeInstallation(work));
        // Only the marker "native-services-v1" counts. Another value or a missing file gives
        // false.
        Temp.File(work, "out/installation.json", "{\"preparation\": \"portable\"}");
        Assert.False(GamePreparation.NativeInstallation(work));
        Temp.File(work, "out/installation.json", "{\"preparation\": \"native-services-v1\"}");
        Assert.True(GamePreparation.NativeInstallation(work));
    }
}

public class PromptArtworkTests {
    static void Put(byte[] data, int at, int value) {
        BitConverter.GetBytes(value).CopyTo(data, at);
    }

    // A game archive ('add') whose one entry, buttonicon_grow.dds, is LZS data of literals only.
    static string Game(string folder, byte[] rgba) {
        // One flag byte covers eight symbols and 0xFF marks all eight as literals, so rgba.Length
        // must be a multiple of 8. The data starts after a 32-byte header and the flag bytes, so
        // for 0x40000 bytes it starts at 32 + 0x8000.
        int flags = rgba.Length / 8, start = 32 + flags;
        byte[] lzs = new byte[start + rgba.Length], pac = new byte[96 + lzs.Length];
        Put(lzs, 0, 0x535A4C);
        lzs[5] = 8;
        lzs[6] = 8;
        lzs[25] = 3;
        Put(lzs, 8, 32);
        Put(lzs, 12, start);
        Put(lzs, 16, rgba.Length);
        Put(lzs, 20, lzs.Length);
        for (int at = 32; at < start; at++) {
            lzs[at] = 0xFF;
        }
        rgba.CopyTo(lzs, start);
        Put(pac, 0, 0x646461);
        Put(pac, 4, 4);
        Put(pac, 8, 32);
        Put(pac, 12, 32);
        Put(pac, 16, 1);
        Put(pac, 20, pac.Length);
        Put(pac, 32, 96);
        Put(pac, 36, lzs.Length);
        Put(pac, 48, 64);
        Encoding.ASCII.GetBytes("buttonicon_grow.dds").CopyTo(pac, 64);
        lzs.CopyTo(pac, 96);
        string path = Path.Combine(folder, "ui.pac");
        File.WriteAllBytes(path, pac);
        return path;
    }

    [Fact]
    public void ApplyPatchesThePromptsWithTheGamesIdentityOnce() {
        string root = Temp.Folder(), user = Temp.Folder();
        // 0x40000 is a multiple of 8, as Game requires.
        byte[] rgba = Enumerable.Repeat((byte)0x5A, 0x40000).ToArray();
        string game = Game(root, rgba);
        byte[] before = Encoding.ASCII.GetBytes("prompts-original");
        // Two writes of "PATCHED!" cover the 16-byte input, and the game's texture follows from
        // offset 16.
        byte[] after = Encoding.ASCII.GetBytes("PATCHED!PATCHED!").Concat(rgba).ToArray();
        string target = Temp.File(user, "patches/pc-prompts.bin", "prompts-original");
        // With no patch file yet, nothing changes and false is returned.
        Assert.False(PromptArtworkUpdate.Apply(root, user, game));
        // identitySha256 is the digest of the texture unpacked from the game archive, found in the
        // output at identityOffset.
        ArtworkPatch patch = new ArtworkPatch {
            format = 1, inputBytes = before.Length, outputBytes = after.Length, inputSha256 = Temp.Sha256(before), outputSha256 = Temp.Sha256(after),
            identityOffset = before.Length, identitySha256 = Temp.Sha256(rgba), writes = new[] {new ArtworkWrite {offset = 0, data = Convert.ToBase64String(Encoding.ASCII.GetBytes("PATCHED!")), repeat = 2}}
        };
        Directory.CreateDirectory(Path.Combine(root, "assets"));
        // Format 2 wraps candidate patches in alternatives.
        ReleaseUpdater.Write(Path.Combine(root, "assets", "tutorial-symbols-patch.json"), new ArtworkPatch {format = 2, alternatives = new[] {patch}});
        Assert.True(PromptArtworkUpdate.Apply(root, user, game));
        Assert.Equal(after, File.ReadAllBytes(target));
        // The original is kept beside the target, named after its input digest.
        Assert.Equal(before, File.ReadAllBytes(target + ".before-" + patch.inputSha256));
        // The target is already at the output digest, so a second run does nothing.
        Assert.False(PromptArtworkUpdate.Apply(root, user, game));
        File.WriteAllText(target, "prompts-modified");
        // A file matching neither the input nor the output digest is refused with this message.
        Assert.Equal("Unsupported artwork source.", Assert.Throws<InvalidDataException>(() => PromptArtworkUpdate.Apply(root, user, game)).Message);
    }
}
