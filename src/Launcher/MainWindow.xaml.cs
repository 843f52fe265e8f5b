/*
 * Builds the launcher's main window in code from a settings schema: ApplyLanguage fills the
 * section list from store.Schema, OnSection picks a section, and BuildSection turns each item into
 * a card whose control writes back through store.Set. Besides schema items, it draws a trophy view
 * from files in the user folder and a log view fed by child processes. The game, FSR set builds
 * and online scripts run through bbport-run.exe with redirected output; their lines reach the
 * window through AddLine, or through callbacks that Dispatcher.BeginInvoke moves to the UI thread.
 * GPU, display and gamepad lists are read from a helper tool once per window and cached in fields,
 * while the per-section maps switches and dependents are cleared on every rebuild.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace BbportLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Maps a section id to the icon character drawn beside it in the section list; ids not listed
    /// here get the fallback character in SectionEntry. Keys must match the schema's section ids or
    /// the fixed ids trophies and log.
    /// </summary>
    static readonly Dictionary<string, string> Glyphs = new()
    {
        ["game"] = "\uE7FC", ["display"] = "\uE7F4", ["graphics"] = "\uE790", ["effects"] = "\uE706",
        ["performance"] = "\uEC4A", ["controls"] = "\uE765", ["mods"] = "\uE8B7", ["developer"] = "\uEC7A",
        ["log"] = "\uE9F9", ["trophies"] = "\uE734", ["online"] = "\uE774",
    };

    /// <summary>
    /// Settings holder shared by every card: values are read with Get and written with Set as
    /// controls change, and written out on close and before a launch.
    /// </summary>
    readonly Store store = new();
    /// <summary>
    /// Starts as ru but is replaced by ApplyLanguage in the constructor; it picks the column of the
    /// text tables and the key of schema text objects in S and Choices.
    /// </summary>
    string language = "ru";
    /// <summary>
    /// Non-null while a launched run is alive: OnPlay sets it, GameExited clears it, and the Play
    /// button and game status read it to switch between Play and Stop.
    /// </summary>
    Process? game;
    /// <summary>
    /// Text of the current or last run, appended on the UI thread by AddLine and cleared at each
    /// launch; the log view copies it whole when opened.
    /// </summary>
    readonly StringBuilder log = new();
    /// <summary>
    /// Filled once from the helper tool on the first GpuCard build and reused after that; an empty
    /// list means the tool failed or listed nothing.
    /// </summary>
    List<(string Id, string Name, bool Primary)>? gpus;
    /// <summary>
    /// The schema section last built by BuildSection, so a choice change can rebuild it when
    /// another item's visible_when depends on that choice.
    /// </summary>
    JsonObject? shownSection;
    /// <summary>
    /// Rows of name, id and primary flag from the helper tool, read once per window by DisplayCard.
    /// </summary>
    List<string[]>? displays;
    /// <summary>
    /// Rows of id and name from the helper tool, read once per window by GamepadCard.
    /// </summary>
    List<string[]>? gamepads;
    /// <summary>
    /// The running sign-in script, if any; while non-null the account button acts as Cancel and no
    /// second sign-in starts.
    /// </summary>
    Process? onlineTool;
    /// <summary>
    /// Trophy folder name LoadTrophies prefers over any other folder that has a record.
    /// </summary>
    const string TrophyNpId = "NPWR05818_00";
    /// <summary>
    /// Checkboxes of bool items in the section on screen, by setting key; UpdateDependents looks
    /// switches up here, and every rebuild clears it.
    /// </summary>
    readonly Dictionary<string, CheckBox> switches = new();
    /// <summary>
    /// Elements whose enabled_by names a switch key; their IsEnabled follows that switch after each
    /// rebuild and after each click on a bool item.
    /// </summary>
    readonly List<(FrameworkElement Element, string On)> dependents = new();

    /// <summary>
    /// Russian and English text for the general keys; T reads this table first, so a key missing
    /// here throws even when a language in ExtraTexts has it.
    /// </summary>
    static readonly Dictionary<string, (string Ru, string En)> Texts = new()
    {
        ["play"] = ("Играть", "Play"), ["stop"] = ("Остановить", "Stop"),
        ["log"] = ("Журнал", "Log"),
        ["log_description"] = ("Вывод последнего запуска. Полные журналы — в папке logs.", "The output of the last run. Full logs are in the logs folder."),
        ["open_logs"] = ("Открыть папку журналов", "Open the logs folder"),
        ["copy_log"] = ("Скопировать", "Copy"), ["browse"] = ("Обзор…", "Browse…"),
        ["reset"] = ("По умолчанию", "Default"),
        ["auto"] = ("Авто", "Auto"), ["system"] = ("Как в системе", "As the system"),
        ["auto_monitor"] = ("Авто (как у монитора)", "Auto (the monitor's)"),
        ["auto_gpu"] = ("Авто (дискретная)", "Auto (the discrete one)"),
        ["default_user"] = ("По умолчанию: {0}", "Default: {0}"),
        ["files_dlss"] = ("DLSS: библиотеки NVIDIA", "DLSS: NVIDIA libraries"),
        ["files_dlss_description"] = ("nvngx_dlss.dll (апскейлер) и nvngx_dlssg.dll (генерация кадров, RTX 40/50). В сборке с DLSS они уже есть; свои (из любой игры с DLSS) копируются в user\\dlss и берутся раньше встроенных. Нужна GeForce RTX.", "nvngx_dlss.dll (upscaler) and nvngx_dlssg.dll (frame generation, RTX 40/50). A DLSS build brings them; your own (from any game with DLSS) are copied to user\\dlss and preferred. Needs a GeForce RTX."),
        ["files_fsr4"] = ("FSR 4: ассеты модели", "FSR 4: model assets"),
        ["files_fsr4_description"] = ("Модель FSR 4 v07 (INT8; MIT, собрана из исходников AMD) входит в сборку.", "The FSR 4 v07 model (INT8; MIT, built from AMD's source) comes with the build."),
        ["fsr4_found"] = ("Ассеты найдены.", "The assets are found."),
        ["fsr4_missing"] = ("Нет папки fsr4_shaders рядом с лаунчером: распакуйте архив порта целиком. Игра включит FSR 3.1.", "No fsr4_shaders folder next to the launcher: unpack the whole archive. The game falls back to FSR 3.1."),
        ["files_fsr411"] = ("FSR 4.1.1: ассеты из своей DLL AMD", "FSR 4.1.1: assets from your AMD DLL"),
        ["files_fsr411_description"] = ("Порт не распространяет файлы AMD. «Собрать из DLL AMD…» делает набор из вашей amd_fidelityfx_upscaler_dx12.dll 4.1.x (с amdxcffx64.dll драйвера — ещё модели FSR 4.1.2); можно и выбрать готовую папку fsr4_411.", "The port ships nothing of AMD's. \"Build from an AMD DLL…\" makes the set from your amd_fidelityfx_upscaler_dx12.dll 4.1.x (with the driver's amdxcffx64.dll, FSR 4.1.2's models too); you can also choose a built fsr4_411 folder."),
        ["fsr411_found"] = ("Набор есть: {0}", "The set is there: {0}"),
        ["fsr411_missing"] = ("Набора нет: игра включит FSR 4 (или FSR 3.1).", "No set: the game falls back to FSR 4 (or FSR 3.1)."),
        ["fsr411_bad"] = ("В выбранной папке нет файлов набора FSR 4.1.1.", "The chosen folder has no FSR 4.1.1 set."),
        ["fsr411_build"] = ("Собрать из DLL AMD…", "Build from an AMD DLL…"),
        ["fsr411_build_title"] = ("amd_fidelityfx_upscaler_dx12.dll 4.1.x (и, для моделей FSR 4.1.2, amdxcffx64.dll драйвера)", "amd_fidelityfx_upscaler_dx12.dll 4.1.x (and, for FSR 4.1.2's models, the driver's amdxcffx64.dll)"),
        ["fsr411_building"] = ("Идёт сборка (минута-две): ход в журнале.", "Building (a minute or two): progress in the log."),
        ["fsr411_build_done"] = ("Набор FSR 4.1.1 собран.", "The FSR 4.1.1 set is built."),
        ["fsr411_build_failed"] = ("Сборка не удалась (код {0}): подробности в журнале.", "The build failed (code {0}): details in the log."),
        ["files_choose"] = ("Выбрать файлы…", "Choose files…"),
        ["files_choose_folder"] = ("Выбрать папку…", "Choose a folder…"),
        ["files_remove"] = ("Убрать выбранные", "Remove chosen"),
        ["files_chosen"] = ("выбранные", "chosen"), ["files_bundled"] = ("из сборки", "bundled"),
        ["dlss_none"] = ("Нет: DLSS недоступен (выберите nvngx_dlss.dll из игры с DLSS).", "None: DLSS is unavailable (choose nvngx_dlss.dll from a game with DLSS)."),
        ["dlss_no_bridge"] = ("В этой сборке нет моста DLSS (bin\\bbport_dlss.dll): DLSS недоступен.", "This build has no DLSS bridge (bin\\bbport_dlss.dll): DLSS is unavailable."),
        ["dlss_bad"] = ("Нужны файлы nvngx_dlss.dll и/или nvngx_dlssg.dll.", "Choose nvngx_dlss.dll and/or nvngx_dlssg.dll."),
        ["no_game"] = ("Выберите папку игры (CUSA03173) в разделе «Игра».", "Choose the game folder (CUSA03173) in the Game section."),
        ["bad_game"] = ("В папке игры нет eboot.bin.", "The game folder has no eboot.bin."),
        ["game_ok"] = ("Игра найдена.", "The game is found."),
        ["no_runner"] = ("Нет bbport-run.exe рядом с лаунчером: распакуйте архив порта целиком.", "No bbport-run.exe next to the launcher: unpack the whole port archive."),
        ["fg_off"] = ("Выключена", "Off"), ["fg_fsr3"] = ("FSR 3.1 (экспериментально)", "FSR 3.1 (experimental)"),
        ["fg_dlss2"] = ("DLSS 2x (NVIDIA RTX 40/50)", "DLSS 2x (NVIDIA RTX 40/50)"), ["fg_dlss3"] = ("DLSS 3x (NVIDIA RTX 50)", "DLSS 3x (NVIDIA RTX 50)"), ["fg_dlss4"] = ("DLSS 4x (NVIDIA RTX 50)", "DLSS 4x (NVIDIA RTX 50)"),
        ["exited"] = ("Игра завершилась, код {0}.", "The game exited, code {0}."),
        ["primary"] = ("Основной", "Primary"), ["is_primary"] = (", основной", ", primary"), ["first_pad"] = ("Авто (первый подключённый)", "Auto (the first connected)"),
        ["not_connected"] = ("{0} (не подключён)", "{0} (not connected)"),
    };

    /// <summary>
    /// Loads the XAML, shows the version from a VERSION file beside the package when it exists,
    /// sets the language and section list, then hooks saving on close and the title bar theme.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        string versionFile = Path.Combine(Store.PackageDir, "VERSION");
        VersionText.Text = File.Exists(versionFile)
            ? "bbport " + File.ReadAllText(versionFile).Trim()
            : "bbport";
        // Runs after InitializeComponent because it fills the XAML controls Sections, PlayButton
        // and GameStatus.
        ApplyLanguage();
        // Writes the settings once more when the window closes, so edits persist even when no game
        // was launched.
        Closing += (_, _) => store.Save();
        // The native window handle that DwmSetWindowAttribute needs exists only from
        // SourceInitialized on, so the title bar is themed there rather than in the constructor.
        SourceInitialized += (_, _) => DarkTitleBar();
    }

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    /// <summary>
    /// Darkens the title bar only when the system theme value AppsUseLightTheme reads 0; a missing
    /// key, missing value or non-integer value counts as 1 and leaves the title bar unchanged.
    /// </summary>
    void DarkTitleBar()
    {
        if ((Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "AppsUseLightTheme", 1) as int?).GetValueOrDefault(1) != 0)
            return;
        // DwmSetWindowAttribute takes this value by reference together with its size, 4 bytes for
        // an int; it returns 0 on success, which the retry below tests.
        int dark = 1;
        nint handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Fallback for older builds, where the attribute number differs.
        if (DwmSetWindowAttribute(handle, 20, ref dark, 4) != 0)
            DwmSetWindowAttribute(handle, 19, ref dark, 4);
    }

    // Interface languages shipped with the launcher.
    static readonly string[] Languages = ["ru", "en", "pt_BR", "zh_CN", "fr_FR"];

    // ru and en are built in; the rest have their own table.
    static readonly Dictionary<string, Dictionary<string, string>> ExtraTexts = new()
    {
        ["pt_BR"] = new()
        {
            ["play"] = "Jogar", ["stop"] = "Parar", ["log"] = "Log",
            ["log_description"] = "A saída da última execução. Os logs completos ficam na pasta de logs.",
            ["open_logs"] = "Abrir a pasta de logs", ["copy_log"] = "Copiar", ["browse"] = "Procurar…",
            ["reset"] = "Padrão",
            ["auto"] = "Auto", ["system"] = "Sistema",
            ["auto_monitor"] = "Automático (o do monitor)", ["auto_gpu"] = "Automático (a dedicada)",
            ["default_user"] = "Padrão: {0}",
            ["files_dlss"] = "DLSS: bibliotecas da NVIDIA",
            ["files_dlss_description"] = "nvngx_dlss.dll (upscaler) e nvngx_dlssg.dll (geração de quadros, RTX 40/50). Uma versão com DLSS já as traz; as suas (de qualquer jogo com DLSS) são copiadas para user\\dlss e têm preferência. Requer uma GeForce RTX.",
            ["files_fsr4"] = "FSR 4: arquivos do modelo",
            ["files_fsr4_description"] = "O modelo FSR 4 v07 (INT8; MIT, compilado a partir do código da AMD) vem com a versão.",
            ["fsr4_found"] = "Os arquivos foram encontrados.",
            ["fsr4_missing"] = "Não há pasta fsr4_shaders ao lado do launcher: extraia o arquivo inteiro. O jogo volta para o FSR 3.1.",
            ["files_fsr411"] = "FSR 4.1.1: arquivos a partir da sua DLL da AMD",
            ["files_fsr411_description"] = "O port não distribui nada da AMD. \"Criar a partir de uma DLL da AMD…\" monta o conjunto com a sua amd_fidelityfx_upscaler_dx12.dll 4.1.x (com a amdxcffx64.dll do driver, também os modelos do FSR 4.1.2); também é possível escolher uma pasta fsr4_411 já pronta.",
            ["fsr411_found"] = "O conjunto está aqui: {0}",
            ["fsr411_missing"] = "Sem conjunto: o jogo volta para o FSR 4 (ou FSR 3.1).",
            ["fsr411_bad"] = "A pasta escolhida não tem um conjunto do FSR 4.1.1.",
            ["fsr411_build"] = "Criar a partir de uma DLL da AMD…",
            ["fsr411_build_title"] = "amd_fidelityfx_upscaler_dx12.dll 4.1.x (e, para os modelos do FSR 4.1.2, a amdxcffx64.dll do driver)",
            ["fsr411_building"] = "Criando (um ou dois minutos): o progresso aparece no log.",
            ["fsr411_build_done"] = "O conjunto do FSR 4.1.1 foi criado.",
            ["fsr411_build_failed"] = "A criação falhou (código {0}): detalhes no log.",
            ["files_choose"] = "Escolher arquivos…", ["files_choose_folder"] = "Escolher uma pasta…",
            ["files_remove"] = "Remover os escolhidos",
            ["files_chosen"] = "escolhida", ["files_bundled"] = "incluída",
            ["dlss_none"] = "Nenhuma: o DLSS não está disponível (escolha a nvngx_dlss.dll de um jogo com DLSS).",
            ["dlss_no_bridge"] = "Esta versão não tem a ponte do DLSS (bin\\bbport_dlss.dll): o DLSS não está disponível.",
            ["dlss_bad"] = "Escolha nvngx_dlss.dll e/ou nvngx_dlssg.dll.",
            ["no_game"] = "Escolha a pasta do jogo (CUSA03173) na seção Jogo.",
            ["bad_game"] = "A pasta do jogo não tem eboot.bin.",
            ["game_ok"] = "O jogo foi encontrado.",
            ["no_runner"] = "Não há bbport-run.exe ao lado do launcher: extraia o arquivo do port inteiro.",
            ["fg_off"] = "Desligada", ["fg_fsr3"] = "FSR 3.1 (experimental)",
            ["fg_dlss2"] = "DLSS 2x (NVIDIA RTX 40/50)", ["fg_dlss3"] = "DLSS 3x (NVIDIA RTX 50)", ["fg_dlss4"] = "DLSS 4x (NVIDIA RTX 50)",
            ["exited"] = "O jogo terminou, código {0}.",
            ["primary"] = "Principal", ["is_primary"] = ", principal", ["first_pad"] = "Automático (o primeiro conectado)", ["not_connected"] = "{0} (não conectado)",
            ["trophies"] = "Troféus", ["key"] = "Chave dos troféus",
            ["key_description"] = "32 dígitos hexadecimais. Guardada só nas configurações do launcher.",
            ["key_bad"] = "São necessários exatamente 32 dígitos hexadecimais (0-9, A-F).",
            ["progress"] = "Progresso", ["none"] = "Nenhum troféu ainda",
            ["none_description"] = "Eles aparecem aqui assim que o jogo der o primeiro.",
            ["got_of"] = "{0} de {1} obtidos", ["got"] = "Obtido: {0}",
            ["unnamed"] = "Nomes desconhecidos",
            ["unnamed_description"] = "Insira a chave dos troféus acima e inicie o jogo: ela decifra os nomes e os ícones.",
            ["number"] = "Troféu nº {0}", ["hidden"] = "Troféu oculto",
            ["hidden_description"] = "Mostrado quando obtido", ["earned"] = "Obtido",
        },
        ["zh_CN"] = new()
        {
            ["play"] = "开始游戏", ["stop"] = "停止", ["log"] = "日志",
            ["log_description"] = "上次运行的输出。完整日志在日志文件夹中。",
            ["open_logs"] = "打开日志文件夹", ["copy_log"] = "复制", ["browse"] = "浏览…",
            ["reset"] = "默认",
            ["auto"] = "自动", ["system"] = "跟随系统",
            ["auto_monitor"] = "自动（显示器的）", ["auto_gpu"] = "自动（独立显卡）",
            ["default_user"] = "默认：{0}",
            ["files_dlss"] = "DLSS：NVIDIA 库",
            ["files_dlss_description"] = "nvngx_dlss.dll（超分）和 nvngx_dlssg.dll（帧生成，RTX 40/50）。带 DLSS 的版本自带它们；你自己的（来自任何支持 DLSS 的游戏）会被复制到 user\\dlss 并优先使用。需要 GeForce RTX。",
            ["files_fsr4"] = "FSR 4：模型文件",
            ["files_fsr4_description"] = "FSR 4 v07 模型（INT8；MIT，由 AMD 源码构建）随版本附带。",
            ["fsr4_found"] = "已找到文件。",
            ["fsr4_missing"] = "启动器旁没有 fsr4_shaders 文件夹：请完整解压压缩包。游戏将改用 FSR 3.1。",
            ["files_fsr411"] = "FSR 4.1.1：由你的 AMD DLL 生成的文件",
            ["files_fsr411_description"] = "本移植不分发任何 AMD 文件。“从 AMD DLL 构建…”会用你的 amd_fidelityfx_upscaler_dx12.dll 4.1.x 生成文件集（加上驱动的 amdxcffx64.dll，还会生成 FSR 4.1.2 的模型）；也可以选择一个已构建的 fsr4_411 文件夹。",
            ["fsr411_found"] = "文件集位于：{0}",
            ["fsr411_missing"] = "没有文件集：游戏将改用 FSR 4（或 FSR 3.1）。",
            ["fsr411_bad"] = "所选文件夹中没有 FSR 4.1.1 文件集。",
            ["fsr411_build"] = "从 AMD DLL 构建…",
            ["fsr411_build_title"] = "amd_fidelityfx_upscaler_dx12.dll 4.1.x（若要 FSR 4.1.2 的模型，再加驱动的 amdxcffx64.dll）",
            ["fsr411_building"] = "正在构建（一两分钟）：进度见日志。",
            ["fsr411_build_done"] = "FSR 4.1.1 文件集已构建。",
            ["fsr411_build_failed"] = "构建失败（代码 {0}）：详情见日志。",
            ["files_choose"] = "选择文件…", ["files_choose_folder"] = "选择文件夹…",
            ["files_remove"] = "移除所选",
            ["files_chosen"] = "已选择", ["files_bundled"] = "已附带",
            ["dlss_none"] = "无：DLSS 不可用（请从支持 DLSS 的游戏中选择 nvngx_dlss.dll）。",
            ["dlss_no_bridge"] = "此版本没有 DLSS 桥接（bin\\bbport_dlss.dll）：DLSS 不可用。",
            ["dlss_bad"] = "请选择 nvngx_dlss.dll 和/或 nvngx_dlssg.dll。",
            ["no_game"] = "请在“游戏”部分选择游戏文件夹（CUSA03173）。",
            ["bad_game"] = "游戏文件夹中没有 eboot.bin。",
            ["game_ok"] = "已找到游戏。",
            ["no_runner"] = "启动器旁没有 bbport-run.exe：请完整解压移植的压缩包。",
            ["fg_off"] = "关闭", ["fg_fsr3"] = "FSR 3.1（实验性）",
            ["fg_dlss2"] = "DLSS 2x（NVIDIA RTX 40/50）", ["fg_dlss3"] = "DLSS 3x（NVIDIA RTX 50）", ["fg_dlss4"] = "DLSS 4x（NVIDIA RTX 50）",
            ["exited"] = "游戏已退出，代码 {0}。",
            ["primary"] = "主显示器", ["is_primary"] = "，主显示器", ["first_pad"] = "自动（第一个连接的）", ["not_connected"] = "{0}（未连接）",
            ["trophies"] = "奖杯", ["key"] = "奖杯密钥",
            ["key_description"] = "32 位十六进制数字。只保存在启动器设置中。",
            ["key_bad"] = "必须正好是 32 位十六进制数字（0-9，A-F）。",
            ["progress"] = "进度", ["none"] = "还没有奖杯",
            ["none_description"] = "游戏授予第一个奖杯后会显示在这里。",
            ["got_of"] = "已获得 {0}/{1}", ["got"] = "获得时间：{0}",
            ["unnamed"] = "名称未知",
            ["unnamed_description"] = "在上方输入奖杯密钥并启动游戏：它会解密名称和图标。",
            ["number"] = "奖杯 #{0}", ["hidden"] = "隐藏奖杯",
            ["hidden_description"] = "获得后显示", ["earned"] = "已获得",
        },
        ["fr_FR"] = new()
        {
            ["play"] = "Jouer", ["stop"] = "Arrêter", ["log"] = "Journal",
            ["log_description"] = "La sortie de la dernière exécution. Les journaux complets sont dans le dossier des journaux.",
            ["open_logs"] = "Ouvrir le dossier des journaux", ["copy_log"] = "Copier",
            ["browse"] = "Parcourir…", ["reset"] = "Par défaut",
            ["auto"] = "Auto", ["system"] = "Langue du système",
            ["auto_monitor"] = "Auto (celle de l'écran)", ["auto_gpu"] = "Auto (la carte dédiée)",
            ["default_user"] = "Par défaut : {0}",
            ["files_dlss"] = "DLSS : bibliothèques NVIDIA",
            ["files_dlss_description"] = "nvngx_dlss.dll (upscaler) et nvngx_dlssg.dll (génération d'images, RTX 40/50). Une version avec DLSS les fournit ; les vôtres (de n'importe quel jeu avec DLSS) sont copiées dans user\\dlss et utilisées en priorité. Nécessite une GeForce RTX.",
            ["files_fsr4"] = "FSR 4 : fichiers du modèle",
            ["files_fsr4_description"] = "Le modèle FSR 4 v07 (INT8 ; MIT, compilé depuis le code d'AMD) est fourni avec la version.",
            ["fsr4_found"] = "Les fichiers sont présents.",
            ["fsr4_missing"] = "Pas de dossier fsr4_shaders à côté du lanceur : décompressez toute l'archive. Le jeu revient à FSR 3.1.",
            ["files_fsr411"] = "FSR 4.1.1 : fichiers tirés de votre DLL AMD",
            ["files_fsr411_description"] = "Le portage ne distribue rien d'AMD. « Construire depuis une DLL AMD… » crée l'ensemble à partir de votre amd_fidelityfx_upscaler_dx12.dll 4.1.x (avec l'amdxcffx64.dll du pilote, aussi les modèles FSR 4.1.2) ; vous pouvez aussi choisir un dossier fsr4_411 déjà construit.",
            ["fsr411_found"] = "L'ensemble est présent : {0}",
            ["fsr411_missing"] = "Pas d'ensemble : le jeu revient à FSR 4 (ou FSR 3.1).",
            ["fsr411_bad"] = "Le dossier choisi ne contient pas d'ensemble FSR 4.1.1.",
            ["fsr411_build"] = "Construire depuis une DLL AMD…",
            ["fsr411_build_title"] = "amd_fidelityfx_upscaler_dx12.dll 4.1.x (et, pour les modèles FSR 4.1.2, l'amdxcffx64.dll du pilote)",
            ["fsr411_building"] = "Construction en cours (une ou deux minutes) : progression dans le journal.",
            ["fsr411_build_done"] = "L'ensemble FSR 4.1.1 est construit.",
            ["fsr411_build_failed"] = "La construction a échoué (code {0}) : détails dans le journal.",
            ["files_choose"] = "Choisir des fichiers…",
            ["files_choose_folder"] = "Choisir un dossier…",
            ["files_remove"] = "Retirer les fichiers choisis",
            ["files_chosen"] = "choisie", ["files_bundled"] = "fournie",
            ["dlss_none"] = "Aucune : DLSS indisponible (choisissez la nvngx_dlss.dll d'un jeu avec DLSS).",
            ["dlss_no_bridge"] = "Cette version n'a pas le pont DLSS (bin\\bbport_dlss.dll) : DLSS indisponible.",
            ["dlss_bad"] = "Choisissez nvngx_dlss.dll et/ou nvngx_dlssg.dll.",
            ["no_game"] = "Choisissez le dossier du jeu (CUSA03173) dans la section Jeu.",
            ["bad_game"] = "Le dossier du jeu ne contient pas eboot.bin.",
            ["game_ok"] = "Le jeu est trouvé.",
            ["no_runner"] = "Pas de bbport-run.exe à côté du lanceur : décompressez toute l'archive du portage.",
            ["fg_off"] = "Désactivée", ["fg_fsr3"] = "FSR 3.1 (expérimental)",
            ["fg_dlss2"] = "DLSS 2x (NVIDIA RTX 40/50)", ["fg_dlss3"] = "DLSS 3x (NVIDIA RTX 50)", ["fg_dlss4"] = "DLSS 4x (NVIDIA RTX 50)",
            ["exited"] = "Le jeu s'est fermé, code {0}.",
            ["primary"] = "Principal", ["is_primary"] = ", principal", ["first_pad"] = "Auto (le premier connecté)", ["not_connected"] = "{0} (non connecté)",
            ["trophies"] = "Trophées", ["key"] = "Clé des trophées",
            ["key_description"] = "32 chiffres hexadécimaux. Conservée uniquement dans les paramètres du lanceur.",
            ["key_bad"] = "Il faut exactement 32 chiffres hexadécimaux (0-9, A-F).",
            ["progress"] = "Progression", ["none"] = "Pas encore de trophée",
            ["none_description"] = "Ils s'affichent ici dès que le jeu a décerné le premier.",
            ["got_of"] = "{0} sur {1} obtenus", ["got"] = "Obtenu : {0}",
            ["unnamed"] = "Noms inconnus",
            ["unnamed_description"] = "Saisissez la clé des trophées ci-dessus et lancez le jeu : elle déchiffre les noms et les icônes.",
            ["number"] = "Trophée n° {0}", ["hidden"] = "Trophée caché",
            ["hidden_description"] = "Affiché une fois obtenu", ["earned"] = "Obtenu",
        },
    };

    /// <summary>
    /// Texts for the mods and patches cards, read through M; outside ru and en they show in
    /// English, since ExtraTexts has none of these keys.
    /// </summary>
    static readonly Dictionary<string, (string Ru, string En)> ModTexts = new()
    {
        ["open"] = ("Открыть", "Open"), ["refresh"] = ("Обновить", "Refresh"),
        ["no_mods"] = ("Модов нет: распакуйте каждый мод в отдельную папку здесь.", "No mods: unpack each mod into its own folder here."),
        ["no_patches"] = ("Патчей нет: положите сюда XML-патчи shadPS4.", "No patches: put shadPS4 XML patches here."),
        ["earlier"] = ("Загрузить раньше", "Load earlier"), ["later"] = ("Загрузить позже", "Load later"),
        ["author"] = ("Автор: {0}", "Author: {0}"),
    };

    /// <summary>
    /// Top-level folder names a mod may contain; IsMod accepts a folder whose subfolders all appear
    /// here, compared without regard to case.
    /// </summary>
    static readonly HashSet<string> GameFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "action", "adhoc", "chr", "event", "facegen", "font", "map", "menu", "movie",
        "msg", "mtd", "obj", "other", "param", "paramdef", "parts", "remo", "script",
        "sfx", "shader", "sound",
    };
    /// <summary>
    /// Serial folder names IsMod also looks under for dvdroot_ps4, and the IDs ExternalPatches
    /// accepts through BloodborneIds.
    /// </summary>
    static readonly string[] Serials = ["CUSA03173", "CUSA00900", "CUSA00207", "CUSA00208",
        "CUSA00299", "CUSA01363", "CUSA03179", "CUSA03014", "CUSA03023"];
    /// <summary>
    /// A set copy of Serials, so ExternalPatches can test overlap with a patch file's ID entries in
    /// one call.
    /// </summary>
    static readonly HashSet<string> BloodborneIds = [.. Serials];

    /// <summary>
    /// Texts for the online cards, read through O; as with ModTexts, none of these keys is in
    /// ExtraTexts, so other languages show English.
    /// </summary>
    static readonly Dictionary<string, (string Ru, string En)> OnlineTexts = new()
    {
        ["thd_signed_in"] = ("Вы вошли как {0}", "Signed in as {0}"),
        ["thd_signed_out"] = ("Вход не выполнен: нужен аккаунт Discord, привязанный к The Hunter's Dream", "Not signed in: a Discord account linked to The Hunter's Dream is needed"),
        ["thd_sign_in"] = ("Войти через Discord", "Sign in with Discord"), ["thd_sign_out"] = ("Выйти", "Sign out"),
        ["thd_cancel"] = ("Отмена", "Cancel"), ["thd_waiting"] = ("Запрашиваю код входа…", "Asking for a sign-in code…"),
        ["thd_code"] = ("Код входа: {0}. На открывшейся странице ({1}): 1) нажмите «Sign in with Discord to link» и войдите; 2) вернувшись на страницу, введите код в поле кода (не в «Sign in with a code from the game»). Код скопирован в буфер.", "Sign-in code: {0}. On the page that opened ({1}): 1) press \"Sign in with Discord to link\" and sign in; 2) back on the page, enter the code in the code field (not \"Sign in with a code from the game\"). The code is on the clipboard."),
        ["thd_failed"] = ("Вход не удался: {0}", "Sign-in failed: {0}"),
        ["check"] = ("Проверить", "Check"), ["checking"] = ("Проверка…", "Checking…"),
        ["reachable"] = ("доступен", "reachable"), ["not_reachable"] = ("недоступен", "not reachable"),
        ["check_game"] = ("Игровой сервер", "Game server"), ["check_shadnet"] = ("Сервер shadNet", "shadNet server"),
        ["check_webapi"] = ("WebAPI", "WebAPI"), ["check_service"] = ("Сервис кооператива", "Co-op service"),
    };

    /// <summary>
    /// Texts for the trophy view, read through TT. The grade letters P, G, S and B double as keys
    /// matching the first letter of a trophy's ttype; ExtraTexts has neither these letters nor
    /// trophies_description, so those stay English outside ru and en.
    /// </summary>
    static readonly Dictionary<string, (string Ru, string En)> TrophyTexts = new()
    {
        ["trophies"] = ("Трофеи", "Trophies"),
        ["trophies_description"] = ("Трофеи, полученные в этой папке сохранений. Названия, описания и значки игра берёт из своего пакета трофеев: для этого нужен ключ трофеев — тот же, что просит shadPS4.", "The trophies earned in this saves folder. The game takes their names, descriptions and icons from its trophy package: that needs the trophy key, the same one shadPS4 asks for."),
        ["key"] = ("Ключ трофеев", "Trophy key"),
        ["key_description"] = ("32 шестнадцатеричные цифры. Хранится только в настройках лаунчера.", "32 hexadecimal digits. Kept in the launcher's settings only."),
        ["key_bad"] = ("Нужно ровно 32 шестнадцатеричные цифры (0–9, A–F).", "Exactly 32 hexadecimal digits are needed (0-9, A-F)."),
        ["progress"] = ("Прогресс", "Progress"),
        ["none"] = ("Трофеев пока нет", "No trophies yet"),
        ["none_description"] = ("Они появятся здесь после первого полученного в игре трофея.", "They show here once the game has awarded the first one."),
        ["got_of"] = ("Получено {0} из {1}", "{0} of {1} earned"), ["got"] = ("Получено: {0}", "Earned: {0}"),
        ["unnamed"] = ("Названия неизвестны", "Names unknown"),
        ["unnamed_description"] = ("Укажите ключ трофеев выше и запустите игру: она расшифрует названия и значки.", "Enter the trophy key above and start the game: it decrypts the names and icons."),
        ["number"] = ("Трофей №{0}", "Trophy #{0}"), ["hidden"] = ("Скрытый трофей", "Hidden trophy"),
        ["hidden_description"] = ("Откроется, когда будет получен", "Shown once earned"), ["earned"] = ("Получен", "Earned"),
        ["P"] = ("Платиновый", "Platinum"), ["G"] = ("Золотой", "Gold"), ["S"] = ("Серебряный", "Silver"), ["B"] = ("Бронзовый", "Bronze"),
    };

    /// <summary>
    /// General text in the current language; throws when the key is not in Texts.
    /// </summary>
    string T(string key) => Translated(key, Texts[key].Ru, Texts[key].En);

    /// <summary>
    /// Takes ru or en from the pair directly; any other language looks the key up in its ExtraTexts
    /// table and falls back to English. For fr_FR, key trophies gives the French entry, while key
    /// P, absent there, gives Platinum.
    /// </summary>
    string Translated(string key, string ru, string en) => language switch
    {
        "ru" => ru,
        "en" => en,
        _ => ExtraTexts.TryGetValue(language, out var table) && table.TryGetValue(key, out var shown) ? shown : en,
    };

    /// <summary>
    /// Reads a schema text object keyed by language: the current language first, then en, then ru,
    /// else an empty string, which Card treats as no description.
    /// </summary>
    string S(JsonNode? texts) => (string?)texts?[language] ?? (string?)texts?["en"] ?? (string?)texts?["ru"] ?? "";

    /// <summary>
    /// Decides the interface language and rebuilds the section list, keeping the section that was
    /// open; runs at start and again after the interface language setting changes.
    /// </summary>
    void ApplyLanguage()
    {
        // An empty or unknown saved choice, such as the System entry's empty value, falls through
        // to the OS UI culture: fr maps to fr_FR, and anything unmapped, say de, to en.
        string choice = store.Get("ui_language");
        language = Languages.Contains(choice)
            ? choice
            : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
            {
                "ru" => "ru",
                "pt" => "pt_BR",
                "zh" => "zh_CN",
                "fr" => "fr_FR",
                _ => "en",
            };
        // Remembers the open section's id before the list is cleared; on first run nothing is
        // selected, so the BB_LAUNCHER_SECTION environment variable, or else game, decides.
        string current = (Sections.SelectedItem as ListBoxItem)?.Tag as string
            ?? Environment.GetEnvironmentVariable("BB_LAUNCHER_SECTION") ?? "game";

        // Clearing drops the selection; any SelectionChanged this raises finds no ListBoxItem, and
        // the guard in OnSection returns early.
        Sections.Items.Clear();
        foreach (var sectionNode in store.Schema["sections"]!.AsArray())
        {
            var section = sectionNode!.AsObject();
            // A section is listed only when at least one of its items passes Store.OnWindows, so a
            // section made only of other-platform items gets no entry.
            if (!section["items"]!.AsArray().Any(item => Store.OnWindows(item!.AsObject())))
                continue;
            string id = (string)section["id"]!;
            Sections.Items.Add(SectionEntry(id, S(section["title"])));
        }
        // Trophies and log are not schema sections; they always come last, and OnSection handles
        // them by id.
        Sections.Items.Add(SectionEntry("trophies", TT("trophies")));
        Sections.Items.Add(SectionEntry("log", T("log")));
        OpenLogsButton.Content = T("open_logs");
        CopyLogButton.Content = T("copy_log");
        // The Play button and game status get new text here, since they sit outside the rebuilt
        // list.
        UpdatePlayButton();
        UpdateGameStatus();
        // Reselecting builds the open section again in the new language; if its id is gone, Select
        // falls back to the first entry.
        Select(current);
    }

    /// <summary>
    /// One list row: an icon character from Glyphs, or the fallback for ids it lacks, then the
    /// title. The id rides in Tag, which Select and OnSection match against.
    /// </summary>
    ListBoxItem SectionEntry(string id, string title)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 9, 4, 9) };
        row.Children.Add(new TextBlock
        {
            Text = Glyphs.GetValueOrDefault(id, "\uE713"), FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 16, Width = 22, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(new TextBlock { Text = title, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        return new ListBoxItem { Content = row, Tag = id };
    }

    /// <summary>
    /// Selects the entry whose Tag equals id, which raises SelectionChanged; an unknown id selects
    /// index 0 instead.
    /// </summary>
    void Select(string id)
    {
        foreach (ListBoxItem item in Sections.Items)
            if ((string?)item.Tag == id)
            {
                Sections.SelectedItem = item;
                return;
            }
        Sections.SelectedIndex = 0;
    }

    /// <summary>
    /// Swaps between the log panel and the scrolling card area, then fills the one shown. The log
    /// view copies the whole buffer once; later lines arrive through AddLine while the panel stays
    /// visible.
    /// </summary>
    void OnSection(object sender, SelectionChangedEventArgs e)
    {
        // Also covers the moment the list is cleared and no item is selected.
        if (Sections.SelectedItem is not ListBoxItem { Tag: string id })
            return;
        bool isLog = id == "log";
        LogPanel.Visibility = isLog ? Visibility.Visible : Visibility.Collapsed;
        Scroller.Visibility = isLog ? Visibility.Collapsed : Visibility.Visible;
        if (isLog)
        {
            SectionTitle.Text = T("log");
            SectionDescription.Text = T("log_description");
            LogBox.Text = log.ToString();
            LogBox.ScrollToEnd();
            return;
        }
        if (id == "trophies")
        {
            BuildTrophies();
            Scroller.ScrollToTop();
            return;
        }
        // Ids other than log and trophies come from this same schema in ApplyLanguage, so First
        // finds a match.
        var section = store.Schema["sections"]!.AsArray()
            .Select(s => s!.AsObject()).First(s => (string)s["id"]! == id);
        SectionTitle.Text = S(section["title"]);
        SectionDescription.Text = S(section["description"]);
        BuildSection(section);
        Scroller.ScrollToTop();
    }

    /// <summary>
    /// An item is shown unless its visible_when names a setting whose stored string differs from
    /// value; the test is exact string equality, so 1 and true differ.
    /// </summary>
    bool Visible(JsonObject item)
    {
        if (item["visible_when"] is not JsonObject when)
            return true;
        return store.Get((string)when["key"]!) == (string)when["value"]!;
    }

    /// <summary>
    /// Recreates every card of a section, dropping the previous section's switches and dependents
    /// first so stale checkboxes cannot drive the new cards.
    /// </summary>
    void BuildSection(JsonObject section)
    {
        shownSection = section;
        Items.Children.Clear();
        switches.Clear();
        dependents.Clear();
        // Name of the last group heading written; a heading is added only when an item's group
        // differs from it, so consecutive items share one heading and a group name met again after
        // another group gets a second heading.
        string? group = null;
        foreach (var itemNode in section["items"]!.AsArray())
        {
            var item = itemNode!.AsObject();
            // Items for other platforms or hidden by visible_when produce nothing, and items for
            // which BuildItem returns null are skipped too, without adding a heading.
            if (!Store.OnWindows(item) || !Visible(item))
                continue;
            var element = BuildItem(item);
            if (element is null)
                continue;
            string groupName = S(item["group"]);
            if (groupName.Length > 0 && groupName != group)
            {
                // The first child gets a top margin of 4 and later headings 22, which spaces
                // groups apart.
                Items.Children.Add(new TextBlock
                {
                    Text = groupName, FontSize = 14, FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(2, Items.Children.Count == 0 ? 4 : 22, 0, 8),
                });
                group = groupName;
            }
            Items.Children.Add(element);
            // enabled_by names a bool setting; the element is recorded so UpdateDependents can
            // disable it while that switch is off.
            string? enabledBy = (string?)item["enabled_by"];
            if (enabledBy is not null)
                dependents.Add((element, enabledBy));
        }
        // Runs once all cards exist, because a switch may come after an item that depends on it.
        UpdateDependents();
    }

    /// <summary>
    /// A dependent whose switch is not in this section stays enabled; otherwise it follows the
    /// checkbox, and an indeterminate null state counts as off.
    /// </summary>
    void UpdateDependents()
    {
        foreach (var (element, on) in dependents)
            element.IsEnabled = !switches.TryGetValue(on, out var check) || check.IsChecked == true;
    }

    (Border Box, TextBlock Note) Card(JsonObject item, FrameworkElement control, bool wide = false)
    {
        // Builds the common row: title, optional description and a collapsed accent note on the
        // left, the control on the right, or below when wide is set. The text panel is the grid's
        // first child, title first and description second only when present; UpscalerFilesCard
        // relies on that order to reach those text blocks.
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        text.Children.Add(new TextBlock { Text = S(item["title"]), FontSize = 14, TextWrapping = TextWrapping.Wrap });
        string description = S(item["description"]);
        if (description.Length > 0)
            text.Children.Add(new TextBlock
            {
                Text = description, FontSize = 12, TextWrapping = TextWrapping.Wrap, Opacity = 0.72,
                Margin = new Thickness(0, 2, 0, 0),
            });
        // Kept collapsed until ShowNote gives it text, so cards without a note take no extra
        // height.
        var note = new TextBlock
        {
            FontSize = 12, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 2, 0, 0),
        };
        // A resource reference rather than a fixed brush, so the colour follows the theme
        // resources if they change.
        note.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
        text.Children.Add(note);

        var grid = new Grid();
        // Wide: two auto rows with the control in row 1 after an 8-pixel gap, spanning the card.
        // Otherwise two columns: the text takes the remaining width and the control sizes to
        // itself.
        if (wide)
        {
            // A path, a script output or a picker needs the whole width.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(control, 1);
            control.Margin = new Thickness(0, 8, 0, 0);
        }
        else
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(control, 1);
            control.VerticalAlignment = VerticalAlignment.Center;
        }
        grid.Children.Add(text);
        grid.Children.Add(control);

        var box = new Border
        {
            Child = grid, Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 4),
            CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
        };
        box.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        box.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        return (box, note);
    }

    /// <summary>
    /// An empty string hides the note again, so callers clear a note by passing an empty string.
    /// </summary>
    static void ShowNote(TextBlock note, string text)
    {
        note.Text = text;
        note.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Maps an item's type to its editor; each editor writes back through store.Set as its value
    /// changes. A type not listed returns null and the item is left out of the section.
    /// </summary>
    FrameworkElement? BuildItem(JsonObject item)
    {
        string key = (string)item["key"]!;
        string type = (string)item["type"]!;
        switch (type)
        {
            // Stored as 1 or 0; any other stored text shows unchecked. The click also refreshes
            // dependents at once.
            case "bool":
                var box = new CheckBox { IsChecked = store.Get(key) == "1", MinWidth = 0 };
                box.Click += (_, _) => { store.Set(key, box.IsChecked == true ? "1" : "0"); UpdateDependents(); };
                // Registered so items whose enabled_by points at this key can follow it.
                switches[key] = box;
                return Card(item, box).Box;
            case "choice":
                // The rebuild goes through BeginInvoke so the combo box that raised the change is
                // not removed while its own handler is still running.
                void changedChoice(string value)
                {
                    store.Set(key, value);
                    // Only a visible_when on this key needs the section rebuilt.
                    if (shownSection is { } section && section["items"]!.AsArray()
                        .Any(other => (string?)other?["visible_when"]?["key"] == key))
                        Dispatcher.BeginInvoke(() => BuildSection(section));
                }
                var choices = Choices(item);
                return ChoiceCard(item, choices, store.Get(key), changedChoice);
            case "float": case "int":
                return NumberCard(item, key);
            case "text":
                // Stored trimmed on every keystroke, while the box keeps exactly what was typed.
                var text = new TextBox { Text = store.Get(key), MinWidth = 320 };
                text.TextChanged += (_, _) => store.Set(key, text.Text.Trim());
                return Card(item, text, wide: true).Box;
            case "password":
                // Stored as typed, without trimming, on each change.
                var secret = new PasswordBox { Password = store.Get(key), MinWidth = 320 };
                secret.PasswordChanged += (_, _) => store.Set(key, secret.Password);
                return Card(item, secret, wide: true).Box;
            case "special":
                return SpecialCard(item, key);
        }
        return null;
    }

    /// <summary>
    /// Entries come inline from choices or from a shared list under the schema's lists via
    /// choices_ref. Each label falls back from the current language to en to the raw value, so an
    /// entry with only a value shows that value.
    /// </summary>
    List<(string Value, string Shown, string Note)> Choices(JsonObject item)
    {
        var list = item["choices"] as JsonArray ?? store.Schema["lists"]![(string)item["choices_ref"]!]!.AsArray();
        return list.Select(c => c!.AsObject())
            .Select(c => ((string)c["value"]!, (string?)c[language] ?? (string?)c["en"] ?? (string)c["value"]!, S(c["description"])))
            .ToList();
    }

    /// <summary>
    /// A combo box over choices, selecting the entry whose value equals current. When none matches,
    /// the first is shown but nothing is written until the user picks, so the stored value stays as
    /// it was.
    /// </summary>
    Border ChoiceCard(JsonObject item, List<(string Value, string Shown, string Note)> choices,
        string current, Action<string> changed)
    {
        var combo = new ComboBox { MinWidth = 220 };
        foreach (var (value, shown, _) in choices)
            combo.Items.Add(new ComboBoxItem { Content = shown, Tag = value });
        var (box, note) = Card(item, combo);
        // Example: entries auto, 16:9, 21:9 with current 21:9 give index 2; an empty current gives
        // -1, and index 0 is selected.
        int index = choices.FindIndex(c => c.Value == current);
        combo.SelectedIndex = index >= 0 ? index : 0;
        // The chosen entry's description shows as the card's note and is refreshed on every
        // change.
        ShowNote(note, choices[combo.SelectedIndex].Note);
        combo.SelectionChanged += (_, _) =>
        {
            // Guards the moment SelectedIndex is -1, which would otherwise index outside the list.
            if (combo.SelectedIndex < 0)
                return;
            ShowNote(note, choices[combo.SelectedIndex].Note);
            changed(choices[combo.SelectedIndex].Value);
        };
        return box;
    }

    /// <summary>
    /// Int items get a text box and float items a slider. A missing min, max or step defaults to 0,
    /// 100 or 1.
    /// </summary>
    Border NumberCard(JsonObject item, string key)
    {
        bool floating = (string)item["type"]! == "float";
        double min = (double?)item["min"] ?? 0;
        double max = (double?)item["max"] ?? 100;
        double step = (double?)item["step"] ?? 1;
        // The stored text is parsed invariantly; an empty or unparsable value leaves current at 0,
        // which the slider then clamps into range.
        double.TryParse(store.Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out double current);
        string format = floating ? "0.00" : "0";
        if (!floating)
        {
            var box = new TextBox { Text = current.ToString(format, CultureInfo.InvariantCulture), Width = 90 };
            box.TextChanged += (_, _) =>
            {
                // Writes only text that parses as an int inside [min, max]; with min 0 and max
                // 100, typing 150 or abc leaves the stored value unchanged while the box keeps
                // showing the typed text.
                if (int.TryParse(box.Text, out int value) && value >= min && value <= max)
                    store.Set(key, value.ToString(CultureInfo.InvariantCulture));
            };
            return Card(item, box).Box;
        }
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var shown = new TextBlock
        {
            Width = 44, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        // Snapping keeps the value on steps counted from Minimum: min 0.5 with step 0.25 allows
        // 0.5, 0.75, 1.0 and so on.
        var slider = new Slider
        {
            Minimum = min, Maximum = max, SmallChange = step, LargeChange = step * 4, TickFrequency = step,
            IsSnapToTickEnabled = true, Width = 200, Value = Math.Clamp(current, min, max), VerticalAlignment = VerticalAlignment.Center,
        };
        // Shown in the user's culture but stored invariantly with two decimals, so 1.3 appears as
        // 1,30 under a comma culture and is saved as 1.30.
        shown.Text = slider.Value.ToString(format, CultureInfo.CurrentCulture);
        slider.ValueChanged += (_, _) =>
        {
            shown.Text = slider.Value.ToString(format, CultureInfo.CurrentCulture);
            store.Set(key, slider.Value.ToString(format, CultureInfo.InvariantCulture));
        };
        row.Children.Add(shown);
        row.Children.Add(slider);
        return Card(item, row).Box;
    }

    /// <summary>
    /// Items of type special are dispatched on their key; an unknown key gives null, and the item
    /// gets no card.
    /// </summary>
    FrameworkElement? SpecialCard(JsonObject item, string key)
    {
        switch (key)
        {
            case "ui_language":
                // The empty value is the System entry, which ApplyLanguage resolves from the OS
                // culture; the other labels are native names, readable whatever the current
                // interface language.
                var choices = new List<(string Value, string Shown, string Note)>
                {
                    ("", T("system"), ""), ("ru", "Русский", ""), ("en", "English", ""),
                    ("pt_BR", "Português (Brasil)", ""), ("zh_CN", "简体中文", ""), ("fr_FR", "Français", ""),
                };
                // ApplyLanguage rebuilds the section list and this very card, so it is deferred
                // until the combo box's change handler has returned.
                void changedLanguage(string value) { store.Set(key, value); Dispatcher.BeginInvoke(ApplyLanguage); }
                return ChoiceCard(item, choices, store.Get(key), changedLanguage);
            case "game_dir":
                return FolderCard(item, key, null);
            case "user_dir":
                // user_dir gets a default folder and a reset button; game_dir has neither.
                return FolderCard(item, key, Path.Combine(Store.DataDir, "user"));
            case "aspect_ratio":
                return AspectCard(item);
            case "output_res":
                return OutputCard(item);
            case "frame_generation":
                return FrameGenerationCard(item);
            case "upscaler_files":
                return UpscalerFilesCard(item);
            case "gpu":
                return GpuCard(item);
            case "display":
                return DisplayCard(item);
            case "gamepad":
                return GamepadCard(item);
            case "thd_account":
                return ThdAccountCard(item);
            case "online_test":
                return OnlineTestCard(item);
            case "mods":
                return ModsCard(item);
            case "patches":
                return PatchesCard(item);
        }
        return null;
    }

    /// <summary>
    /// Shows a folder setting with Browse and, when defaultPath is given, a reset that stores an
    /// empty string, meaning the default folder.
    /// </summary>
    Border FolderCard(JsonObject item, string key, string? defaultPath)
    {
        var path = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.85 };
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var browse = new Button { Content = T("browse"), Padding = new Thickness(14, 5, 14, 5) };
        panel.Children.Add(browse);
        Button? reset = null;
        if (defaultPath is not null)
        {
            reset = new Button { Content = T("reset"), Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(8, 0, 0, 0) };
            panel.Children.Add(reset);
        }
        // Refreshes the path text and reset button from the store, and the game status too, since
        // game_dir decides whether the game is found.
        void show()
        {
            string current = store.Get(key);
            // The saved path if any, else Default: followed by defaultPath, else an em dash.
            path.Text = current.Length > 0 ? current
                : defaultPath is not null ? string.Format(T("default_user"), defaultPath) : "—";
            if (reset is not null)
                reset.IsEnabled = current.Length > 0;
            UpdateGameStatus();
        }
        var line = new DockPanel();
        DockPanel.SetDock(panel, Dock.Right);
        line.Children.Add(panel);
        path.VerticalAlignment = VerticalAlignment.Center;
        path.Margin = new Thickness(0, 0, 12, 0);
        line.Children.Add(path);
        var box = Card(item, line, wide: true).Box;
        browse.Click += (_, _) =>
        {
            var dialog = new OpenFolderDialog { Title = S(item["title"]) };
            string current = store.Get(key);
            // The dialog opens in the saved folder only when it still exists.
            if (current.Length > 0 && Directory.Exists(current))
                dialog.InitialDirectory = current;
            if (dialog.ShowDialog(this) == true)
            {
                store.Set(key, dialog.FolderName);
                show();
            }
        };
        if (reset is not null)
            reset.Click += (_, _) => { store.Set(key, ""); show(); };
        show();
        return box;
    }

    /// <summary>
    /// Folder where an FSR 4.1.1 set lives, under DataDir; chosen folders are copied here, builds
    /// write here, and the remove button deletes it.
    /// </summary>
    static string FsrSetDir() => Path.Combine(Store.DataDir, "fsr4_411");

    /// <summary>
    /// Copies a folder recursively into to, creating folders and overwriting same-named files;
    /// files already in to that from lacks are kept.
    /// </summary>
    static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.EnumerateFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), overwrite: true);
        foreach (string folder in Directory.EnumerateDirectories(from))
            CopyTree(folder, Path.Combine(to, Path.GetFileName(folder)));
    }

    // The upscaler's library files: chosen DLSS ones are copied into the user
    // folder's dlss\ subfolder, an FSR 4.1.1 set into its own folder.
    Border UpscalerFilesCard(JsonObject item)
    {
        // The card's text changes with the upscaler setting: show() sets title, description,
        // status and which buttons appear. building holds the FSR set build process while it runs
        // and is null otherwise.
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.85 };
        // nvngx_dlssg.dll is frame generation.
        var ngx = new[] { "nvngx_dlss.dll", "nvngx_dlssg.dll" };
        string bin = Path.Combine(AppContext.BaseDirectory, "bin");
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var build = new Button { Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 8, 0) };
        var choose = new Button { Padding = new Thickness(14, 5, 14, 5) };
        var remove = new Button { Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(8, 0, 0, 0) };
        Process? building = null;
        panel.Children.Add(build);
        panel.Children.Add(choose);
        panel.Children.Add(remove);
        var line = new DockPanel();
        DockPanel.SetDock(panel, Dock.Right);
        line.Children.Add(panel);
        status.VerticalAlignment = VerticalAlignment.Center;
        status.Margin = new Thickness(0, 0, 12, 0);
        line.Children.Add(status);
        var (box, _) = Card(item, line, wide: true);
        // Reaches into Card's layout: grid child 0 is the text panel, whose child 0 is the title
        // and child 1 the description, present only when the schema item has one; both are
        // retitled per upscaler.
        TextBlock title = (TextBlock)((StackPanel)((Grid)box.Child).Children[0]).Children[0];
        TextBlock? description = ((StackPanel)((Grid)box.Child).Children[0]).Children.Count > 1
            ? ((StackPanel)((Grid)box.Child).Children[0]).Children[1] as TextBlock : null;
        void show()
        {
            string selected = store.Get("upscaler");
            // Visible only for dlss, fsr4 and fsr411; any other upscaler hides the card.
            box.Visibility = selected is "dlss" or "fsr4" or "fsr411" ? Visibility.Visible : Visibility.Collapsed;
            // nothing to manage without a choice
            if (selected is not ("dlss" or "fsr4" or "fsr411"))
                return;
            if (selected == "dlss")
            {
                title.Text = T("files_dlss");
                if (description is not null)
                    description.Text = T("files_dlss_description");
                string user = Path.Combine(store.Get("user_dir") is { Length: > 0 } chosen ? chosen : Path.Combine(Store.DataDir, "user"), "dlss");
                // Each of the two names is labelled chosen if in the user folder, else bundled if
                // in bin, else left out. Example: only nvngx_dlss.dll in bin gives nvngx_dlss.dll
                // (bundled); copying it to the user folder turns that into (chosen).
                var found = ngx.Select(name => File.Exists(Path.Combine(user, name)) ? $"{name} ({T("files_chosen")})"
                    : File.Exists(Path.Combine(bin, name)) ? $"{name} ({T("files_bundled")})" : null)
                    .Where(entry => entry is not null).ToList();
                // Without bbport_dlss.dll in bin the missing-bridge message wins whatever files
                // are found; with it and neither file found, the none message shows.
                status.Text = !File.Exists(Path.Combine(bin, "bbport_dlss.dll")) ? T("dlss_no_bridge")
                    : found.Count > 0 ? string.Join(", ", found) : T("dlss_none");
                build.Visibility = Visibility.Collapsed;
                choose.Content = T("files_choose");
                choose.Visibility = Visibility.Visible;
                remove.Content = T("files_remove");
                remove.Visibility = Visibility.Visible;
                // Remove is enabled only when the user folder holds one of the two files, since
                // bundled files in bin are never removed here.
                remove.IsEnabled = ngx.Any(name => File.Exists(Path.Combine(user, name)));
                return;
            }
            if (selected == "fsr4")
            {
                title.Text = T("files_fsr4");
                if (description is not null)
                    description.Text = T("files_fsr4_description");
                string shaders = Path.Combine(AppContext.BaseDirectory, "fsr4_shaders");
                // FSR 4 has nothing to choose: the status only checks for at least one .spv file
                // in fsr4_shaders beside the launcher.
                status.Text = Directory.Exists(shaders) && Directory.EnumerateFiles(shaders, "*.spv").Any()
                    ? T("fsr4_found") : T("fsr4_missing");
                build.Visibility = choose.Visibility = remove.Visibility = Visibility.Collapsed;
                return;
            }

            title.Text = T("files_fsr411");
            if (description is not null)
                description.Text = T("files_fsr411_description");
            string set = FsrSetDir();
            // A set counts as present with a manifest.json or with any file at any depth under the
            // folder.
            status.Text = File.Exists(Path.Combine(set, "manifest.json"))
                || Directory.Exists(set) && Directory.EnumerateFiles(set, "*", SearchOption.AllDirectories).Any()
                ? string.Format(T("fsr411_found"), set) : T("fsr411_missing");
            // While a build runs, the building message replaces the status and the build button
            // stays disabled.
            if (building is not null)
                status.Text = T("fsr411_building");
            build.Content = T("fsr411_build");
            build.Visibility = Visibility.Visible;
            build.IsEnabled = building is null;
            choose.Content = T("files_choose_folder");
            choose.Visibility = Visibility.Visible;
            remove.Content = T("files_remove");
            remove.Visibility = Visibility.Visible;
            // Removal is offered whenever the set folder exists, even if it is empty.
            remove.IsEnabled = Directory.Exists(set);
        }
        // The build runs in bbport-run.exe; its output goes to the launcher's log.
        build.Click += (_, _) =>
        {
            // One or two DLLs are accepted; choosing more than two returns without a message.
            var dialog = new OpenFileDialog
            {
                Title = T("fsr411_build_title"), Multiselect = true,
                Filter = "AMD FidelityFX / driver (*.dll)|*.dll",
            };
            if (dialog.ShowDialog(this) != true || dialog.FileNames.Length > 2)
                return;
            // Driver DLL names sort first, so the runner gets them before the upscaler DLL
            // whatever the selection order: picking the upscaler DLL and then amdxcffx64.dll
            // passes amdxcffx64.dll first. OrderBy is stable, so two other files keep their order.
            var files = dialog.FileNames.OrderBy(path =>
                string.Equals(Path.GetFileName(path), "amdxcffx64.dll", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileName(path), "amdvkffx64.dll", StringComparison.OrdinalIgnoreCase) ? 0 : 1).ToList();
            string runner = Path.Combine(Store.PackageDir, "bbport-run.exe");
            if (!File.Exists(runner))
            {
                MessageBox.Show(this, T("no_runner"), "Bloodborne", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var builder = new ProcessStartInfo(runner)
            {
                WorkingDirectory = Store.PackageDir, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false),
            };
            builder.ArgumentList.Add("--build-fsr411");
            foreach (string file in files)
                builder.ArgumentList.Add(file);
            // PYTHONIOENCODING asks a Python child for UTF-8 output, matching the decoders set
            // above; BB_DATA_DIR points the build at the same data folder FsrSetDir uses.
            builder.Environment["PYTHONIOENCODING"] = "utf-8";
            builder.Environment["BB_DATA_DIR"] = Store.DataDir;
            // EnableRaisingEvents is needed for Exited to fire; output and error lines both go to
            // the launcher's log through AddLine.
            building = new Process { StartInfo = builder, EnableRaisingEvents = true };
            building.OutputDataReceived += (_, line) => AddLine(line.Data);
            building.ErrorDataReceived += (_, line) => AddLine(line.Data);
            // Exited arrives off the UI thread, so the result is handled through the dispatcher:
            // the exit code is read, the process disposed and building cleared before show()
            // re-enables the button.
            building.Exited += (_, _) => Dispatcher.BeginInvoke(() =>
            {
                // Falls back to -1 when building is already null, which is then reported as a
                // failure.
                int exit = building?.ExitCode ?? -1;
                building?.Dispose();
                building = null;
                show();
                if (exit == 0)
                    MessageBox.Show(this, T("fsr411_build_done"), "Bloodborne", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show(this, string.Format(T("fsr411_build_failed"), exit), "Bloodborne", MessageBoxButton.OK, MessageBoxImage.Warning);
            });
            // On a failed start building is reset, so the card does not stay in the building
            // state.
            try { building.Start(); }
            catch (Exception exception)
            {
                building = null;
                MessageBox.Show(this, exception.Message, "Bloodborne", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Asynchronous reads can begin only after Start; show() then displays the building
            // status, and the view switches to the log to follow progress.
            building.BeginOutputReadLine();
            building.BeginErrorReadLine();
            show();
            Select("log");
        };
        choose.Click += (_, _) =>
        {
            try
            {
                // The upscaler setting at click time picks the path: dlss copies files, anything
                // else copies a folder as the FSR 4.1.1 set.
                bool dlss = store.Get("upscaler") == "dlss";
                if (dlss)
                {
                    var dialog = new OpenFileDialog
                    {
                        Title = title.Text, Multiselect = true,
                        Filter = "NVIDIA DLSS (nvngx_dlss*.dll)|nvngx_dlss*.dll",
                    };
                    if (dialog.ShowDialog(this) != true)
                        return;
                    // Only the two known names are kept, compared lowercased; other files matching
                    // the filter are dropped, and when none is left a warning shows.
                    var chosen = dialog.FileNames.Where(path => ngx.Contains(Path.GetFileName(path).ToLowerInvariant())).ToList();
                    if (chosen.Count == 0)
                    {
                        MessageBox.Show(this, T("dlss_bad"), "Bloodborne", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // Copied under lowercase names into the user dlss folder, replacing earlier
                    // copies, so show() finds them by the names it checks.
                    string destination = Path.Combine(store.Get("user_dir") is { Length: > 0 } user ? user : Path.Combine(Store.DataDir, "user"), "dlss");
                    Directory.CreateDirectory(destination);
                    foreach (string file in chosen)
                        File.Copy(file, Path.Combine(destination, Path.GetFileName(file).ToLowerInvariant()), overwrite: true);
                }
                else
                {
                    var folder = new OpenFolderDialog { Title = title.Text };
                    if (folder.ShowDialog(this) != true)
                        return;
                    // A folder with no file at any depth is refused before anything is deleted.
                    if (!Directory.EnumerateFiles(folder.FolderName, "*", SearchOption.AllDirectories).Any())
                    {
                        MessageBox.Show(this, T("fsr411_bad"), "Bloodborne", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    string destination = FsrSetDir();
                    // When the chosen folder already is the set folder nothing is copied, since
                    // deleting the destination first would delete the source. Otherwise the old
                    // set is removed whole, so no files of a previous set remain beside the new
                    // ones.
                    if (Path.GetFullPath(folder.FolderName).TrimEnd('\\') != Path.GetFullPath(destination).TrimEnd('\\'))
                    {
                        if (Directory.Exists(destination))
                            Directory.Delete(destination, recursive: true);
                        CopyTree(folder.FolderName, destination);
                    }
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "Bloodborne", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // After a copy or an error the status is read again from disk; a cancelled dialog or
            // refused choice returns earlier without it.
            show();
        };
        remove.Click += (_, _) =>
        {
            try
            {
                // DLSS removal deletes only the two named files in the user dlss folder and leaves
                // bin untouched; otherwise the whole set folder is deleted.
                if (store.Get("upscaler") == "dlss")
                    foreach (string name in ngx)
                        File.Delete(Path.Combine(Path.Combine(store.Get("user_dir") is { Length: > 0 } user ? user : Path.Combine(Store.DataDir, "user"), "dlss"), name));
                else if (Directory.Exists(FsrSetDir()))
                    Directory.Delete(FsrSetDir(), recursive: true);
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "Bloodborne", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            show();
        };
        // Another card can change upscaler or user_dir while this card is on screen; show() is
        // queued so the refresh follows the change.
        Action<string> changed = key => { if (key is "upscaler" or "user_dir") Dispatcher.BeginInvoke(show); };
        store.Changed += changed;
        // The handler closes over this card's widgets; left registered when the
        // section is rebuilt, every later settings change would still repaint
        // a leftover card nothing shows any more.
        box.Unloaded += (_, _) => store.Changed -= changed;
        show();
        return box;
    }

    /// <summary>
    /// The ASPECTS values are stored as they are; only auto gets a translated label.
    /// </summary>
    Border AspectCard(JsonObject item)
    {
        var choices = store.Schema["lists"]!["ASPECTS"]!.AsArray().Select(a => (string)a!)
            .Select(a => (a, a == "auto" ? T("auto") : a, "")).ToList();
        return ChoiceCard(item, choices, store.Get("aspect_ratio"), value => store.Set("aspect_ratio", value));
    }

    /// <summary>
    /// The resolutions offered depend on the aspect ratio setting: OUTPUTS maps aspect names to
    /// lists of WxH strings.
    /// </summary>
    Border OutputCard(JsonObject item)
    {
        var outputs = store.Schema["lists"]!["OUTPUTS"]!.AsObject();
        var size = MonitorSize();
        string aspect = store.Get("aspect_ratio");
        // When the setting is not a key of OUTPUTS, auto for instance, the key nearest the
        // monitor's shape is used, measured as the absolute log of the ratios' quotient. Among
        // 16:9 and 21:9, a 2560x1080 monitor (ratio 2.37) picks 21:9 (2.33, distance 0.02) over
        // 16:9 (1.78, distance 0.29).
        if (outputs[aspect] is null)
        {
            // Max avoids dividing by zero when the monitor query fails; ratio 0 then makes every
            // distance infinite, and the first key wins.
            double ratio = (double)size.Width / Math.Max(size.Height, 1);
            aspect = outputs.Select(pair => pair.Key).OrderBy(name => {
                var parts = name.Split(':');
                return Math.Abs(Math.Log(ratio / (double.Parse(parts[0], CultureInfo.InvariantCulture) / double.Parse(parts[1], CultureInfo.InvariantCulture))));
            }).First();
        }
        var listed = outputs[aspect]!.AsArray().Select(s => (string)s!).ToList();
        string monitor = $"{size.Width}x{size.Height}";
        // The monitor's own resolution is always listed.
        if (size.Width > 0 && !listed.Contains(monitor))
            listed.Add(monitor);
        // Auto comes first and, when the size is known, shows it, such as Auto (the monitor's):
        // 1920×1080.
        var choices = new List<(string Value, string Shown, string Note)>
            { ("auto", T("auto_monitor") + (size.Width > 0 ? $": {size.Width}×{size.Height}" : ""), "") };
        // Sorted by height, then width, so 2560x1080 comes before 1920x1200; labels show × while
        // the stored value keeps the x form.
        choices.AddRange(listed.OrderBy(s => int.Parse(s.Split('x')[1])).ThenBy(s => int.Parse(s.Split('x')[0]))
            .Select(s => (s, s.Replace('x', '×'), "")));
        return ChoiceCard(item, choices, store.Get("output_res"), value => store.Set("output_res", value));
    }

    // Generated frames: FSR 3.1 or DLSS frame generation, and how many frames
    // each real one yields (2x, 3x, 4x).
    Border FrameGenerationCard(JsonObject item)
    {
        // Two settings carry the choice: frame_generation holds off, fsr3 or dlss, and the ini
        // value frame_generation_multiplier holds the DLSS factor.
        string state = store.Get("frame_generation");
        // The multiplier is clamped to 2..4 and a non-number reads as 2: ini 7 shows dlss4, ini
        // abc shows dlss2. Any state other than fsr3 or dlss shows off.
        string currentValue = state switch
        {
            "fsr3" => "fsr3",
            "dlss" => "dlss" + Math.Clamp(int.TryParse(store.GetIni("frame_generation_multiplier", "2"), out int multiplier) ? multiplier : 2, 2, 4),
            _ => "off",
        };
        var choices = new[] { "off", "fsr3", "dlss2", "dlss3", "dlss4" }
            .Select(v => (v, T("fg_" + v), "")).ToList();
        return ChoiceCard(item, choices, currentValue, value =>
        {
            // dlss3 stores frame_generation dlss and multiplier 3, the text after the four letters
            // of dlss; off and fsr3 leave the multiplier as it was.
            store.Set("frame_generation", value.StartsWith("dlss") ? "dlss" : value);
            if (value.StartsWith("dlss"))
                store.SetIni("frame_generation_multiplier", value[4..]);
        });
    }

    /// <summary>
    /// GPU entries come from the helper tool's --gpus output, read once per window with the exit
    /// waited on for up to 10 seconds; any failure leaves the list empty, and only Auto remains.
    /// </summary>
    Border GpuCard(JsonObject item)
    {
        if (gpus is null)
        {
            gpus = [];
            try
            {
                var startInfo = new ProcessStartInfo(Path.Combine(Store.PackageDir, "bin", "bb-gpu-capabilities.exe"), "--gpus")
                {
                    RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
                };
                using var process = Process.Start(startInfo)!;
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit(10_000);
                // Each line is tab-separated; only lines with exactly 5 fields count, taking field
                // 0 as the id, field 3 as the name and field 4 equal to 1 as primary.
                foreach (string line in output.Split('\n'))
                {
                    string[] parts = line.TrimEnd('\r').Split('\t');
                    if (parts.Length == 5)
                        gpus.Add((parts[0], parts[3], parts[4] == "1"));
                }
            }
            catch (Exception) { }
        }
        // With no primary GPU, FirstOrDefault gives a default tuple whose Name is null, so Auto
        // shows no name.
        string? auto = gpus.FirstOrDefault(g => g.Primary).Name;
        // Auto stores an empty gpu_id.
        var choices = new List<(string Value, string Shown, string Note)> { ("", T("auto_gpu") + (auto is null ? "" : ": " + auto), "") };
        choices.AddRange(gpus.Select(g => (g.Id, g.Name, "")));
        return ChoiceCard(item, choices, store.Get("gpu_id"), value => store.Set("gpu_id", value));
    }

    /// <summary>
    /// Runs the helper tool with one argument and splits its output into tab-separated rows. Errors
    /// give no rows; callers filter by field count, which also drops the single-field row left by a
    /// final newline.
    /// </summary>
    static List<string[]> ToolRows(string argument)
    {
        var rows = new List<string[]>();
        try
        {
            var startInfo = new ProcessStartInfo(Path.Combine(Store.PackageDir, "bin", "bb-gpu-capabilities.exe"), argument)
            {
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
                StandardOutputEncoding = new UTF8Encoding(false),
            };
            using var process = Process.Start(startInfo)!;
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(10_000);
            rows.AddRange(output.Split('\n').Select(line => line.TrimEnd('\r').Split('\t')));
        }
        catch (Exception) { }
        return rows;
    }

    Border DisplayCard(JsonObject item)
    {
        // Keeps rows of exactly three fields: name, id and primary flag.
        displays ??= ToolRows("--displays").Where(row => row.Length == 3).ToList();

        // The friendly name is not unique on its own (two identical monitors are
        // common), so the number disambiguates the ambiguous ones.
        var names = displays.Select(row => row[0]).ToList();
        // The empty value stands for the primary display.
        var choices = new List<(string Value, string Shown, string Note)> { ("", T("primary"), "") };
        for (int i = 0; i < displays.Count; i++)
        {
            string name = displays[i][0], id = displays[i][1];
            bool primary = displays[i][2] == "1";
            // The stored value is the name when unique, else the 1-based position: monitors A, A
            // and B store 1, 2 and B, shown as 1: A, 2: A and 3: B with their ids, x replaced by
            // ×.
            string display = names.Count(n => n == name) == 1 ? name : (i + 1).ToString(CultureInfo.InvariantCulture);
            choices.Add((display, $"{i + 1}: {name} ({id.Replace('x', '×')})" + (primary ? T("is_primary") : ""), ""));
        }
        string current = store.Get("display");
        // A saved display not among the current ones gets an extra entry marked not connected, so
        // opening the card does not change the stored value.
        if (current.Length > 0 && choices.All(c => c.Value != current))
            choices.Add((current, string.Format(T("not_connected"), current), ""));
        return ChoiceCard(item, choices, current, value => store.Set("display", value));
    }

    Border GamepadCard(JsonObject item)
    {
        // Keeps rows of exactly two fields: id and name.
        gamepads ??= ToolRows("--gamepads").Where(row => row.Length == 2).ToList();
        var choices = new List<(string Value, string Shown, string Note)> { ("", T("first_pad"), "") };
        choices.AddRange(gamepads.Select(row => (row[0], row[1], "")));
        string current = store.Get("gamepad");
        if (current.Length > 0 && choices.All(c => c.Value != current))
        {
            // The name is kept next to the id, so an unplugged pad is still named.
            string remembered = store.Settings["gamepad_name"]?.ToString() ?? current;
            choices.Add((current, string.Format(T("not_connected"), remembered), ""));
        }
        return ChoiceCard(item, choices, current, value =>
        {
            store.Set("gamepad", value);
            // The name is saved beside the id so GamepadCard can label the pad when unplugged; a
            // value not among connected pads, such as the empty Auto value, saves an empty name.
            store.Settings["gamepad_name"] = gamepads.FirstOrDefault(row => row[0] == value)?[1] ?? "";
        });
    }

    /// <summary>
    /// Width and height reported by EnumDisplaySettings for the default device, or (0, 0) when the
    /// call fails; callers treat width 0 as unknown.
    /// </summary>
    static (int Width, int Height) MonitorSize()
    {
        // Size must hold the structure's size before the call, as the native API expects.
        var mode = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
        return EnumDisplaySettings(null, -1, ref mode) ? (mode.PelsWidth, mode.PelsHeight) : (0, 0);
    }

    /// <summary>
    /// Sequential layout with Unicode strings mirrors the native structure field for field; the
    /// order and widths decide where PelsWidth and PelsHeight are read, so no field can be
    /// reordered, dropped or resized.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public short SpecVersion, DriverVersion, Size, DriverExtra;
        public int Fields, PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public short LogPixels;
        public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency,
            IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2,
            PanningWidth, PanningHeight;
    }

    /// <summary>
    /// CharSet.Unicode matches the Unicode strings declared in DevMode.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplaySettings(string? device, int mode, ref DevMode devMode);

    /// <summary>
    /// Returns the message to show when the game folder is unset or lacks eboot.bin, else null.
    /// </summary>
    string? GameProblem()
    {
        string dir = store.Get("game_dir");
        if (dir.Length == 0)
            return T("no_game");
        if (!File.Exists(Path.Combine(dir, "eboot.bin")))
            return T("bad_game");
        return null;
    }

    /// <summary>
    /// The status stays empty while a run is alive.
    /// </summary>
    void UpdateGameStatus() => GameStatus.Text = game is null ? (GameProblem() ?? T("game_ok")) : "";

    /// <summary>
    /// Play with the accent style when idle, Stop with the default style while running.
    /// </summary>
    void UpdatePlayButton()
    {
        PlayButton.Content = game is null ? T("play") : T("stop");
        PlayButton.SetResourceReference(StyleProperty, game is null ? "AccentButtonStyle" : "DefaultButtonStyle");
    }

    /// <summary>
    /// Stops the running game, or checks and starts a new run: settings are saved, the game folder
    /// and runner are checked, then bbport-run.exe --play starts with redirected output.
    /// </summary>
    void OnPlay(object sender, RoutedEventArgs e)
    {
        if (game is not null)
        {
            // Kill(true) ends the whole process tree; errors, such as a process that already
            // exited, are ignored, and the Exited handler resets the state.
            try { game.Kill(true); } catch (Exception) { }
            return;
        }
        // Saved before the checks, so the run starts with the settings shown in the window.
        store.Save();
        string? problem = GameProblem();
        if (problem is not null)
        {
            MessageBox.Show(this, problem, "Bloodborne", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Opens the game section so the folder card is at hand.
            Select("game");
            return;
        }
        string runner = Path.Combine(Store.PackageDir, "bbport-run.exe");
        if (!File.Exists(runner))
        {
            MessageBox.Show(this, T("no_runner"), "Bloodborne", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Each run starts with an empty log.
        log.Clear();
        var startInfo = new ProcessStartInfo(runner, "--play")
        {
            WorkingDirectory = Store.PackageDir, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false),
        };
        startInfo.Environment["PYTHONIOENCODING"] = "utf-8";
        game = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        game.OutputDataReceived += (_, line) => AddLine(line.Data);
        game.ErrorDataReceived += (_, line) => AddLine(line.Data);
        // Exited fires on a worker thread; GameExited runs on the UI thread through the
        // dispatcher.
        game.Exited += (_, _) => Dispatcher.BeginInvoke(GameExited);
        try
        {
            game.Start();
        }
        catch (Exception exception)
        {
            // A failed start clears game so the button still offers Play.
            game = null;
            MessageBox.Show(this, exception.Message, "Bloodborne", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Asynchronous reads can only begin after Start.
        game.BeginOutputReadLine();
        game.BeginErrorReadLine();
        UpdatePlayButton();
        UpdateGameStatus();
        Select("log");
    }

    /// <summary>
    /// Queues a line from any thread onto the UI thread; null marks the end of a stream and is
    /// dropped.
    /// </summary>
    void AddLine(string? line)
    {
        if (line is null)
            return;
        // Past 1,000,000 characters the oldest text is cut so 600,000 remain before the new line
        // is added: at 1,000,050 characters, 400,050 are removed, and the cut may fall mid-line.
        Dispatcher.BeginInvoke(() =>
        {
            // The log keeps the tail of very long runs.
            if (log.Length > 1_000_000)
                log.Remove(0, log.Length - 600_000);
            log.Append(line).Append('\n');
            // The text box is appended to only while the log is visible; otherwise OnSection
            // copies the buffer when the log is opened.
            if (LogPanel.Visibility == Visibility.Visible)
            {
                LogBox.AppendText(line + "\n");
                LogBox.ScrollToEnd();
            }
        });
    }

    /// <summary>
    /// Runs on the UI thread after the game process exits; it reads the exit code before disposing,
    /// then logs the exit and resets button and status.
    /// </summary>
    void GameExited()
    {
        // 0 is used when game has already been cleared.
        int code = game?.ExitCode ?? 0;
        game?.Dispose();
        game = null;
        AddLine(string.Format(T("exited"), code));
        UpdatePlayButton();
        UpdateGameStatus();
        // A session may add trophies: the open view is rebuilt.
        if ((Sections.SelectedItem as ListBoxItem)?.Tag as string == "trophies")
            BuildTrophies();
    }

    /// <summary>
    /// Creates the logs folder first so there is a folder for explorer to open, and quotes the path
    /// so spaces survive.
    /// </summary>
    void OnOpenLogs(object sender, RoutedEventArgs e)
    {
        string folder = Path.Combine(Store.DataDir, "logs");
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
    }

    /// <summary>
    /// Copies the in-memory buffer, which holds only the tail that AddLine keeps.
    /// </summary>
    void OnCopyLog(object sender, RoutedEventArgs e) => Clipboard.SetText(log.ToString());

    #region Mods and patches

    /// <summary>
    /// Mods and patches text; keys must exist in ModTexts.
    /// </summary>
    string M(string key) => Translated(key, ModTexts[key].Ru, ModTexts[key].En);

    /// <summary>
    /// A custom folder when set, else mods under DataDir; PatchesDir follows the same rule.
    /// </summary>
    string ModsDir => store.Get("mods_dir") is { Length: > 0 } custom ? custom : Path.Combine(Store.DataDir, "mods");
    string PatchesDir => store.Get("patches_dir") is { Length: > 0 } custom ? custom : Path.Combine(Store.DataDir, "patches");
    /// <summary>
    /// Mod order and disabled list are kept in DataDir whatever folder the mods are in.
    /// </summary>
    static string ModsConfig => Path.Combine(Store.DataDir, "mods.json");
    static string PatchesConfig => Path.Combine(Store.DataDir, "patches.json");

    /// <summary>
    /// Decides whether a folder is a mod in three ways: a dvdroot_ps4 folder directly inside,
    /// inside app0 or inside any serial folder; or at least one subfolder, all named in
    /// GameFolders; or exactly one subfolder that is itself a mod, beside only note files. Entries
    /// starting with a dot are ignored.
    /// </summary>
    static bool IsMod(string folder)
    {
        if (!Directory.Exists(folder))
            return false;
        // A mod mirrors the game's layout.
        foreach (string prefix in new[] { "", "app0" }.Concat(Serials))
            if (Directory.Exists(Path.Combine(prefix.Length == 0 ? folder : Path.Combine(folder, prefix), "dvdroot_ps4")))
                return true;
        // Loose files do not matter for the second rule, so a folder holding map and sound plus a
        // setup file qualifies.
        var entries = new DirectoryInfo(folder).EnumerateFileSystemInfos()
            .Where(entry => !entry.Name.StartsWith('.')).ToList();
        var directories = entries.OfType<DirectoryInfo>().ToList();
        if (directories.Count > 0 && directories.All(d => GameFolders.Contains(d.Name)))
            return true;
        // A single wrapper folder around the real mod is fine.
        string[] notes = [".txt", ".md", ".jpg", ".png", ".ini"];
        // Example: wrapper holding readme.txt and inner, with inner holding map, passes through
        // recursion; add setup.exe to wrapper and it fails.
        return directories.Count == 1 && !entries.OfType<FileInfo>()
            .Any(f => !notes.Contains(f.Extension.ToLowerInvariant())) && IsMod(directories[0].FullName);
    }

    /// <summary>
    /// Returns an empty object for a missing, unreadable or non-object file, so callers just see
    /// absent lists.
    /// </summary>
    static JsonObject ReadJson(string path)
    {
        try { return JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8)) as JsonObject ?? new JsonObject(); }
        catch (Exception) { return new JsonObject(); }
    }

    /// <summary>
    /// Non-empty string forms of an array's entries; any other node gives an empty list.
    /// </summary>
    static List<string> Strings(JsonNode? node) => node is JsonArray array
        ? array.Select(n => n?.ToString() ?? "").Where(s => s.Length > 0).ToList() : new List<string>();

    /// <summary>
    /// Creates the folder, then writes indented JSON without a BOM and with relaxed escaping, so
    /// non-ASCII names stay readable, ending with a newline.
    /// </summary>
    static void WriteJson(string path, JsonObject value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, value.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }) + "\n", new UTF8Encoding(false));
    }

    // A label with the folder and "Browse" / "Open" / refresh buttons next to it.
    (DockPanel Line, TextBlock Path) FolderLine(string settingKey, Func<string> current, Action changed)
    {
        // Builds a folder path with Browse, Open and Refresh. Browse stores and saves the new
        // folder at once and calls changed; Refresh only calls changed. current is read at click
        // time, so it reflects the setting then.
        var path = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.85,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var browse = new Button { Content = T("browse"), Padding = new Thickness(14, 5, 14, 5) };
        var open = new Button { Content = M("open"), Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(8, 0, 0, 0) };
        var refresh = new Button { Content = M("refresh"), Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(8, 0, 0, 0) };
        buttons.Children.Add(browse);
        buttons.Children.Add(open);
        buttons.Children.Add(refresh);
        var line = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Right);
        line.Children.Add(buttons);
        line.Children.Add(path);
        browse.Click += (_, _) =>
        {
            var folder = new OpenFolderDialog();
            if (Directory.Exists(current()))
                folder.InitialDirectory = current();
            if (folder.ShowDialog(this) == true)
            {
                store.Set(settingKey, folder.FolderName);
                store.Save();
                changed();
            }
        };
        open.Click += (_, _) =>
        {
            // Open creates the folder first so explorer has one to show; any error is ignored.
            try { Directory.CreateDirectory(current()); Process.Start(new ProcessStartInfo("explorer.exe", "\"" + current() + "\"") { UseShellExecute = true }); }
            catch (Exception) { }
        };
        refresh.Click += (_, _) => changed();
        return (line, path);
    }

    /// <summary>
    /// Lists mod folders with enable checkboxes and up and down buttons. refill rereads the folder
    /// and mods.json and rebuilds the rows; it is assigned after FolderLine, which reaches it
    /// through refill?.Invoke.
    /// </summary>
    Border ModsCard(JsonObject item)
    {
        var list = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        Action? refill = null;
        var (line, pathText) = FolderLine("mods_dir", () => ModsDir, () => refill?.Invoke());
        var panel = new StackPanel();
        panel.Children.Add(line);
        panel.Children.Add(list);
        var (box, _) = Card(item, panel, wide: true);
        // order and disabled are replaced on every refill; Save and Move work on the current ones.
        var order = new List<string>();
        var disabled = new HashSet<string>();
        refill = () =>
        {
            list.Children.Clear();
            var present = Directory.Exists(ModsDir)
                ? Directory.EnumerateDirectories(ModsDir).Where(IsMod).Select(Path.GetFileName)
                    .OfType<string>().OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();
            var config = ReadJson(ModsConfig);
            // Saved order first, then new mods alphabetically, keeping only folders still present:
            // saved b, a with folders a, b, c gives b, a, c, and a saved name with no folder drops
            // out.
            order = Strings(config["order"]).Concat(present).Distinct().Where(present.Contains).ToList();
            disabled = Strings(config["disabled"]).ToHashSet();
            pathText.Text = ModsDir + (order.Count == 0 ? " — " + M("no_mods") : "");
            for (int i = 0; i < order.Count; i++)
            {
                string name = order[i];
                // Copied per row so each button's closure keeps its own position.
                int index = i;
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var arrows = new StackPanel { Orientation = Orientation.Horizontal };
                DockPanel.SetDock(arrows, Dock.Right);
                var earlier = new Button { Content = "↑", Width = 32, ToolTip = M("earlier"), IsEnabled = index > 0 };
                var later = new Button { Content = "↓", Width = 32, ToolTip = M("later"),
                    Margin = new Thickness(6, 0, 0, 0), IsEnabled = index < order.Count - 1 };
                arrows.Children.Add(earlier);
                arrows.Children.Add(later);
                row.Children.Add(arrows);
                var enabled = new CheckBox { Content = name, IsChecked = !disabled.Contains(name),
                    VerticalAlignment = VerticalAlignment.Center };
                row.Children.Add(enabled);
                enabled.Click += (_, _) =>
                {
                    // A click updates the in-memory set and writes mods.json at once without
                    // rebuilding the list.
                    if (enabled.IsChecked == true) disabled.Remove(name); else disabled.Add(name);
                    Save();
                };
                earlier.Click += (_, _) => Move(index, -1);
                later.Click += (_, _) => Move(index, 1);
                list.Children.Add(row);
            }
        };
        // Writes the current order and, of the disabled names, only those still in it, so entries
        // for removed mods vanish at the next save.
        void Save()
        {
            WriteJson(ModsConfig, new JsonObject
            {
                ["order"] = new JsonArray(order.Select(n => (JsonNode?)JsonValue.Create(n)).ToArray()),
                ["disabled"] = new JsonArray(order.Where(disabled.Contains).Select(n => (JsonNode?)JsonValue.Create(n)).ToArray()),
            });
        }
        // Swaps the row with its neighbour, saves and rebuilds, so arrow states and captured
        // indexes match the new order; a move past either end does nothing.
        void Move(int index, int direction)
        {
            int target = index + direction;
            if (target < 0 || target >= order.Count)
                return;
            (order[index], order[target]) = (order[target], order[index]);
            Save();
            refill!();
        }
        refill();
        return box;
    }

    // The XML patches in the folder, minus the port's own file.
    static List<(string key, bool fallback, string title, string file, string author, string note)> ExternalPatches(string folder)
    {
        // Collects patch entries from each .xml in the folder in ordinal name order, skipping the
        // port's own patch file by full path and any file that fails to parse.
        var result = new List<(string, bool, string, string, string, string)>();
        if (!Directory.Exists(folder))
            return result;
        string ownFile = Path.GetFullPath(Path.Combine(Store.PackageDir, "patches", "Bloodborne.xml"));
        foreach (string file in Directory.EnumerateFiles(folder, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
        {
            if (string.Equals(Path.GetFullPath(file), ownFile, StringComparison.OrdinalIgnoreCase))
                continue;
            System.Xml.Linq.XDocument document;
            try { document = System.Xml.Linq.XDocument.Load(file); }
            catch (Exception) { continue; }
            // A file whose ID elements share no value with the serial set is skipped; a file
            // without ID elements is kept.
            var serials = document.Descendants("ID").Select(e => e.Value.Trim()).Where(v => v.Length > 0).ToHashSet();
            if (serials.Count > 0 && !serials.Overlaps(BloodborneIds))
                continue;
            foreach (var patch in document.Descendants("Metadata"))
            {
                // Only Metadata with AppVer exactly 01.09 is listed, and an AppElf other than
                // eboot.bin excludes it; a missing AppElf passes.
                if ((string?)patch.Attribute("AppVer") != "01.09")
                    continue;
                if ((string?)patch.Attribute("AppElf") is string elf && elf != "eboot.bin")
                    continue;
                string name = (string?)patch.Attribute("Name") ?? "";
                // The key is file name and patch name joined by a slash, such as fps.xml/Unlock;
                // isEnabled=true sets the default state, and a literal backslash-n in Note becomes
                // a line break.
                result.Add((Path.GetFileName(file) + "/" + name,
                    string.Equals((string?)patch.Attribute("isEnabled"), "true", StringComparison.OrdinalIgnoreCase),
                    name, Path.GetFileName(file), (string?)patch.Attribute("Author") ?? "",
                    ((string?)patch.Attribute("Note") ?? "").Replace("\\n", "\n")));
            }
        }
        return result;
    }

    /// <summary>
    /// Lists patches with checkboxes. patches.json records only departures from each patch's
    /// default: enabled holds keys turned on that default off, disabled holds keys turned off that
    /// default on.
    /// </summary>
    Border PatchesCard(JsonObject item)
    {
        var list = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        Action? refill = null;
        var (line, pathText) = FolderLine("patches_dir", () => PatchesDir, () => refill?.Invoke());
        var panel = new StackPanel();
        panel.Children.Add(line);
        panel.Children.Add(list);
        var (box, _) = Card(item, panel, wide: true);
        refill = () =>
        {
            list.Children.Clear();
            var found = ExternalPatches(PatchesDir);
            var config = ReadJson(PatchesConfig);
            var enabled = Strings(config["enabled"]).ToHashSet();
            var off = Strings(config["disabled"]).ToHashSet();
            pathText.Text = PatchesDir + (found.Count == 0 ? " — " + M("no_patches") : "");
            foreach (var (key, fallback, title, file, author, note) in found)
            {
                // A default-on patch is on unless listed as disabled; a default-off patch is on
                // only when listed as enabled.
                bool wanted = enabled.Contains(key) || (fallback && !off.Contains(key));
                var label = new StackPanel();
                label.Children.Add(new TextBlock { Text = title.Length > 0 ? title : key, TextWrapping = TextWrapping.Wrap });
                string detail = file + (author.Length > 0 ? " · " + string.Format(M("author"), author) : "");
                label.Children.Add(new TextBlock { Text = detail, FontSize = 11, Opacity = 0.7 });
                var check = new CheckBox { Content = label, IsChecked = wanted, Margin = new Thickness(0, 3, 0, 3) };
                if (note.Length > 0)
                    check.ToolTip = note;
                check.Click += (_, _) =>
                {
                    // Rereads patches.json on each click instead of the sets from refill, removes
                    // the key from both lists and adds it back only where the new state differs
                    // from the default: turning off a default-on patch adds it to disabled, and
                    // turning it on again leaves it in neither.
                    var current = ReadJson(PatchesConfig);
                    var on = Strings(current["enabled"]).ToHashSet();
                    var none = Strings(current["disabled"]).ToHashSet();
                    on.Remove(key); none.Remove(key);
                    if (check.IsChecked == true && !fallback) on.Add(key);
                    if (check.IsChecked != true && fallback) none.Add(key);
                    // Keys are written in ordinal order, so the file's content depends only on the
                    // sets.
                    WriteJson(PatchesConfig, new JsonObject
                    {
                        ["enabled"] = new JsonArray(on.Order(StringComparer.Ordinal).Select(k => (JsonNode?)JsonValue.Create(k)).ToArray()),
                        ["disabled"] = new JsonArray(none.Order(StringComparer.Ordinal).Select(k => (JsonNode?)JsonValue.Create(k)).ToArray()),
                    });
                };
                list.Children.Add(check);
            }
        };
        refill();
        return box;
    }

    #endregion

    #region Online play

    /// <summary>
    /// Online text; keys must exist in OnlineTexts.
    /// </summary>
    string O(string key) => Translated(key, OnlineTexts[key].Ru, OnlineTexts[key].En);

    /// <summary>
    /// Runs scripts\online.py through bbport-run.exe --run-script with args and extra environment,
    /// reporting each stdout and stderr line and the exit code on the UI thread. Returns null when
    /// the runner is missing or cannot start; then no exited callback comes.
    /// </summary>
    Process? RunOnlineScript(IEnumerable<string> args, Dictionary<string, string> environment,
        Action<string> output, Action<string> error, Action<int> exited)
    {
        string runner = Path.Combine(Store.PackageDir, "bbport-run.exe");
        if (!File.Exists(runner))
        {
            MessageBox.Show(this, T("no_runner"), "Bloodborne", MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
        var startInfo = new ProcessStartInfo(runner)
        {
            WorkingDirectory = Store.PackageDir, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false),
        };
        startInfo.ArgumentList.Add("--run-script");
        startInfo.ArgumentList.Add(Path.Combine(Store.PackageDir, "scripts", "online.py"));
        foreach (string arg in args)
            startInfo.ArgumentList.Add(arg);
        startInfo.Environment["PYTHONIOENCODING"] = "utf-8";
        // PYTHONUNBUFFERED makes lines arrive as printed, so a sign-in code can show while the
        // script is still waiting.
        startInfo.Environment["PYTHONUNBUFFERED"] = "1";
        // Extra variables are set after the defaults, so a caller can override them.
        foreach (var (key, value) in environment)
            startInfo.Environment[key] = value;
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, line) =>
        {
            if (line.Data is { } text)
                Dispatcher.BeginInvoke(() => output(text));
        };
        process.ErrorDataReceived += (_, line) =>
        {
            if (line.Data is { } text)
                Dispatcher.BeginInvoke(() => error(text));
        };
        // WaitForExit() without a timeout also waits for the redirected streams to drain, so every
        // line callback is queued before exited; disposal then happens on the UI thread after
        // those callbacks.
        process.Exited += (_, _) =>
        {
            process.WaitForExit();
            int code = process.ExitCode;
            Dispatcher.BeginInvoke(() => { process.Dispose(); exited(code); });
        };
        try { process.Start(); }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, "Bloodborne", MessageBoxButton.OK, MessageBoxImage.Error); return null; }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// Sign-in state lives in Settings as thd_online_id and thd_token. The button signs in, cancels
    /// a running sign-in, or signs out by clearing both values.
    /// </summary>
    Border ThdAccountCard(JsonObject item)
    {
        var button = new Button { Padding = new Thickness(12, 4, 12, 4), MinWidth = 160 };
        var (box, note) = Card(item, button);

        // While a sign-in runs only the button label changes, so the note keeps the code
        // instructions.
        void ShowState()
        {
            string userId = store.Settings["thd_online_id"]?.ToString() ?? "";
            string token = store.Settings["thd_token"]?.ToString() ?? "";
            if (onlineTool is not null)
            {
                button.Content = O("thd_cancel");
                return;
            }
            bool online = userId.Length > 0 && token.Length > 0;
            button.Content = online ? O("thd_sign_out") : O("thd_sign_in");
            ShowNote(note, online ? string.Format(O("thd_signed_in"), userId) : O("thd_signed_out"));
        }

        button.Click += (_, _) =>
        {
            if (onlineTool is not null)
            {
                try { onlineTool.Kill(true); } catch (Exception) { }
                return;
            }
            // Signing out clears both values and saves at once.
            bool online = (store.Settings["thd_token"]?.ToString() ?? "").Length > 0;
            if (online)
            {
                store.Settings["thd_online_id"] = "";
                store.Settings["thd_token"] = "";
                store.Save();
                ShowState();
                return;
            }
            var lines = new List<string>();
            string problem = "";
            ShowNote(note, O("thd_waiting"));
            // The script's stdout lines are collected as results; stderr carries either the Open
            // page and enter code prompt or error text, the last non-empty such line kept as
            // problem.
            onlineTool = RunOnlineScript(["thd-signin"],
                new Dictionary<string, string> { ["BB_COMMUNITY_SERVER"] = store.Get("thd_server") },
                line => lines.Add(line.Trim()),
                line =>
                {
                    // The page and the code must each be one token without spaces; a line such as
                    // Open page and enter ABCD-1234 puts ABCD-1234 on the clipboard and in the
                    // note.
                    var match = System.Text.RegularExpressions.Regex.Match(line, @"^Open (\S+) and enter (\S+)");
                    if (!match.Success)
                    {
                        if (line.Trim().Length > 0)
                            problem = line.Trim();
                        return;
                    }
                    string page = match.Groups[1].Value, code = match.Groups[2].Value;
                    ShowNote(note, string.Format(O("thd_code"), code, page));
                    try { Clipboard.SetText(code); } catch (Exception) { }
                    // Only a web page is handed to the shell.
                    if (Uri.TryCreate(page, UriKind.Absolute, out var uri)
                        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); } catch (Exception) { }
                },
                code =>
                {
                    // On exit code 0 with at least two non-empty stdout lines, the second last is
                    // the id and the last the token: lines A, B, C store B and C. Otherwise the
                    // state is shown again, plus the last error if there was one.
                    onlineTool = null;
                    var results = lines.Where(line => line.Length > 0).ToList();
                    if (code == 0 && results.Count >= 2)
                    {
                        store.Settings["thd_online_id"] = results[^2];
                        store.Settings["thd_token"] = results[^1];
                        store.Save();
                        ShowState();
                        return;
                    }
                    ShowState();
                    if (problem.Length > 0)
                        ShowNote(note, string.Format(O("thd_failed"), problem));
                });
            // Runs once RunOnlineScript has returned: Cancel if the script started, the sign-in
            // label again if it returned null.
            ShowState();
        };
        ShowState();
        return box;
    }

    /// <summary>
    /// Runs the online check script and lists one line per reachability report. online_pool
    /// huntersdream uses thd-check with only the community server; other pools use check with three
    /// server settings.
    /// </summary>
    Border OnlineTestCard(JsonObject item)
    {
        var button = new Button { Content = O("check"), Padding = new Thickness(12, 4, 12, 4), MinWidth = 120 };
        var (box, note) = Card(item, button);
        button.Click += (_, _) =>
        {
            bool thd = store.Get("online_pool") == "huntersdream";
            var environment = thd
                ? new Dictionary<string, string> { ["BB_COMMUNITY_SERVER"] = store.Get("thd_server") }
                : new Dictionary<string, string>
                {
                    ["BB_SHADNET_SERVER"] = store.Get("online_server"), ["BB_SHADNET_WEBAPI"] = store.Get("online_webapi"),
                    ["BB_COMMUNITY_SERVER"] = store.Get("online_community"),
                };
            var names = new Dictionary<string, string> { ["game"] = O("check_game"), ["shadnet"] = O("check_shadnet"),
                ["webapi"] = O("check_webapi"), ["service"] = O("check_service") };
            var results = new List<string>();
            // The button stays disabled until the exited callback or the null return below calls
            // ready, so this button cannot start a second check meanwhile.
            button.IsEnabled = false;
            button.Content = O("checking");
            ShowNote(note, "");
            void ready()
            {
                button.IsEnabled = true;
                button.Content = O("check");
            }
            if (RunOnlineScript([thd ? "thd-check" : "check"], environment, line =>
            {
                // Example: service: host:9000: not reachable timed out shows ⚠ Co-op service:
                // host:9000 — not reachable (timed out). Unknown names are shown as given, and
                // lines that don't match are ignored.
                var match = System.Text.RegularExpressions.Regex.Match(line,
                    @"^(\w+): (\S+): (not reachable|reachable)\s*(.*)$");
                if (!match.Success)
                    return;
                string shown = names.GetValueOrDefault(match.Groups[1].Value, match.Groups[1].Value);
                bool ok = match.Groups[3].Value == "reachable";
                string reason = match.Groups[4].Value.Trim();
                results.Add($"{(ok ? "✔" : "⚠")} {shown}: {match.Groups[2].Value} — {(ok ? O("reachable") : O("not_reachable") + (reason.Length > 0 ? $" ({reason})" : ""))}");
                ShowNote(note, string.Join("\n", results));
            }, line => { }, _ => ready()) is null)
            {
                // No runner, or it failed to start: no exit will come.
                ready();
            }
        };
        return box;
    }

    #endregion

    #region Trophies

    /// <summary>
    /// Trophy text; keys must exist in TrophyTexts.
    /// </summary>
    string TT(string key) => Translated(key, TrophyTexts[key].Ru, TrophyTexts[key].En);

    /// <summary>
    /// A minimal item for Card with texts under the current language only, so S finds them
    /// directly.
    /// </summary>
    JsonObject TrophyItem(string title, string description = "") => new()
    {
        ["title"] = new JsonObject { [language] = title },
        ["description"] = new JsonObject { [language] = description },
    };

    /// <summary>
    /// Same default as elsewhere: user_dir, or user under DataDir when empty.
    /// </summary>
    string TrophyUserDir()
    {
        string saved = store.Get("user_dir");
        return saved.Length > 0 ? saved : Path.Combine(Store.DataDir, "user");
    }

    // The trophy folder: the game's own NP communication ID, else the newest
    // one with a record.
    (List<TrophyEntry> Entries, bool Named) LoadTrophies()
    {
        // Combines three sources: earn times from trophies.jsonl, earned ids from the chosen
        // folder's unlocked.txt, and names from its TROP XML. Without names, the earned ids alone
        // become unnamed entries, and Named reports which case holds.
        string user = TrophyUserDir();
        var times = new Dictionary<int, string>();
        try
        {
            // One JSON object per line; unparsable lines are skipped, and a missing file leaves
            // times empty.
            foreach (string line in File.ReadAllLines(Path.Combine(user, "trophies.jsonl")))
            {
                try
                {
                    var node = JsonNode.Parse(line);
                    // Per id the ordinally smaller unlocked_at is kept, which is the earlier one
                    // when both stamps share a fixed-width format.
                    if ((int?)node?["trophy_id"] is int id && (string?)node!["unlocked_at"] is { } stamp
                        && (!times.TryGetValue(id, out var kept) || string.CompareOrdinal(stamp, kept) < 0))
                        times[id] = stamp;
                }
                catch (Exception) { }
            }
        }
        catch (IOException) { }

        string? folder = null;
        string folders = Path.Combine(user, "trophy");
        if (Directory.Exists(folders))
        {
            // Only folders with unlocked.txt or TROP.XML count; the TrophyNpId folder wins, else
            // the most recently written one.
            var sets = Directory.GetDirectories(folders)
                .Where(d => File.Exists(Path.Combine(d, "unlocked.txt")) || File.Exists(Path.Combine(d, "TROP.XML"))).ToList();
            folder = sets.FirstOrDefault(d => Path.GetFileName(d) == TrophyNpId)
                ?? sets.OrderByDescending(Directory.GetLastWriteTimeUtc).FirstOrDefault();
        }

        // Ids with an earn time count as earned even when unlocked.txt lacks them.
        var got = new HashSet<int>(times.Keys);
        if (folder is not null)
        {
            try
            {
                // Ids without an earn time still count as earned.
                foreach (string line in File.ReadAllLines(Path.Combine(folder, "unlocked.txt")))
                    if (int.TryParse(line.Trim(), out var id))
                        got.Add(id);
            }
            catch (IOException) { }
        }
        var entries = new List<(int Id, char Grade, bool Hidden, string Name, string Detail)>();
        if (folder is not null)
        {
            // The game's language index picks TROP_XX.XML; TROP.XML is the fallback.
            int languageIndex = int.TryParse(store.Get("language"), out var value) ? value : 1;
            foreach (string file in new[] { $"TROP_{languageIndex:00}.XML", "TROP.XML" })
            {
                entries = ParseTrophyXml(Path.Combine(folder, file));
                if (entries.Count > 0)
                    break;
            }
        }
        bool named = entries.Count > 0;
        if (!named)
            entries = got.OrderBy(id => id).Select(id => (id, '?', false, "", "")).ToList();
        return (entries.Select(t =>
        {
            // The icon path uses the id with three digits, id 7 giving TROP007.PNG; a missing file
            // leaves Icon null.
            string? icon = folder is null ? null : Path.Combine(folder, $"TROP{t.Id:000}.PNG");
            return new TrophyEntry(t.Id, t.Grade, t.Hidden, t.Name, t.Detail, got.Contains(t.Id),
                times.GetValueOrDefault(t.Id), icon is not null && File.Exists(icon) ? icon : null);
        }).ToList(), named);
    }

    // One <trophy> per entry, with its <name> and <detail>.
    static List<(int Id, char Grade, bool Hidden, string Name, string Detail)> ParseTrophyXml(string path)
    {
        // Parses only the text from the first trophyconf start tag to the last closing tag,
        // ignoring anything around it. Any failure empties the result, so a broken file reads like
        // a missing one and the next file is tried.
        var trophies = new List<(int, char, bool, string, string)>();
        try
        {
            string text = File.ReadAllText(path);
            int start = text.IndexOf("<trophyconf", StringComparison.Ordinal);
            int end = text.LastIndexOf("</trophyconf>", StringComparison.Ordinal);
            if (start < 0 || end < start)
                return trophies;
            foreach (var element in System.Xml.Linq.XElement.Parse(text[start..(end + "</trophyconf>".Length)]).Descendants("trophy"))
            {
                if (!int.TryParse((string?)element.Attribute("id"), out int id))
                    continue;
                // The first letter of ttype is the grade, ? when absent or empty; hidden is true
                // only for the exact text yes.
                string type = (string?)element.Attribute("ttype") ?? "?";
                trophies.Add((id, type.Length > 0 ? type[0] : '?',
                    (string?)element.Attribute("hidden") == "yes",
                    ((string?)element.Element("name") ?? "").Trim(),
                    ((string?)element.Element("detail") ?? "").Trim()));
            }
        }
        catch (Exception) { trophies.Clear(); }
        return trophies;
    }

    /// <summary>
    /// One trophy as shown: Unlocked merges both sources, Time is the earn stamp if known, and Icon
    /// is a path that existed at load.
    /// </summary>
    sealed record TrophyEntry(int Id, char Grade, bool Hidden, string Name, string Detail, bool Unlocked, string? Time, string? Icon);

    /// <summary>
    /// Builds the trophy view in the same card area as schema sections, clearing switches and
    /// dependents so entries left from the last section do nothing here.
    /// </summary>
    void BuildTrophies()
    {
        Items.Children.Clear();
        switches.Clear();
        dependents.Clear();
        SectionTitle.Text = TT("trophies");
        SectionDescription.Text = TT("trophies_description");

        var key = new PasswordBox { Password = store.Get("trophy_key"), Width = 320 };
        var (keyBox, keyNote) = Card(TrophyItem(TT("key"), TT("key_description")), key);
        // Each change stores the trimmed key and warns unless it is empty or exactly 32 hex
        // digits; the value is stored even when it fails the check.
        void Check()
        {
            string value = key.Password.Trim();
            store.Set("trophy_key", value);
            ShowNote(keyNote, value.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(value, "^[0-9A-Fa-f]{32}$")
                ? TT("key_bad") : "");
        }
        key.PasswordChanged += (_, _) => Check();
        Check();
        Items.Children.Add(keyBox);

        var (list, named) = LoadTrophies();
        Items.Children.Add(Heading(TT("progress")));
        // With no trophies at all, one card explains when they appear and nothing more is built.
        if (list.Count == 0)
        {
            Items.Children.Add(Card(TrophyItem(TT("none"), TT("none_description")), new Border()).Box);
            return;
        }
        int earned = list.Count(t => t.Unlocked);
        if (named)
        {
            // Summary per grade in P, G, S, B order for grades present only, such as Gold: 3/10,
            // Bronze: 20/30.
            string split = string.Join(", ", "PGSB".Where(g => list.Any(t => t.Grade == g))
                .Select(g => $"{TT(g.ToString())}: {list.Count(t => t.Grade == g && t.Unlocked)}/{list.Count(t => t.Grade == g)}"));
            var bar = new ProgressBar { Minimum = 0, Maximum = list.Count, Value = earned, Width = 200, Height = 6 };
            Items.Children.Add(Card(TrophyItem(string.Format(TT("got_of"), earned, list.Count), split), bar).Box);
        }
        else
        {
            // Without names only the earned count and a hint to enter the key appear.
            Items.Children.Add(Card(TrophyItem(string.Format(TT("got"), earned), ""), new Border()).Box);
            Items.Children.Add(Card(TrophyItem(TT("unnamed"), TT("unnamed_description")), new Border()).Box);
        }

        Items.Children.Add(Heading(TT("trophies")));
        foreach (var trophy in list)
            Items.Children.Add(TrophyCard(trophy, named));
    }

    TextBlock Heading(string text) => new()
    {
        Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(2, 22, 0, 8),
    };

    /// <summary>
    /// One trophy row: icon, title and description, then grade and earn time on the right; unearned
    /// rows are drawn at 55% opacity.
    /// </summary>
    Border TrophyCard(TrophyEntry trophy, bool named)
    {
        // A hidden trophy is masked only until it is earned.
        bool hidden = trophy.Hidden && !trophy.Unlocked;
        // Unnamed lists always show the number; named ones show the hidden mask, the name, or the
        // number when the name is empty.
        string title = !named ? string.Format(TT("number"), trophy.Id)
            : hidden ? TT("hidden")
            : trophy.Name.Length > 0 ? trophy.Name : string.Format(TT("number"), trophy.Id);
        string description = hidden ? TT("hidden_description") : trophy.Detail;

        FrameworkElement image;
        if (trophy.Icon is { } path && !hidden)
        {
            // Decoded at 96 pixels wide for a 48-pixel image, and with OnLoad caching the whole
            // image is read at EndInit.
            var icon = new System.Windows.Media.Imaging.BitmapImage();
            icon.BeginInit();
            icon.UriSource = new Uri(path);
            icon.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            icon.DecodePixelWidth = 96;
            icon.EndInit();
            image = new Image { Source = icon, Width = 48, Height = 48 };
        }
        else
            image = new TextBlock
            {
                Text = "\uE734", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 32, Width = 48, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
        image.Margin = new Thickness(0, 0, 14, 0);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontSize = 14, TextWrapping = TextWrapping.Wrap });
        if (description.Length > 0)
            text.Children.Add(new TextBlock
            {
                Text = description, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Opacity = 0.72, Margin = new Thickness(0, 2, 0, 0),
            });

        var note = new List<string>();
        // Grade ? is not a key of TrophyTexts, so unknown grades add no label.
        if (TrophyTexts.ContainsKey(trophy.Grade.ToString()))
            note.Add(TT(trophy.Grade.ToString()));
        // Earned trophies show the stamp through LocalTime, converted from UTC to local dd.MM.yyyy
        // HH:mm or shown raw if unparsable, or Earned when no time is known.
        if (trophy.Unlocked)
            note.Add(trophy.Time is { } stamp ? LocalTime(stamp) : TT("earned"));

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(text, 1);
        var details = new TextBlock
        {
            Text = string.Join("\n", note), FontSize = 12, Opacity = 0.72,
            TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        Grid.SetColumn(details, 2);
        grid.Children.Add(image);
        grid.Children.Add(text);
        grid.Children.Add(details);

        var box = new Border
        {
            Child = grid, Padding = new Thickness(16, 10, 16, 10), Margin = new Thickness(0, 0, 0, 4),
            CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
            Opacity = trophy.Unlocked ? 1 : 0.55,
        };
        box.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        box.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        return box;
    }

    // A UTC stamp shown in local time.
    static string LocalTime(string stamp) => DateTime.TryParse(stamp, CultureInfo.InvariantCulture,
        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time)
        ? time.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) : stamp;

    #endregion
}
