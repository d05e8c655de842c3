/*
 * Maps launcher language choices to language codes and game-language ids, and translates launcher
 * text from a pipe-separated table embedded in the class. The table is parsed once into Catalog
 * when the class is first used. Text looks up a row by its English wording and picks the column
 * for the chosen code. Resolve turns the user's choice, or the system language when the choice is
 * automatic, into one of the supported codes. SystemGameId uses Resolve to pick a game language id
 * through the arrays that run parallel to Codes.
 */
using System;
using System.Collections.Generic;

/// <summary>Language choices and translated launcher text.</summary>
public static class LauncherLanguages
{
    /// <summary>
    /// The order of these codes is the column order of every row in Rows, so column 0 holds the
    /// English key and also serves as the "en" text, column 1 French, and so on up to Japanese in
    /// column 6.
    /// </summary>
    static readonly string[] TranslatedCodes = { "en", "fr", "de", "it", "es-ES", "es-419", "ja" };
    /// <summary>
    /// Static fields are initialized in textual order, and ReadCatalog reads TranslatedCodes, so
    /// TranslatedCodes must stay declared above this field or it would still be null here. An
    /// exception thrown by ReadCatalog surfaces as a TypeInitializationException on first use of
    /// any member, leaving the whole class unusable.
    /// </summary>
    static readonly Dictionary<string, string[]> Catalog = ReadCatalog();
    /// <summary>
    /// One entry per line, with exactly seven cells separated by '|'. The English cell is the
    /// lookup key and must be unique and spelt exactly as callers pass it. A cell cannot contain
    /// '|'. Because the literal is verbatim, a line break inside a text is written as the two
    /// characters backslash and n, which Text converts to and from a real newline. Blank lines are
    /// allowed and ignored.
    /// </summary>
    const string Rows = @"
Updates|Mises à jour|Updates|Aggiornamenti|Actualizaciones|Actualizaciones|更新
Pause / Skip movie|Pause / Passer la vidéo|Pause / Video überspringen|Pausa / Salta filmato|Pausa / Saltar vídeo|Pausa / Saltar video|ポーズ／映像スキップ
Secondary command|Commande secondaire|Sekundärer Befehl|Comando secondario|Comando secundario|Comando secundario|サブコマンド
Photo mode|Mode photo|Fotomodus|Modalità foto|Modo foto|Modo foto|フォトモード
Update the game and launcher while keeping your saves.|Mettez à jour le jeu et le lanceur en conservant vos sauvegardes.|Spiel und Launcher aktualisieren, Spielstände behalten.|Aggiorna gioco e launcher conservando i salvataggi.|Actualiza el juego y el lanzador conservando tus partidas.|Actualiza el juego y el launcher conservando tus partidas.|セーブデータを保持してゲームとランチャーを更新します。
Check for updates|Rechercher des mises à jour|Nach Updates suchen|Cerca aggiornamenti|Buscar actualizaciones|Buscar actualizaciones|更新を確認
New version:|Nouvelle version :|Neue Version:|Nuova versione:|Nueva versión:|Nueva versión:|新しいバージョン：
Update and restart|Mettre à jour et relancer|Aktualisieren und neu starten|Aggiorna e riavvia|Actualizar y reiniciar|Actualizar y reiniciar|更新して再起動
Checking for updates…|Recherche de mises à jour…|Updates werden gesucht…|Ricerca aggiornamenti…|Buscando actualizaciones…|Buscando actualizaciones…|更新を確認中…
You have the latest version.|Vous avez la dernière version.|Die neueste Version ist installiert.|Hai la versione più recente.|Tienes la última versión.|Tienes la última versión.|最新のバージョンです。
Update available.|Mise à jour disponible.|Update verfügbar.|Aggiornamento disponibile.|Actualización disponible.|Actualización disponible.|更新があります。
Could not check for updates. Try again later.|Recherche impossible. Réessayez plus tard.|Updatesuche fehlgeschlagen. Später erneut versuchen.|Ricerca non riuscita. Riprova più tardi.|No se pudo buscar actualizaciones. Inténtalo más tarde.|No se pudo buscar actualizaciones. Inténtalo más tarde.|更新を確認できませんでした。後でもう一度お試しください。
Downloading and verifying the update…|Téléchargement et vérification…|Update wird geladen und geprüft…|Download e verifica dell'aggiornamento…|Descargando y verificando la actualización…|Descargando y verificando la actualización…|更新をダウンロードして検証中…
Could not update. Your saves were preserved.|Mise à jour impossible. Sauvegardes conservées.|Update fehlgeschlagen. Spielstände bleiben erhalten.|Aggiornamento non riuscito. Salvataggi conservati.|No se pudo actualizar. Tus partidas se han conservado.|No se pudo actualizar. Tus partidas se conservaron.|更新できませんでした。セーブデータは保持されています。
Mouse sensitivity|Sensibilité de la souris|Mausempfindlichkeit|Sensibilità del mouse|Sensibilidad del ratón|Sensibilidad del mouse|マウス感度
Controller icons|Icônes de manette|Controllersymbole|Icone del controller|Iconos del mando|Iconos del control|コントローラーアイコン
Automatic|Automatique|Automatisch|Automatico|Automático|Automático|自動
Keyboard and mouse are ready. Prompts follow the active input device.|Clavier et souris prêts. Les indications suivent le périphérique utilisé.|Tastatur und Maus sind bereit. Hinweise folgen dem aktiven Eingabegerät.|Tastiera e mouse pronti. I suggerimenti seguono il dispositivo in uso.|Teclado y ratón listos. Los avisos siguen el dispositivo activo.|Teclado y mouse listos. Los avisos siguen el dispositivo activo.|キーボードとマウスに対応。使用中の機器に合わせて操作表示が切り替わります。
Normal attack|Attaque normale|Normaler Angriff|Attacco normale|Ataque normal|Ataque normal|通常攻撃
Powerful attack|Attaque puissante|Starker Angriff|Attacco potente|Ataque potente|Ataque fuerte|強攻撃
Atomic breath|Souffle atomique|Atomarer Atem|Soffio atomico|Aliento atómico|Aliento atómico|熱線
Charge / Confirm|Charge / Confirmer|Ansturm / Bestätigen|Carica / Conferma|Embestida / Confirmar|Embestida / Confirmar|突進／決定
Charge|Charge|Ansturm|Carica|Embestida|Embestida|突進
Turn|Tourner|Drehen|Ruota|Girar|Girar|旋回
Roar|Rugir|Brüllen|Ruggito|Rugir|Rugir|咆哮
Emergency evade|Esquive d'urgence|Notausweichen|Schivata d'emergenza|Evasión de emergencia|Evasión de emergencia|緊急回避
Collect data|Collecter les données|Daten sammeln|Raccogli dati|Recopilar datos|Recopilar datos|データ収集
Pause|Pause|Pause|Pausa|Pausa|Pausa|ポーズ
Confirm|Confirmer|Bestätigen|Conferma|Confirmar|Confirmar|決定
Back|Retour|Zurück|Indietro|Volver|Volver|戻る
Select|Sélectionner|Auswählen|Seleziona|Seleccionar|Seleccionar|選択
Release / capture mouse|Libérer / capturer la souris|Maus freigeben / erfassen|Libera / cattura mouse|Liberar / capturar ratón|Liberar / capturar mouse|マウスの解放／固定
Save PNG photo|Enregistrer une photo PNG|PNG-Foto speichern|Salva foto PNG|Guardar foto PNG|Guardar foto PNG|PNG写真を保存

Automatic (Windows)|Automatique (Windows)|Automatisch (Windows)|Automatico (Windows)|Automático (Windows)|Automático (Windows)|自動（Windows）
Interface language|Langue de l'interface|Sprache der Oberfläche|Lingua dell'interfaccia|Idioma de la interfaz|Idioma de la interfaz|表示言語
Play|Jouer|Spielen|Gioca|Jugar|Jugar|プレイ
Graphics|Graphismes|Grafik|Grafica|Gráficos|Gráficos|グラフィック
Controls|Commandes|Steuerung|Comandi|Controles|Controles|操作方法
Save files|Sauvegardes|Spielstände|Salvataggi|Partidas guardadas|Partidas guardadas|セーブデータ
Logs|Journaux|Protokolle|Registri|Registros|Registros|ログ
About|À propos|Über|Informazioni|Acerca de|Acerca de|このソフトについて
Playing|En jeu|Spiel läuft|In gioco|En juego|En juego|プレイ中
Could not save preferences.|Impossible d'enregistrer les préférences.|Einstellungen konnten nicht gespeichert werden.|Impossibile salvare le preferenze.|No se pudieron guardar las preferencias.|No se pudieron guardar las preferencias.|設定を保存できませんでした。
Ready to play|Prêt à jouer|Bereit zum Spielen|Pronto per giocare|Listo para jugar|Listo para jugar|プレイの準備完了
Game language|Langue du jeu|Spielsprache|Lingua del gioco|Idioma del juego|Idioma del juego|ゲームの言語
Display|Écran|Anzeige|Schermo|Pantalla|Pantalla|画面
Windowed|Fenêtré|Fenstermodus|Finestra|Ventana|Ventana|ウィンドウ
Fullscreen|Plein écran|Vollbild|Schermo intero|Pantalla completa|Pantalla completa|フルスクリーン
Borderless|Sans bordures|Randlos|Senza bordi|Sin bordes|Sin bordes|ボーダーレス
Graphics settings|Réglages graphiques|Grafikeinstellungen|Impostazioni grafiche|Ajustes gráficos|Configuración gráfica|グラフィック設定
Prepared game files were not found in this installation.|Les fichiers préparés du jeu sont introuvables dans cette installation.|Die vorbereiteten Spieldateien wurden in dieser Installation nicht gefunden.|I file preparati del gioco non sono stati trovati in questa installazione.|No se encontraron los archivos preparados del juego en esta instalación.|No se encontraron los archivos preparados del juego en esta instalación.|このインストールに準備済みのゲームファイルが見つかりません。
Display mode|Mode d'affichage|Anzeigemodus|Modalità schermo|Modo de pantalla|Modo de pantalla|画面モード
Output resolution|Résolution de sortie|Ausgabeauflösung|Risoluzione di uscita|Resolución de salida|Resolución de salida|出力解像度
The game's internal rendering resolution remains unchanged.|La résolution de rendu interne du jeu reste inchangée.|Die interne Renderauflösung des Spiels bleibt unverändert.|La risoluzione interna di rendering del gioco resta invariata.|La resolución de renderizado interno del juego no cambia.|La resolución interna de renderizado del juego no cambia.|ゲーム内部の描画解像度は変更されません。
Vertical sync|Synchronisation verticale|Vertikale Synchronisation|Sincronizzazione verticale|Sincronización vertical|Sincronización vertical|垂直同期
On|Activée|Ein|Attiva|Activada|Activada|オン
Off|Désactivée|Aus|Disattiva|Desactivada|Desactivada|オフ
Image upscaling|Mise à l'échelle de l'image|Bildskalierung|Upscaling dell'immagine|Reescalado de imagen|Escalado de imagen|画像のアップスケーリング
Default|Par défaut|Standard|Predefinito|Predeterminado|Predeterminado|標準
RCAS sharpening|Netteté RCAS|RCAS-Schärfung|Nitidezza RCAS|Nitidez RCAS|Nitidez RCAS|RCASシャープニング
Strength|Intensité|Stärke|Intensità|Intensidad|Intensidad|強度
Soft|Douce|Sanft|Leggera|Suave|Suave|弱い
Medium|Modérée|Mittel|Media|Media|Media|中
Strong|Forte|Stark|Forte|Fuerte|Fuerte|強い
Maximum|Maximale|Maximal|Massima|Máxima|Máxima|最大
Gamma|Gamma|Gamma|Gamma|Gamma|Gamma|ガンマ
Reset graphics defaults|Rétablir les réglages graphiques|Grafikeinstellungen zurücksetzen|Ripristina grafica predefinita|Restablecer ajustes gráficos|Restablecer gráficos predeterminados|グラフィック設定を初期化
Controllers are detected automatically.\nFollow the game's button prompts.|Les manettes sont détectées automatiquement.\nSuivez les indications du jeu.|Controller werden automatisch erkannt.\nFolge den Tastenhinweisen im Spiel.|I controller vengono rilevati automaticamente.\nSegui le indicazioni dei tasti nel gioco.|Los mandos se detectan automáticamente.\nSigue las indicaciones de botones del juego.|Los controles se detectan automáticamente.\nSigue las indicaciones de botones del juego.|コントローラーは自動で認識されます。\nゲーム内のボタン表示に従ってください。
Move|Déplacement|Bewegen|Movimento|Mover|Mover|移動
Camera|Caméra|Kamera|Visuale|Cámara|Cámara|カメラ
Arrow keys|Flèches|Pfeiltasten|Frecce|Flechas|Flechas|矢印キー
D-pad|Croix directionnelle|Steuerkreuz|Croce direzionale|Cruceta|Cruceta|方向キー
Space|Espace|Leertaste|Spazio|Espacio|Espacio|スペース
This folder is not available yet.|Ce dossier n'est pas encore disponible.|Dieser Ordner ist noch nicht verfügbar.|Questa cartella non è ancora disponibile.|Esta carpeta aún no está disponible.|Esta carpeta todavía no está disponible.|このフォルダーはまだ利用できません。
Game files not found.|Fichiers du jeu introuvables.|Spieldateien nicht gefunden.|File del gioco non trovati.|No se encontraron los archivos del juego.|No se encontraron los archivos del juego.|ゲームファイルが見つかりません。
The game closed unexpectedly. Its log is available below.|Le jeu s'est fermé de façon inattendue. Son journal est disponible ci-dessous.|Das Spiel wurde unerwartet beendet. Das Protokoll ist unten verfügbar.|Il gioco si è chiuso inaspettatamente. Il registro è disponibile qui sotto.|El juego se cerró inesperadamente. Su registro está disponible abajo.|El juego se cerró inesperadamente. El registro está disponible abajo.|ゲームが予期せず終了しました。以下からログを確認できます。
Could not start. Open Logs.|Échec du démarrage. Consultez les journaux.|Start fehlgeschlagen. Protokolle öffnen.|Avvio non riuscito. Apri i registri.|Error al iniciar. Abre Registros.|No se pudo iniciar. Abre Registros.|起動できませんでした。ログを確認してください。
Based on bbport and shadPS4.|Basé sur bbport et shadPS4.|Basiert auf bbport und shadPS4.|Basato su bbport e shadPS4.|Basado en bbport y shadPS4.|Basado en bbport y shadPS4.|bbportとshadPS4を基にしています。
License GPL-2.0-or-later.|Licence GPL-2.0-or-later.|Lizenz GPL-2.0-or-later.|Licenza GPL-2.0-or-later.|Licencia GPL-2.0-or-later.|Licencia GPL-2.0-or-later.|ライセンス：GPL-2.0-or-later。
Image unavailable|Image indisponible|Bild nicht verfügbar|Immagine non disponibile|Imagen no disponible|Imagen no disponible|画像を表示できません
Prepare game|Préparer le jeu|Spiel vorbereiten|Prepara il gioco|Preparar el juego|Preparar el juego|ゲームを準備
Preparing|Préparation|Vorbereitung|Preparazione|Preparando|Preparando|準備中
Starts the game.|Lance le jeu.|Startet das Spiel.|Avvia il gioco.|Inicia el juego.|Inicia el juego.|ゲームを開始します。
Select your CUSA02046 copy with update 01.01. The application prepares the files on first use; an old portable installation is not required.|Sélectionnez votre copie de CUSA02046 avec la mise à jour 01.01. L'application prépare les fichiers à la première utilisation ; aucune ancienne installation portable n'est requise.|Wähle deine Kopie von CUSA02046 mit Update 01.01. Die Anwendung bereitet die Dateien beim ersten Start vor; eine alte portable Installation ist nicht nötig.|Seleziona la tua copia di CUSA02046 con l'aggiornamento 01.01. L'applicazione prepara i file al primo utilizzo; non serve una vecchia installazione portatile.|Selecciona tu copia de CUSA02046 con la actualización 01.01. La aplicación prepara los archivos en el primer uso; no hace falta una instalación portátil antigua.|Selecciona tu copia de CUSA02046 con la actualización 01.01. La aplicación prepara los archivos en el primer uso; no se necesita una instalación portátil anterior.|アップデート01.01を含むCUSA02046のコピーを選択してください。初回にファイルを準備します。以前のポータブル版は不要です。
Select game|Sélectionner le jeu|Spiel auswählen|Seleziona il gioco|Seleccionar juego|Seleccionar juego|ゲームを選択
Select the game's eboot.bin|Sélectionnez le fichier eboot.bin du jeu|eboot.bin des Spiels auswählen|Seleziona l'eboot.bin del gioco|Selecciona el eboot.bin del juego|Selecciona el eboot.bin del juego|ゲームのeboot.binを選択
Select separate update (optional)|Mise à jour séparée (facultatif)|Separates Update (optional)|Aggiornamento separato (facoltativo)|Actualización aparte (opcional)|Actualización aparte (opcional)|別フォルダーのアップデート（任意）
Select update 01.01's eboot.bin|Sélectionnez le fichier eboot.bin de la mise à jour 01.01|eboot.bin von Update 01.01 auswählen|Seleziona l'eboot.bin dell'aggiornamento 01.01|Selecciona el eboot.bin de la actualización 01.01|Selecciona el eboot.bin de la actualización 01.01|アップデート01.01のeboot.binを選択
Language of the game's text and menus.|Langue des textes et des menus du jeu.|Sprache der Texte und Menüs im Spiel.|Lingua dei testi e dei menu del gioco.|Idioma de los textos y menús del juego.|Idioma de los textos y menús del juego.|ゲーム内のテキストとメニューの言語です。
Language of this window.|Langue de cette fenêtre.|Sprache dieses Fensters.|Lingua di questa finestra.|Idioma de esta ventana.|Idioma de esta ventana.|このウィンドウの言語です。
Screen mode, resolution, sync, upscaling and gamma.|Mode d'affichage, résolution, synchronisation, mise à l'échelle et gamma.|Anzeigemodus, Auflösung, Synchronisation, Skalierung und Gamma.|Modalità schermo, risoluzione, sincronizzazione, upscaling e gamma.|Modo de pantalla, resolución, sincronización, reescalado y gamma.|Modo de pantalla, resolución, sincronización, escalado y gamma.|画面モード、解像度、同期、アップスケーリング、ガンマ。
Controller icons, mouse sensitivity and the command list.|Icônes de manette, sensibilité de la souris et liste des commandes.|Controllersymbole, Mausempfindlichkeit und Befehlsliste.|Icone del controller, sensibilità del mouse ed elenco comandi.|Iconos del mando, sensibilidad del ratón y lista de comandos.|Iconos del control, sensibilidad del mouse y lista de comandos.|コントローラーアイコン、マウス感度、操作一覧。
Files and information|Fichiers et informations|Dateien und Informationen|File e informazioni|Archivos e información|Archivos e información|ファイルと情報
Save and log folders, and credits.|Dossiers des sauvegardes et des journaux, et crédits.|Ordner für Spielstände und Protokolle sowie Credits.|Cartelle di salvataggi e registri, e crediti.|Carpetas de partidas y registros, y créditos.|Carpetas de partidas y registros, y créditos.|セーブデータとログのフォルダー、クレジット。
Exit|Quitter|Beenden|Esci|Salir|Salir|終了
Closes the launcher. Your saves stay in this folder.|Ferme le lanceur. Vos sauvegardes restent dans ce dossier.|Schließt den Launcher. Deine Spielstände bleiben in diesem Ordner.|Chiude il launcher. I salvataggi restano in questa cartella.|Cierra el lanzador. Tus partidas se quedan en esta carpeta.|Cierra el launcher. Tus partidas se quedan en esta carpeta.|ランチャーを閉じます。セーブデータはこのフォルダーに残ります。
Changes are saved automatically.|Les modifications sont enregistrées automatiquement.|Änderungen werden automatisch gespeichert.|Le modifiche vengono salvate automaticamente.|Los cambios se guardan automáticamente.|Los cambios se guardan automáticamente.|変更は自動で保存されます。
Command list|Liste des commandes|Befehlsliste|Elenco comandi|Lista de comandos|Lista de comandos|操作一覧
Photo panel|Panneau du mode photo|Fotomodus-Menü|Pannello della modalità foto|Panel del modo foto|Panel del modo foto|フォトモードのパネル
New version available:|Nouvelle version disponible :|Neue Version verfügbar:|Nuova versione disponibile:|Nueva versión disponible:|Nueva versión disponible:|新しいバージョンがあります：
Change|Modifier|Ändern|Cambia|Cambiar|Cambiar|変更
Preparing game files...|Préparation des fichiers du jeu...|Spieldateien werden vorbereitet...|Preparazione dei file del gioco...|Preparando los archivos del juego...|Preparando los archivos del juego...|ゲームファイルを準備しています...
Could not prepare the game. Open Logs.|Impossible de préparer le jeu. Consultez les journaux.|Das Spiel konnte nicht vorbereitet werden. Protokolle öffnen.|Impossibile preparare il gioco. Apri i registri.|No se pudo preparar el juego. Abre Registros.|No se pudo preparar el juego. Abre Registros.|ゲームを準備できませんでした。ログを確認してください。
Could not save controller preference.|Impossible d'enregistrer le choix de manette.|Controller-Einstellung konnte nicht gespeichert werden.|Impossibile salvare la preferenza del controller.|No se pudo guardar la preferencia del mando.|No se pudo guardar la preferencia del control.|コントローラーの設定を保存できませんでした。
Collected data|Données collectées|Gesammelte Daten|Dati raccolti|Datos recopilados|Datos recopilados|収集データ
";
    /// <summary>
    /// Index 0 is the automatic choice; each index i from 1 upward lines up with GameIds, Suffixes
    /// and GameNames at index i - 1.
    /// </summary>
    public static readonly string[] Codes = { "auto", "pt-BR", "en", "fr", "de", "it", "es-ES", "es-419", "ja" };
    /// <summary>
    /// Display names in the same order as Codes, one for each code; the first entry also appears as
    /// a row in Rows.
    /// </summary>
    public static readonly string[] Names = { "Automatic (Windows)", "Português (Brasil)", "English", "Français", "Deutsch", "Italiano", "Español (España)", "Español (Latinoamérica)", "日本語" };
    /// <summary>
    /// One id per Codes entry after "auto", so GameIds[i - 1] belongs to Codes[i]; SystemGameId
    /// relies on this offset.
    /// </summary>
    public static readonly int[] GameIds = { 17, 1, 2, 4, 5, 3, 20, 0 };
    /// <summary>
    /// Same order as GameIds: index 0 pairs with "pt-BR", index 6 with "es-419".
    /// </summary>
    public static readonly string[] Suffixes = { "bp", "en", "fr", "de", "it", "es", "ns", "" };
    /// <summary>
    /// Same order as GameIds; it equals Names without the automatic entry.
    /// </summary>
    public static readonly string[] GameNames = { "Português (Brasil)", "English", "Français", "Deutsch", "Italiano", "Español (España)", "Español (Latinoamérica)", "日本語" };
    /// <summary>
    /// Collects the English strings Text could not find in Catalog; being a set, a string requested
    /// many times is stored once, and nothing in this class clears it.
    /// </summary>
    public static readonly HashSet<string> Missing = new HashSet<string>();

