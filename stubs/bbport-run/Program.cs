// STAND-IN for the port's bbport-run.exe, which starts the game and runs the
// port's scripts. The game, the extraction of AMD's model assets and The Hunter's
// Dream sign-in service are not rebuilt: this does what the launcher's calls need,
// from the settings the launcher saved (read through the launcher's own Store).

using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using BbportLauncher;

switch (args)
{
    case ["--play"]:
        return Play();
    case ["--build-fsr411", .. var files] when files.Length is 1 or 2:
        return BuildFsr411(files);
    case ["--run-script", _, "check"]:
        await Check("shadnet", "BB_SHADNET_SERVER");
        await Check("webapi", "BB_SHADNET_WEBAPI");
        await Check("service", "BB_COMMUNITY_SERVER");
        return 0;
    case ["--run-script", _, "thd-check"]:
        await Check("service", "BB_COMMUNITY_SERVER");
        return 0;
    case ["--run-script", _, "thd-signin"]:
        return ThdSignIn();
    default:
        Console.Error.WriteLine("usage: bbport-run --play | --build-fsr411 FILE [FILE] | --run-script SCRIPT check|thd-check|thd-signin");
        return 2;
}

static int Play()
{
    var store = new Store();
    string dir = store.Get("game_dir");
    string eboot = Path.Combine(dir, "eboot.bin");
    if (dir.Length == 0 || !File.Exists(eboot))
    {
        Console.Error.WriteLine($"no eboot.bin in the game folder '{dir}'");
        return 1;
    }
    Console.WriteLine($"would start {eboot}");
    foreach (var item in store.Items.Where(item => (string?)item["store"] == "ini"))
        Console.WriteLine($"{item["key"]}={store.Get((string)item["key"]!)}");
    return 0;
}

static int BuildFsr411(string[] files)
{
    var manifest = new JsonArray();
    foreach (string file in files)
    {
        Console.WriteLine($"reading {file}");
        if (!File.Exists(file))
        {
            Console.Error.WriteLine($"no such file: {file}");
            return 1;
        }
        manifest.Add(new JsonObject { ["file"] = Path.GetFileName(file), ["size"] = new FileInfo(file).Length });
    }
    string set = Directory.CreateDirectory(Path.Combine(Store.DataDir, "fsr4_411")).FullName;
    string path = Path.Combine(set, "manifest.json");
    File.WriteAllText(path, new JsonObject { ["files"] = manifest }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    Console.WriteLine($"wrote {path}");
    return 0;
}

// One line in the form the online check card parses.
static async Task Check(string name, string variable)
{
    string address = Environment.GetEnvironmentVariable(variable) ?? "";
    if (address.Length == 0)
    {
        Console.WriteLine($"{name}: -: not reachable no address");
        return;
    }
    string? reason = null;
    // An http or https URL with its default port, else host:port.
    string host = "";
    int port = 0;
    if (Uri.TryCreate(address, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        (host, port) = (uri.Host, uri.Port);
    else if (address.LastIndexOf(':') is var split and > 0 && int.TryParse(address[(split + 1)..], out port))
        host = address[..split].Trim('[', ']');
    else
        reason = "no port";
    if (reason is null)
    {
        using var client = new TcpClient();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try { await client.ConnectAsync(host, port, timeout.Token); }
        catch (OperationCanceledException) { reason = "timed out"; }
        catch (Exception exception) { reason = exception.Message; }
    }
    Console.WriteLine(reason is null ? $"{name}: {address}: reachable" : $"{name}: {address}: not reachable {reason}");
}

static int ThdSignIn()
{
    string server = Environment.GetEnvironmentVariable("BB_COMMUNITY_SERVER") ?? "";
    string page = server.Length == 0 ? "-" : server.Contains("://") ? server : "https://" + server;
    string code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
    Console.Error.WriteLine($"Open {page} and enter {code}");
    Console.Error.WriteLine("sign-in needs The Hunter's Dream service, which this stand-in does not include");
    return 1;
}
