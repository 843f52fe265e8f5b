/*
 * Tests the launcher's Store against a throwaway folder under the temp directory. A module
 * initializer points BB_DATA_DIR and XDG_CONFIG_HOME there before any test runs, and each test's
 * constructor wipes the data and config folders, so every test starts with no ini and no settings
 * file. The tests check schema defaults, how values from Set and SetIni come back in a fresh
 * Store, what Save keeps in an existing ini, the Changed event, the schema's cross references, and
 * recovery from a broken or missing file.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Xunit;

namespace BbportLauncher.Tests;

// Store reads BB_DATA_DIR and the application-data folder once, in its static
// constructor: both point at a fresh folder before any test touches it.
static class Folders
{
    /// <summary>
    /// A new GUID per run keeps each run in its own folder, apart from other runs and from any real
    /// launcher data.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "bbport-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// ModuleInitializer runs when the test assembly loads, ahead of every test and so ahead of
    /// Store's first use; setting the variables inside a test would come too late.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("BB_DATA_DIR", Path.Combine(Root, "data"));
        // The application-data folder is only answered when it exists.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
    }
}

// One class: the tests share the two files and run one after another.
public class StoreTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test. The two
    /// StartsWith checks stop the deletes below unless Store's paths resolved under the temp root.
    /// </summary>
    public StoreTests()
    {
        Assert.StartsWith(Folders.Root, Store.IniFile);
        Assert.StartsWith(Folders.Root, Store.ConfigFile);
        foreach (var folder in new[] { Store.DataDir, Path.GetDirectoryName(Store.ConfigFile)! })
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
    }

    /// <summary>
    /// Restores the saved culture in finally, so a failing assertion inside action does not leave
    /// the culture changed for the tests that follow.
    /// </summary>
    static void WithUiCulture(string name, Action action)
    {
        var saved = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = new CultureInfo(name);
        try { action(); }
        finally { CultureInfo.CurrentUICulture = saved; }
    }

    [Fact]
    public void UntouchedKeysAnswerTheirSchemaDefaults()
    {
        var store = new Store();
        Assert.Equal("fsr3", store.Get("upscaler"));
        Assert.Equal("0.80", store.Get("sharpness"));
        WithUiCulture("ru-RU", () => Assert.Equal("8", store.Get("language")));
        WithUiCulture("en-US", () => Assert.Equal("1", store.Get("language")));
    }

    [Fact]
    public void SavedValuesReadBackInANewStore()
    {
        Directory.CreateDirectory(Store.DataDir);
        // Seeds the ini with a comment, a line the schema does not know and an upscaler line, so
        // the final check can show what Save keeps.
        File.WriteAllText(Store.IniFile, "# the game's own comment\nunknown_line=7\nupscaler=fsr3\n");
        var store = new Store();
        // The schema has no settings bool or int item: two are added for the test.
        var items = store.Schema["sections"]![0]!["items"]!.AsArray();
        items.Add(new JsonObject { ["key"] = "test_bool", ["type"] = "bool", ["store"] = "settings", ["default"] = false });
        items.Add(new JsonObject { ["key"] = "test_int", ["type"] = "int", ["store"] = "settings", ["default"] = 0 });
        store.Set("upscaler", "dlss");
        store.Set("fps_limit", "144");
        store.Set("test_bool", "1");
        store.Set("test_int", "42");
        // Set is visible to Get before anything is saved.
        Assert.Equal("42", store.Get("test_int"));
        store.Save();

        var again = new Store();
        Assert.Equal("dlss", again.Get("upscaler"));
        Assert.Equal("144", again.Get("fps_limit"));
        Assert.Equal("1", again.Get("test_bool"));
        Assert.Equal("42", again.Get("test_int"));

        // Save keeps the foreign lines in their order and rewrites upscaler where it stood. It
        // appends fps_limit, which was not in the file, at the end.
        Assert.Equal(new[] { "# the game's own comment", "unknown_line=7", "upscaler=dlss", "fps_limit=144" },
            File.ReadAllLines(Store.IniFile));
        var settings = JsonNode.Parse(File.ReadAllText(Store.ConfigFile))!.AsObject();
        // Items of type bool and int are written as a JSON true and a JSON number, not as the
        // strings passed to Set.
        Assert.Equal(System.Text.Json.JsonValueKind.True, settings["test_bool"]!.GetValueKind());
        Assert.Equal(System.Text.Json.JsonValueKind.Number, settings["test_int"]!.GetValueKind());
        // online_pool and thd_server were never set but are written with their defaults, while
        // game_dir, also unset, is left out.
        Assert.Equal("shadnet", (string?)settings["online_pool"]);
        Assert.Equal("", (string?)settings["thd_server"]);
        Assert.False(settings.ContainsKey("game_dir"));
    }

    [Fact]
    public void KeysOutsideTheSchemaRoundTripThroughTheIni()
    {
        var store = new Store();
        // With no such key in the ini, GetIni answers the fallback it is given.
        Assert.Equal("2", store.GetIni("frame_generation_multiplier", "2"));
        store.SetIni("frame_generation_multiplier", "3");
        store.Save();
        Assert.Equal("3", new Store().GetIni("frame_generation_multiplier", "2"));
    }

    [Fact]
    public void SetRaisesChangedWithTheKey()
    {
        var store = new Store();
        var seen = new List<string>();
        // Changed passes the key of each Set, in call order.
        store.Changed += seen.Add;
        store.Set("online_pool", "huntersdream");
        store.Set("sharpening", "0");
        Assert.Equal(new[] { "online_pool", "sharpening" }, seen);
    }

    [Fact]
    public void TheSchemaHoldsEveryKeyTheWindowReads()
    {
        var store = new Store();
        foreach (var key in new[] { "game_dir", "user_dir", "ui_language", "language", "aspect_ratio", "output_res",
            "frame_generation", "upscaler", "upscaler_files", "gpu", "display", "gamepad", "mods", "patches",
            "online_pool", "online_server", "online_webapi", "online_community", "thd_server", "thd_account", "online_test" })
            Assert.True(store.Item(key) is not null, key + " is not in the schema");
        var lists = store.Schema["lists"]!.AsObject();
        foreach (var item in store.Items.Where(item => item["choices_ref"] is not null))
            Assert.True(lists.ContainsKey((string)item["choices_ref"]!), (string?)item["choices_ref"]);
        // Skip(1) exempts the first ASPECTS entry. Each of the others must be a key of the OUTPUTS
        // object.
        Assert.All(lists["ASPECTS"]!.AsArray().Skip(1), aspect => Assert.NotNull(lists["OUTPUTS"]![(string)aspect!]));
    }

    [Fact]
    public void ABrokenSettingsFileLoadsAsEmptyAndAMissingIniIsCreated()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Store.ConfigFile)!);
        // Unparsable JSON must not make the constructor throw: Settings comes up empty, and Get
        // still answers schema defaults.
        File.WriteAllText(Store.ConfigFile, "{ not json");
        var store = new Store();
        Assert.Empty(store.Settings);
        Assert.Equal("shadnet", store.Get("online_pool"));

        store.Set("upscaler", "fsr4");
        store.Save();
        var lines = File.ReadAllLines(Store.IniFile);
        // With no ini on disk, Save creates one: a header comment line followed by only the
        // changed key.
        Assert.Equal(new[] { "# bbport settings (in-game menu: Insert / L3+R3)", "upscaler=fsr4" }, lines);
    }
}