    /// <summary>Resolves the user choice to a supported launcher language.</summary>
    public static string Resolve(string selected, string system)
    {
        // Only a listed code other than "auto" is taken as is; the match is case-sensitive, so
        // "PT-BR", an unknown code or null falls through to the system language.
        if (selected != "auto" && Array.IndexOf(Codes, selected) >= 1) return selected;
        // A null system language counts as empty and so ends in "en"; lowercasing lets "PT-br" or
        // "JA-JP" match the prefixes below.
        string value = (system ?? "").ToLowerInvariant();
        // Every Portuguese variant, "pt-PT" included, maps to Brazilian Portuguese, the only
        // Portuguese offered.
        if (value.StartsWith("pt")) return "pt-BR";
        if (value.StartsWith("en")) return "en";
        if (value.StartsWith("fr")) return "fr";
        if (value.StartsWith("de")) return "de";
        if (value.StartsWith("it")) return "it";
        // This exact test has to come before the generic "es" prefix: only "es-es" gives Spain,
        // while "es-MX", "es-419" or a bare "es" fall to the next line and give "es-419".
        if (value == "es-es") return "es-ES";
        if (value.StartsWith("es")) return "es-419";
        if (value.StartsWith("ja")) return "ja";
        // Any other language, and an empty one, uses English.
        return "en";
    }

