// settings.json / bbport.ini round-trip with the game-side menu.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BbportLauncher;

/// <summary>
/// Keeps two backing stores behind one string-valued API: schema items whose "store" is "ini" live
/// in the ini dictionary, and every other key, including unknown ones, lives in the Settings JSON
/// object.
/// </summary>
public sealed class Store
{
    public static readonly string PackageDir;
    public static readonly string DataDir;
    public static readonly string ConfigFile;
    public static readonly string IniFile;

    public JsonObject Schema { get; }
    public JsonObject Settings { get; private set; } = new();

    /// <summary>
    /// Parsed bbport.ini pairs; iniChanged records keys edited since the last Load or save, so
    /// SaveIni rewrites only those lines.
    /// </summary>
    private readonly Dictionary<string, string> ini = new(StringComparer.Ordinal);
    private readonly HashSet<string> iniChanged = new(StringComparer.Ordinal);

    static Store()
    {
        PackageDir = AppContext.BaseDirectory.TrimEnd('\\', '/');
        var data = Environment.GetEnvironmentVariable("BB_DATA_DIR");
        // An unset or empty BB_DATA_DIR falls back to the package directory.
        DataDir = data is { Length: > 0 } ? data : PackageDir;
        ConfigFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "bbport-launcher", "settings.json");
        IniFile = Path.Combine(DataDir, "bbport.ini");
    }

    public Store()
    {
        using var stream = typeof(Store).Assembly.GetManifestResourceStream("settings_schema.json")
            ?? throw new InvalidOperationException("settings_schema.json is not embedded");
        Schema = JsonNode.Parse(stream)!.AsObject();
        Load();
    }

    public void Load()
    {
        try
        {
            // A missing file, invalid JSON, a JSON null or a non-object root all leave Settings as
            // an empty object.
            Settings = JsonNode.Parse(File.ReadAllText(ConfigFile, Encoding.UTF8))?.AsObject() ?? new();
        }
        catch (Exception)
        {
            Settings = new();
        }
        // Clearing both collections discards unsaved ini edits on reload.
        ini.Clear();
        iniChanged.Clear();
        try
        {
            foreach (var line in File.ReadAllLines(IniFile, Encoding.UTF8))
            {
                // The key is the text before the first '=' and the value is everything after it,
                // so "a=b=c" gives key "a" and value "b=c"; comment lines and lines without a key
                // are ignored.
                var split = line.IndexOf('=');
                if (split > 0 && !line.TrimStart().StartsWith('#'))
                    ini[line[..split].Trim()] = line[(split + 1)..].Trim();
            }
        }
        catch (IOException) { }
    }

    public IEnumerable<JsonObject> Items =>
        Schema["sections"]!.AsArray().SelectMany(section => section!["items"]!.AsArray()).Select(item => item!.AsObject()).Where(OnWindows);

    /// <summary>
    /// An item with no "platforms" array counts as available everywhere.
    /// </summary>
    public static bool OnWindows(JsonObject item) => item["platforms"] is not JsonArray platforms
        || platforms.Any(p => (string?)p == "windows");

    /// <summary>
    /// Returns null for keys absent from the schema or filtered out by platform.
    /// </summary>
    public JsonObject? Item(string key) => Items.FirstOrDefault(item => (string?)item["key"] == key);

    /// <summary>
    /// Returns the text form the UI uses: booleans become "1" or "0", and numbers go through double
    /// with invariant culture, so 3 gives "3" and 0.5 gives "0.5".
    /// </summary>
    public string Get(string key)
    {
        var item = Item(key);
        if ((string?)item?["store"] is "ini")
            return ini.TryGetValue(key, out var value) ? value : DefaultText(item, key);
        var node = Settings[key];
        return node is null ? DefaultText(item, key) : node.GetValueKind() switch {
            JsonValueKind.True => "1",
            JsonValueKind.False => "0",
            JsonValueKind.Number => node.Deserialize<double>().ToString(CultureInfo.InvariantCulture),
            _ => node.ToString()
        };
    }

    // Raised with the key after every Set call.
    public event Action<string>? Changed;

    public void Set(string key, string value)
    {
        SetValue(key, value);
        Changed?.Invoke(key);
    }

    /// <summary>
    /// Shared by Set and Save; Save uses it to fill defaults without raising Changed.
    /// </summary>
    private void SetValue(string key, string value)
    {
        var item = Item(key);
        if ((string?)item?["store"] is "ini")
        {
            // A value equal to the effective one is still recorded when the key is not yet in the
            // file, so an explicitly chosen default gets written out.
            if (Get(key) != value || !ini.ContainsKey(key))
            {
                ini[key] = value;
                iniChanged.Add(key);
            }
            return;
        }
        // "bool" is true only for "1", an unparsable "int" becomes 0, and any other type,
        // including float, is stored as a JSON string.
        Settings[key] = (string?)item?["type"] switch {
            "bool" => JsonValue.Create(value == "1"),
            "int" => JsonValue.Create(int.TryParse(value, out var number) ? number : 0),
            _ => JsonValue.Create(value)
        };
    }

    public string GetIni(string key, string fallback) => ini.TryGetValue(key, out var value) ? value : fallback;

    public void SetIni(string key, string value)
    {
        // The "\0" fallback makes a missing key always count as a change.
        if (GetIni(key, "\0") != value)
        {
            ini[key] = value;
            iniChanged.Add(key);
        }
    }

    private static string DefaultText(JsonObject? item, string key)
    {
        // The language default is "8" for a Russian UI culture and "1" otherwise.
        if (key == "language")
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "8" : "1";
        var node = item?["default"];
        if (node is null) return "";
        return node.GetValueKind() switch {
            JsonValueKind.True => "1",
            JsonValueKind.False => "0",
            JsonValueKind.Number => (string?)item!["type"] == "float"
                ? node.GetValue<double>().ToString("0.00", CultureInfo.InvariantCulture)
                : node.GetValue<double>().ToString(CultureInfo.InvariantCulture),
            _ => node.ToString()
        };
    }

    public void Save()
    {
        // Write the current effective value for every setting, including keys the user never touched.
        foreach (var item in Items)
        {
            var key = (string)item["key"]!;
            var type = (string)item["type"]!;
            // Only items explicitly marked "settings" are filled in; items without a "store" field
            // are skipped here.
            if ((string?)item["store"] is "settings" && type != "special" && Settings[key] is null)
                SetValue(key, Get(key));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
        // Relaxed escaping keeps non-ASCII text readable; the file is written without a BOM.
        File.WriteAllText(ConfigFile, Settings.ToJsonString(new JsonSerializerOptions {
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }), new UTF8Encoding(false));
        SaveIni();
    }

    private void SaveIni()
    {
        // With no ini edits the file is left untouched.
        if (iniChanged.Count == 0) return;
        List<string> lines;
        try { lines = File.ReadAllLines(IniFile, Encoding.UTF8).ToList(); }
        catch (IOException) { lines = new() { "# bbport settings (in-game menu: Insert / L3+R3)" }; }
        var pending = new HashSet<string>(iniChanged, StringComparer.Ordinal);
        for (var i = 0; i < lines.Count; i++)
        {
            var split = lines[i].IndexOf('=');
            if (split <= 0 || lines[i].TrimStart().StartsWith('#')) continue;
            var key = lines[i][..split].Trim();
            // Only the first line for each key is rewritten, and it loses its original spacing;
            // later duplicates stay as they were.
            if (!pending.Remove(key)) continue;
            lines[i] = key + "=" + ini[key];
        }
        // Changed keys never seen in the file are appended at the end.
        lines.AddRange(iniChanged.Where(pending.Contains).Select(key => key + "=" + ini[key]));
        Directory.CreateDirectory(Path.GetDirectoryName(IniFile)!);
        // Lines are joined with LF and end with a trailing newline.
        File.WriteAllText(IniFile, string.Join("\n", lines) + "\n", new UTF8Encoding(false));
        iniChanged.Clear();
    }
}
