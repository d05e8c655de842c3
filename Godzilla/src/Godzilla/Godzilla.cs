using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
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
        // Setting GZ_WORK moves the game files there. User data then goes to its user subfolder
        // instead of the installation's userdata folder.
        Work = string.IsNullOrWhiteSpace(explicitWork) ? defaultWork : Path.GetFullPath(explicitWork);
        User = string.IsNullOrWhiteSpace(explicitWork) ? Path.Combine(Root,"userdata") : Path.Combine(Work,"user");
    }
    public string GameFile(string relative) { return Path.Combine(Work,"CUSA02046",relative); }
    /// <summary>
    /// Ready requires both the runtime executable and the linked boot file in the work folder.
    /// </summary>
    public bool Ready { get { return File.Exists(Path.Combine(Root,"gzport.exe")) && File.Exists(Path.Combine(Work,"out","boot-linked.bin")); } }
}
public class GodzillaLauncher : Window {
    readonly Installation installation;
    readonly Preferences preferences;
    readonly string preferencesPath;
    readonly TitleArt art;
    string code;
    TextBlock status;
    Button play;

    [STAThread]
    public static void Main() {
        Installation installation = new Installation(AppDomain.CurrentDomain.BaseDirectory);
        string path = Path.Combine(installation.User, "preferences.json");
        Preferences preferences = File.Exists(path) ? ReleaseUpdater.Read<Preferences>(path) : new Preferences();
        new Application().Run(new GodzillaLauncher(installation, preferences, path));
    }

    GodzillaLauncher(Installation installation, Preferences preferences, string preferencesPath) {
        this.installation = installation;
        this.preferences = preferences;
        this.preferencesPath = preferencesPath;
        // GameFile("") is the game folder itself. It and all of its subfolders are searched for
        // title art.
        string game = installation.GameFile("");
        if (Directory.Exists(game)) {
            art = TitleArt.Load(new[] {game}.Concat(Directory.GetDirectories(game, "*", SearchOption.AllDirectories)).ToArray());
        }
        Title = "Godzilla";
        Width = 960;
        Height = 640;
        Background = art != null ? (Brush)new ImageBrush(art.Background) {Stretch = Stretch.UniformToFill} : Brushes.Black;
        Build();
    }

    string T(string english, string portuguese) {
        return LauncherLanguages.Text(code, english, portuguese);
    }