    /// <summary>Returns the nearest supported game language for the OS language.</summary>
    public static int SystemGameId(string system)
    {
        // Resolve with "auto" always returns one of Codes 1 to 8, so the index minus one stays
        // within GameIds. For example, "fr-CA" resolves to "fr" at Codes index 3, which gives
        // GameIds[2], which is 2.
        return GameIds[Array.IndexOf(Codes, Resolve("auto", system)) - 1];
    }

    /// <summary>Keeps Brazilian Portuguese as the source and uses English for untranslated rows.</summary>
    public static string Text(string code, string english, string portuguese)
    {
        // Portuguese and English texts come from the caller's arguments and never touch Catalog,
        // so they are never recorded in Missing.
        if (code == "pt-BR") return portuguese;
        if (code == "en") return english;
        string[] row;
        // Rows stores line breaks as a backslash followed by n, so real newlines in the English
        // text are escaped the same way before the lookup, or multi-line texts would never match.
        if (!Catalog.TryGetValue(english.Replace("\n", "\\n"), out row))
        {
            // Records the unescaped English text as passed in, then shows it untranslated.
            Missing.Add(english);
            return english;
        }
        // A code outside TranslatedCodes, such as "auto", yields -1 and English is returned
        // without being recorded as missing. For example, "ja" gives column 6 of the row.
        int column = Array.IndexOf(TranslatedCodes, code);
        // Turns the escaped backslash-n back into a real line break, so "Controllers are detected
        // automatically.\nFollow…" comes back in French as two lines.
        return column < 0 ? english : row[column].Replace("\\n", "\n");
    }

    /// <summary>
    /// Builds the English-keyed lookup used by Text; each value is the whole row, so its indexes
    /// match TranslatedCodes.
    /// </summary>
    static Dictionary<string, string[]> ReadCatalog()
    {
        var result = new Dictionary<string, string[]>();
        // Splits only on the real line breaks of the literal; the escaped backslash-n inside a
        // cell is two separate characters and does not split.
        foreach (var raw in Rows.Split('\n'))
        {
            // Trimming removes a carriage return left by CRLF line endings as well as stray
            // spaces, so keys match exactly.
            var line = raw.Trim();
            // Skips the empty line after the opening quote, the blank separator line and the
            // whitespace before the closing quote.
            if (line.Length == 0) continue;
            var parts = line.Split('|');
            // A row with a missing or extra cell stops the build and names its first cell; since
            // this runs during static initialization, the class cannot be used at all.
            if (parts.Length != TranslatedCodes.Length) throw new Exception("Invalid translation row: " + parts[0]);
            // Dictionary.Add throws on a repeated English key, so every English cell in Rows must
            // be unique.
            result.Add(parts[0], parts);
        }
        return result;
    }
}
