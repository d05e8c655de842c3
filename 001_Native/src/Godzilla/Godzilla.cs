using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Controls = System.Windows.Controls;

public class Preferences {
    public string SourceGame = "";
    public string SourcePatch = "";
    public string InterfaceLanguage = "auto";
    public int GameLanguage = -1;
    public int Width = 1920;
    public int Height = 1080;
    public int Mode = 1;
    public int Present = 0;
    public int Upscale = 0;
    public int Sharpen = 1;
    public int Sharpness = 250;
    public int Gamma = 100;
    public int MouseSensitivity = 180;
}
public class Installation {
    public string Root, Work, User;
    public Installation(string root) {
        Root = Path.GetFullPath(root);
        string explicitWork = Environment.GetEnvironmentVariable("GZ_WORK");
        string defaultWork = Path.Combine(Root,"game");
        Work = string.IsNullOrWhiteSpace(explicitWork) ? defaultWork : Path.GetFullPath(explicitWork);
        User = string.IsNullOrWhiteSpace(explicitWork) ? Path.Combine(Root,"userdata") : Path.Combine(Work,"user");
    }
    public string GameFile(string relative) { return Path.Combine(Work,"CUSA02046",relative); }
    public bool Ready { get { return File.Exists(Path.Combine(Root,"gzport.exe")) && File.Exists(Path.Combine(Work,"out","boot-linked.bin")); } }
}
