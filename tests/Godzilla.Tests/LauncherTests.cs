using System;
using System.IO;
using System.Linq;
using Xunit;

public class LauncherLanguagesTests {
    [Fact]
    public void ResolveKeepsAChoiceAndMapsSystemCultures() {
        Assert.Equal("ja", LauncherLanguages.Resolve("ja", "fr-FR"));
        // Any Portuguese resolves to Brazilian.
        Assert.Equal("pt-BR", LauncherLanguages.Resolve("auto", "pt-PT"));
        Assert.Equal("es-ES", LauncherLanguages.Resolve("auto", "es-ES"));
        Assert.Equal("es-419", LauncherLanguages.Resolve("auto", "es-MX"));
        // An unknown choice defers to the system culture.
        Assert.Equal("de", LauncherLanguages.Resolve("unknown", "de-AT"));
        Assert.Equal("en", LauncherLanguages.Resolve("auto", "ru-RU"));
        Assert.Equal("en", LauncherLanguages.Resolve("auto", null));
    }

    [Fact]
    public void TextTakesPortugueseEnglishOrTheColumnAndFallsBackToEnglish() {
        Assert.Equal("Jogar", LauncherLanguages.Text("pt-BR", "Play", "Jogar"));
        Assert.Equal("Play", LauncherLanguages.Text("en", "Play", "Jogar"));
        Assert.Equal("Spielen", LauncherLanguages.Text("de", "Play", "Jogar"));
        Assert.Equal("Jugar", LauncherLanguages.Text("es-419", "Play", "Jogar"));
        Assert.Equal("Les manettes sont détectées automatiquement.\nSuivez les indications du jeu.",
            LauncherLanguages.Text("fr", "Controllers are detected automatically.\nFollow the game's button prompts.", ""));
        // Missing is static and shared by every test in the process, so only membership is
        // checked.
        Assert.Equal("Not in the catalog", LauncherLanguages.Text("ja", "Not in the catalog", "Fora do catálogo"));
        Assert.Contains("Not in the catalog", LauncherLanguages.Missing);
    }

    [Fact]
    public void SystemGameIdFollowsTheSystemLanguage() {
        Assert.Equal(17, LauncherLanguages.SystemGameId("pt-BR"));
        Assert.Equal(3, LauncherLanguages.SystemGameId("es-ES"));
        Assert.Equal(20, LauncherLanguages.SystemGameId("es-AR"));
        Assert.Equal(0, LauncherLanguages.SystemGameId("ja-JP"));
        // Korean has no column, falls back to English and so gets game id 1.
        Assert.Equal(1, LauncherLanguages.SystemGameId("ko-KR"));
        // The game takes PS4 system language ids: German 4, Italian 5; the game language list holds the same ids.
        Assert.Equal(4, LauncherLanguages.SystemGameId("de-DE"));
        Assert.Equal(5, LauncherLanguages.SystemGameId("it-IT"));
        // GameIds must stay in Codes order without "auto".
        Assert.Equal(LauncherLanguages.GameIds, LauncherLanguages.Codes.Skip(1).Select(LauncherLanguages.SystemGameId));
    }
}

public class InstallationTests {
    [Fact]
    public void PathsFollowGzWorkAndReadyNeedsTheGameAndItsLinkedBoot() {
        string root = Temp.Folder(), work = Temp.Folder();
        Installation installation = new Installation(root);
        // Without GZ_WORK, Work is root/game and User is root/userdata.
        Assert.Equal(Path.Combine(root, "game"), installation.Work);
        Assert.Equal(Path.Combine(root, "userdata"), installation.User);
        Assert.Equal(Path.Combine(root, "game", "CUSA02046", "sce_sys"), installation.GameFile("sce_sys"));
        Temp.File(root, "gzport.exe", "");
        // gzport.exe alone is not enough, because Ready also needs out/boot-linked.bin under Work.
        Assert.False(installation.Ready);
        Temp.File(root, "game/out/boot-linked.bin", "");
        Assert.True(installation.Ready);
        // Environment variables are process-wide. The constructor reads GZ_WORK, so it is cleared
        // right after to leave other tests unaffected.
        Environment.SetEnvironmentVariable("GZ_WORK", work);
        try {
            installation = new Installation(root);
        } finally {
            Environment.SetEnvironmentVariable("GZ_WORK", null);
        }
        Assert.Equal(work, installation.Work);
        Assert.Equal(Path.Combine(work, "user"), installation.User);
        // With Work moved, the linked boot file under root/game no longer counts.
        Assert.False(installation.Ready);
    }

    [Fact]
    public void PreferencesKeepDefaultsForWhatTheFileLacks() {
        // The file sets only Mode and InterfaceLanguage, so every other field keeps its default.
        string path = Temp.File(Temp.Folder(), "preferences.json", "{\"Mode\":2,\"InterfaceLanguage\":\"ja\"}");
        Preferences preferences = ReleaseUpdater.Read<Preferences>(path);
        Assert.Equal(2, preferences.Mode);
        Assert.Equal(1920, preferences.Width);
        Assert.Equal(-1, preferences.GameLanguage);
        preferences.Width = 2560;
        ReleaseUpdater.Write(path, preferences);
        Assert.Equal(2560, ReleaseUpdater.Read<Preferences>(path).Width);
        Assert.Equal("ja", ReleaseUpdater.Read<Preferences>(path).InterfaceLanguage);
    }
}

public class DisplayModesTests {
    [Fact]
    public void WindowedModesComeWidestFirst() {
        Assert.Equal(new[] { "3840 × 2160", "2560 × 1440", "1920 × 1080", "1600 × 900", "1280 × 720" }, DisplayModes.Read(false));
    }
}

public class FullscreenModesTests {
    [Fact]
    public void FullscreenModesAreFilteredWithoutRepeatsWidestFirst() {
        try {
            // Entries are WxHxdepth. 1024x768 is left out, the repeated 1280x720 appears once, and
            // the result is widest first.
            Environment.SetEnvironmentVariable("USER32_DISPLAY_MODES", "1280x720x32 1024x768x32 2560x1440x16 1920x1080x32 1280x720x32 2560x1440x32");
            Assert.Equal(new[] { "2560 × 1440", "1920 × 1080", "1280 × 720" }, DisplayModes.Read(true));
            Environment.SetEnvironmentVariable("USER32_DISPLAY_MODES", "");
            // An empty list yields 1920 × 1080 alone.
            Assert.Equal(new[] { "1920 × 1080" }, DisplayModes.Read(true));
        } finally {
            Environment.SetEnvironmentVariable("USER32_DISPLAY_MODES", null);
        }
    }
}
