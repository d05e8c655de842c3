/*
 * Lists the output resolutions offered to the user: in fullscreen it asks Windows for the current
 * display's modes through EnumDisplaySettings, in windowed mode it uses a fixed list, and in both
 * cases it falls back to one default if nothing qualifies and sorts by width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

/// <summary>Reads the modes supported by the primary display without changing them.</summary>
public static class DisplayModes
{
    /// <summary>Returns distinct modes of at least 1280 × 720 and 24 bits, widest first.</summary>
    public static List<string> Read(bool fullscreen)
    {
        var all = new List<string>();
        if (fullscreen)
        {
            for (int i = 0; i < 1000; i++)
            {
                // Windows reads Size to learn the structure's length, so it is set before every
                // call.
                var mode = new Mode { Size = (short)Marshal.SizeOf(typeof(Mode)) };
                // A false result marks the end of the mode list; the 1000 cap only bounds the
                // loop.
                if (!EnumDisplaySettings(null, i, ref mode)) break;
                if (mode.Bits < 24 || mode.Width < 1280 || mode.Height < 720) continue;
                string value = mode.Width + " × " + mode.Height;
                // Modes that differ only in refresh rate or colour depth give the same text and
                // are kept once.
                if (!all.Contains(value)) all.Add(value);
            }
        }
        else
        {
            all.AddRange(new[] { "1280 × 720", "1600 × 900", "1920 × 1080", "2560 × 1440", "3840 × 2160" });
        }
        if (all.Count == 0) all.Add("1920 × 1080");
        // int.Parse accepts the trailing space before ×, and equal widths keep their enumeration
        // order.
        return all.OrderByDescending(s => int.Parse(s.Split('×')[0])).ToList();
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Mode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
        public short Spec, Driver, Size, Extra;
        public int Fields, X, Y, Orientation, Fixed;
        public short Color, Duplex, YRes, TT, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Form;
        public short Dpi;
        public int Bits, Width, Height, Flags, Frequency, ICM, Intent, Media, Dither, R1, R2, PanW, PanH;
    }
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplaySettings(string device, int index, ref Mode mode);
}
