extern alias updater;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

public class OwnerIconTests {
    [DllImport("libdl.so.2")]
    static extern IntPtr dlopen(string path, int flags);

    // Mono looks up kernel32.dll's names in its own process, so stubs/kernel32 is loaded into it globally first.
    [Fact]
    public void RestoreWritesSixCentredFramesAndBothIconGroupsIntoEachPresentExe() {
        // 2 | 0x100 is glibc's RTLD_NOW | RTLD_GLOBAL, so the stub's symbols are bound at once and
        // visible to later lookups in the process.
        Assert.NotEqual(IntPtr.Zero, dlopen(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libkernel32.so"), 2 | 0x100));
        string root = Temp.Folder();
        // The folder of Source must exist before the bitmap is saved there.
        Directory.CreateDirectory(Path.GetDirectoryName(updater::OwnerIcon.Source(root)));
        // A 2:1 image, so each square frame must be centred with transparent bands above and
        // below.
        using (Bitmap icon = new Bitmap(300, 150))
        using (Graphics graphics = Graphics.FromImage(icon)) {
            graphics.Clear(Color.Red);
            icon.Save(updater::OwnerIcon.Source(root));
        }
        Temp.File(root, "Godzilla.exe", "launcher");
        Temp.File(root, "gzport.exe", "game");
        updater::OwnerIcon.Restore(root);
        int[] sizes = {16, 32, 48, 64, 128, 256};
        foreach (string name in new[] {"Godzilla.exe", "gzport.exe"}) {
            string resources = Path.Combine(root, name + ".resources");
            // Resource files are named type-id, where 14 is RT_GROUP_ICON and 3 is RT_ICON. Groups
            // 1 and 32512 must be byte-identical.
            byte[] group = File.ReadAllBytes(Path.Combine(resources, "14-1"));
            Assert.Equal(group, File.ReadAllBytes(Path.Combine(resources, "14-32512")));
            // Group header holds reserved 0, type 1 for icon, and a count of 6 entries.
            Assert.Equal(new ushort[] {0, 1, 6}, new[] {0, 2, 4}.Select(at => BitConverter.ToUInt16(group, at)));
            for (int i = 0; i < 6; i++) {
                // Entries are 14 bytes each after the 6-byte header, with width at +0, frame size
                // at +8 and icon id at +12.
                int entry = 6 + 14 * i;
                byte[] frame = File.ReadAllBytes(Path.Combine(resources, "3-" + (101 + i)));
                // A width of 256 does not fit its one byte and is stored as 0.
                Assert.Equal(sizes[i] % 256, group[entry]);
                Assert.Equal(frame.Length, BitConverter.ToInt32(group, entry + 8));
                Assert.Equal(101 + i, BitConverter.ToUInt16(group, entry + 12));
                using (Bitmap image = new Bitmap(new MemoryStream(frame))) {
                    Assert.Equal(new[] {sizes[i], sizes[i]}, new[] {image.Width, image.Height});
                    // Top and bottom rows must have zero alpha, while the centre pixel has full
                    // alpha.
                    Assert.All(Enumerable.Range(0, sizes[i]), x => Assert.Equal(0, image.GetPixel(x, 0).A + image.GetPixel(x, sizes[i] - 1).A));
                    Assert.Equal(255, image.GetPixel(sizes[i] / 2, sizes[i] / 2).A);
                }
            }
        }
        // Only exes that exist get a resources folder.
        Assert.False(Directory.Exists(Path.Combine(root, "Godzilla.Update.exe.resources")));
        // An exe whose resources cannot be written keeps its own, and the exes after it still get theirs.
        Temp.File(root, "Godzilla.Update.exe", "updater");
        Temp.File(root, "Godzilla.Update.exe.resources", "not a folder");
        // Deleting gzport's group shows the second pass still writes after the exe that fails.
        File.Delete(Path.Combine(root, "gzport.exe.resources", "14-1"));
        updater::OwnerIcon.Restore(root);
        Assert.True(File.Exists(Path.Combine(root, "gzport.exe.resources", "14-1")));
    }
}