    void Build() {
        // Build recreates every control, so a language or display mode change takes effect
        // immediately.
        code = LauncherLanguages.Resolve(preferences.InterfaceLanguage, CultureInfo.CurrentUICulture.Name);
        StackPanel panel = new StackPanel {Width = 420, Margin = new Thickness(40), HorizontalAlignment = HorizontalAlignment.Left};
        if (art != null) {
            panel.Children.Add(new Controls.Image {Source = art.Logo, Margin = new Thickness(0, 0, 0, 16)});
        }
        string[] names = LauncherLanguages.Names.Select((name, at) => at == 0 ? T(name, "Automático (Windows)") : name).ToArray();
        // An unknown stored language code selects entry 0, the automatic choice.
        Choice(panel, T("Interface language", "Idioma da interface"), names, Math.Max(0, Array.IndexOf(LauncherLanguages.Codes, preferences.InterfaceLanguage)), at => {
            preferences.InterfaceLanguage = LauncherLanguages.Codes[at];
            Build();
            Save();
        });
        // -1 means follow the Windows language. A stored id that is missing from the list gives
        // index -1 and no selection.
        int language = preferences.GameLanguage == -1 ? LauncherLanguages.SystemGameId(CultureInfo.CurrentUICulture.Name) : preferences.GameLanguage;
        Choice(panel, T("Game language", "Idioma do jogo"), LauncherLanguages.GameNames, Array.IndexOf(LauncherLanguages.GameIds, language), at => {
            preferences.GameLanguage = LauncherLanguages.GameIds[at];
            Save();
        });
        string[] modes = {T("Windowed", "Janela"), T("Fullscreen", "Tela cheia"), T("Borderless", "Sem bordas")};
        // Mode changes trigger a rebuild because the resolution list depends on whether mode 1 is
        // chosen.
        Choice(panel, T("Display mode", "Modo de exibição"), modes, preferences.Mode, at => {
            preferences.Mode = at;
            Build();
            Save();
        });
        List<string> sizes = DisplayModes.Read(preferences.Mode == 1);
        // Items read as "width × height", and int.Parse accepts the spaces around the split parts.
        // A current size not in the list leaves the box unselected.
        Choice(panel, T("Output resolution", "Resolução de saída"), sizes.ToArray(), sizes.IndexOf(preferences.Width + " × " + preferences.Height), at => {
            string[] size = sizes[at].Split('×');
            preferences.Width = int.Parse(size[0]);
            preferences.Height = int.Parse(size[1]);
            Save();
        });
        // The new Play button copies the old one's state, so a rebuild while the game runs keeps
        // it disabled.
        play = new Button {Content = T("Play", "Jogar"), Margin = new Thickness(0, 24, 0, 0), Padding = new Thickness(8), IsEnabled = play == null || play.IsEnabled};
        if (art != null) {
            play.Background = new ImageBrush(art.Cursor);
        }
        play.Click += (sender, e) => Play();
        Button check = new Button {Content = T("Check for updates", "Procurar atualizações"), Margin = new Thickness(0, 8, 0, 0)};
        check.Click += (sender, e) => Check(panel, check);
        status = new TextBlock {Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0)};
        panel.Children.Add(play);
        panel.Children.Add(check);
        panel.Children.Add(status);
        Content = panel;
    }

    void Choice(Panel panel, string label, string[] items, int selected, Action<int> changed) {
        // SelectedIndex is set before the handler is attached, so the initial selection saves
        // nothing.
        ComboBox box = new ComboBox {ItemsSource = items, SelectedIndex = selected};
        box.SelectionChanged += (sender, e) => changed(box.SelectedIndex);
        panel.Children.Add(new TextBlock {Text = label, Foreground = Brushes.White, Margin = new Thickness(0, 12, 0, 4)});
        panel.Children.Add(box);
    }

    void Save() {
        try {
            Directory.CreateDirectory(installation.User);
            ReleaseUpdater.Write(preferencesPath, preferences);
        } catch {
            status.Text = T("Could not save preferences.", "Não foi possível salvar as preferências.");
        }
    }

    /// <summary>
    /// This runs on the UI thread while starting and waiting happen on pool threads. The last line
    /// re-enables whichever Play button exists after any rebuild.
    /// </summary>
    async void Play() {
        play.IsEnabled = false;
        try {
            Process game = await Task.Run(() => StartGame());
            if (game == null) {
                status.Text = T("Prepared game files were not found in this installation.", "Os arquivos preparados do jogo não foram encontrados nesta instalação.");
            } else {
                using (game) {
                    status.Text = T("Playing", "Jogando");
                    await Task.Run(() => game.WaitForExit());
                    status.Text = "";
                }
            }
        } catch {
            status.Text = T("Could not start. Open Logs.", "Não foi possível iniciar. Abra os Logs.");
        }
        play.IsEnabled = true;
    }

    Process StartGame() {
        string root = installation.Root;
        // Runtime and game preparation run first. Only after that are the runtime executable and
        // the prepared files required.
        NativeRuntime.Ensure(root);
        GamePreparation.Ensure(root);
        if (!installation.Ready || !GamePreparation.NativeInstallation(installation.Work)) {
            return null;
        }
        PromptArtworkUpdate.Apply(root, installation.User, PromptArchive());
        return Process.Start(new ProcessStartInfo(Path.Combine(root, "gzport.exe")) {WorkingDirectory = root, UseShellExecute = false});
    }

    // The code names no archive: the first .pac of the game whose names hold the entry that the identity check reads.
    string PromptArchive() {
        foreach (string file in Directory.GetFiles(installation.GameFile(""), "*.pac", SearchOption.AllDirectories)) {
            if (new FileInfo(file).Length <= 67108864 && Encoding.ASCII.GetString(File.ReadAllBytes(file)).Contains("buttonicon_grow.dds\0")) {
                return file;
            }
        }
        return null;
    }

    async void Check(Panel panel, Button check) {
        check.IsEnabled = false;
        try {
            UpdateOffer offer = await Task.Run(() => ReleaseUpdater.Check(installation.Root));
            if (offer == null) {
                status.Text = T("You have the latest version.", "Você tem a versão mais recente.");
                // When an offer is found the check button stays disabled, so only one update
                // button is ever added.
                check.IsEnabled = true;
                return;
            }
            status.Text = T("Update available.", "Atualização disponível.") + " " + T("New version:", "Nova versão:") + " " + offer.version;
            Button update = new Button {Content = T("Update and restart", "Atualizar e reiniciar"), Margin = new Thickness(0, 8, 0, 0)};
            update.Click += (sender, e) => Update(offer, update);
            panel.Children.Add(update);
        } catch {
            status.Text = T("Could not check for updates. Try again later.", "Não foi possível procurar atualizações. Tente novamente mais tarde.");
            check.IsEnabled = true;
        }
    }

    async void Update(UpdateOffer offer, Button update) {
        update.IsEnabled = false;
        status.Text = T("Downloading and verifying the update…", "Baixando e verificando a atualização…");
        try {
            string stage = await Task.Run(() => ReleaseUpdater.Download(offer));
            // The job file goes into the download folder, next to the stage.
            string job = Path.Combine(Path.GetDirectoryName(stage), "update-job.json");
            using (Process self = Process.GetCurrentProcess()) {
                // The pid and start time let the updater confirm it is waiting on this process and
                // not on one that reused the pid.
                ReleaseUpdater.Write(job, new UpdateJob {root = installation.Root, stage = stage, parent = self.Id, started = self.StartTime.ToUniversalTime().Ticks});
            }
            // The updater runs from the staged copy so that the installed updater can itself be
            // replaced. The quotes keep a job path containing spaces as one argument.
            Process.Start(new ProcessStartInfo(Path.Combine(stage, "Godzilla.Update.exe"), "--apply \"" + job + "\"") {WorkingDirectory = installation.Root});
            // Closing lets the updater's wait for this process finish.
            Close();
        } catch {
            status.Text = T("Could not update. Your saves were preserved.", "Não foi possível atualizar. Seus saves foram preservados.");
            update.IsEnabled = true;
        }
    }
}
