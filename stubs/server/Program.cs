// Stand-in for Mojang's servers (piston-meta.mojang.com, resources.download.minecraft.net,
// libraries.minecraft.net, incl. the Java runtime index) and the Mythos Edition API (editions.example).
// All content is generated deterministically in memory at start and served over HTTPS on 127.0.0.1:443.
// Usage: dotnet StandinServer.dll [runDir]   (runDir holds game/ classes and server.crt/server.key)
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

// Builds every served file in memory at startup (a client jar from the compiled classes under
// game/, asset indexes, library jars, version JSONs with their manifest, a Java runtime index, and
// an edition manifest with overlay zips), then serves them over HTTPS. Each Serve call hashes a
// body with SHA-1, puts that hash into the body's URL, and stores the body by URL path. The
// returned sha1, size and url then go into JSON built later, so anything referenced must be served
// before the file that refers to it.
var run = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "..");
var content = new Dictionary<string, (byte[] Body, string Type)>();
var jsonOpts = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
const string Meta = "https://piston-meta.mojang.com", Libs = "https://libraries.minecraft.net/", Ed = "https://editions.example";

string Sha1(byte[] b) => Convert.ToHexString(SHA1.HashData(b)).ToLowerInvariant();
byte[] Text(string s) => Encoding.UTF8.GetBytes(s);
byte[] Json(JsonNode n) => Text(n.ToJsonString(jsonOpts));

// serves body at the url ("{sha1}"/"{h2}" replaced by its hash / the hash's first 2 chars); returns {sha1, size, url}
JsonObject Serve(string url, byte[] body, string type = "application/octet-stream")
{
    var sha = Sha1(body);
    url = url.Replace("{sha1}", sha).Replace("{h2}", sha[..2]);
    content[new Uri(url).AbsolutePath] = (body, type);
    return new JsonObject { ["sha1"] = sha, ["size"] = body.Length, ["url"] = url };
}
JsonObject ServeJson(string url, JsonNode n) => Serve(url, Json(n), "application/json");

byte[] Zip(params (string Name, byte[] Data)[] entries)
{
    using var ms = new MemoryStream();
    using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        foreach (var (name, data) in entries)
        {
            var e = zip.CreateEntry(name);
            e.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
            using var s = e.Open();
            s.Write(data);
        }
    return ms.ToArray();
}

// ---- client jar: the compiled stand-in game
var game = Path.GetFullPath(Path.Combine(run, "game"));
var jarEntries = new List<(string, byte[])> { ("META-INF/MANIFEST.MF", Text("Manifest-Version: 1.0\n")) };
foreach (var f in Directory.GetFiles(game, "*.class", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
    jarEntries.Add((Path.GetRelativePath(game, f).Replace('\\', '/'), File.ReadAllBytes(f)));
jarEntries.Add(("standin/edition.txt", Text("Vanilla")));
jarEntries.Add(("standin/remove-me.txt", Text("removed by Mythos editions")));
var client = Serve(Meta + "/v1/objects/{sha1}/client.jar", Zip(jarEntries.ToArray()), "application/java-archive");

// ---- asset indexes
JsonObject AssetIndex(string id, JsonObject head, params (string Key, string Text)[] objs)
{
    var objects = new JsonObject();
    long total = 0;
    foreach (var (key, text) in objs)
    {
        var o = Serve("https://resources.download.minecraft.net/{h2}/{sha1}", Text(text));
        objects[key] = new JsonObject { ["hash"] = o["sha1"]!.DeepClone(), ["size"] = (int)o["size"]! };
        total += (int)o["size"]!;
    }
    head["objects"] = objects;
    var r = ServeJson(Meta + "/v1/packages/{sha1}/" + id + ".json", head);
    r["id"] = id;
    r["totalSize"] = total;
    return r;
}
var ai26 = AssetIndex("26", new JsonObject(),
    ("minecraft/lang/en_us.json", "stand-in asset minecraft/lang/en_us.json"),
    ("minecraft/sounds.json", "stand-in asset minecraft/sounds.json"),
    ("minecraft/sounds/standin/a.ogg", "stand-in asset minecraft/sounds/standin/shared.ogg"),
    ("minecraft/sounds/standin/b.ogg", "stand-in asset minecraft/sounds/standin/shared.ogg"));
var aiLegacy = AssetIndex("legacy", new JsonObject { ["virtual"] = true },
    ("lang/en_US.lang", "stand-in asset lang/en_US.lang"),
    ("sound/step/grass1.ogg", "stand-in asset sound/step/grass1.ogg"));
var aiPre16 = AssetIndex("pre-1.6", new JsonObject { ["map_to_resources"] = true },
    ("sound/random/click.ogg", "stand-in asset sound/random/click.ogg"),
    ("music/calm1.ogg", "stand-in asset music/calm1.ogg"));

// ---- libraries
JsonObject Lib(string path, byte[] body)
{
    var r = Serve(Libs + path, body, "application/java-archive");
    r["path"] = path;
    return r;
}
JsonObject ArtifactLib(string name, string path, JsonNode? rules = null)
{
    var o = new JsonObject { ["name"] = name, ["downloads"] = new JsonObject { ["artifact"] = Lib(path, Zip(("standin/" + name.Replace(':', '_') + ".txt", Text("stand-in library " + name)))) } };
    if (rules != null) o["rules"] = rules;
    return o;
}
JsonArray Rule(string key, JsonNode value) => new(new JsonObject { ["action"] = "allow", [key] = value });
JsonObject Os(string name) => new() { ["name"] = name };

var natives = new JsonObject();
foreach (var (cls, file) in new[] { ("natives-linux", "liblwjgl.so"), ("natives-windows-64", "lwjgl.dll"), ("natives-windows-32", "lwjgl.dll"), ("natives-osx", "liblwjgl.dylib") })
    natives[cls] = Lib($"org/standin/lwjgl-platform/2.9.0/lwjgl-platform-2.9.0-{cls}.jar",
        Zip(("META-INF/MANIFEST.MF", Text("Manifest-Version: 1.0\n")), (file, Text($"stand-in native library ({cls})"))));
Serve(Libs + "org/standin/legacy-util/1.0/legacy-util-1.0.jar", Zip(("standin/legacy-util.txt", Text("stand-in library org.standin:legacy-util:1.0"))));

var modernLibs = new JsonArray(
    ArtifactLib("com.standin:core:1.0", "com/standin/core/1.0/core-1.0.jar"),
    ArtifactLib("com.standin:macos-only:1.0", "com/standin/macos-only/1.0/macos-only-1.0.jar", Rule("os", Os("osx"))));
var oldLibs = new JsonArray(
    new JsonObject
    {
        ["name"] = "org.standin:lwjgl-platform:2.9.0",
        ["natives"] = new JsonObject { ["linux"] = "natives-linux", ["windows"] = "natives-windows-${arch}", ["osx"] = "natives-osx" },
        ["extract"] = new JsonObject { ["exclude"] = new JsonArray("META-INF/") },
        ["downloads"] = new JsonObject { ["classifiers"] = natives },
    },
    new JsonObject { ["name"] = "org.standin:legacy-util:1.0" });

var logging = Serve(Meta + "/v1/objects/{sha1}/client-standin.xml",
    Text("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Configuration status=\"WARN\"><Appenders/><Loggers/></Configuration>\n"), "application/xml");
logging["id"] = "client-standin.xml";

JsonObject Feature(string f, params string[] v) => new() { ["rules"] = Rule("features", new JsonObject { [f] = true }), ["value"] = new JsonArray(v.Select(x => (JsonNode)x!).ToArray()) };
JsonArray Strings(string s) => new(s.Split(' ').Select(x => (JsonNode)x!).ToArray());

// ---- version jsons + manifest
var versions = new JsonArray();
void Version(string id, string type, string time, bool modern)
{
    var ai = modern ? ai26 : id.StartsWith('b') ? aiLegacy : aiPre16;
    var v = new JsonObject
    {
        ["id"] = id, ["type"] = type, ["mainClass"] = "net.minecraft.client.main.Main", ["releaseTime"] = time, ["time"] = time,
        ["assets"] = ai["id"]!.DeepClone(), ["assetIndex"] = ai.DeepClone(),
        ["downloads"] = new JsonObject { ["client"] = client.DeepClone() },
        ["libraries"] = (modern ? modernLibs : oldLibs).DeepClone(),
    };
    if (modern)
    {
        v["javaVersion"] = new JsonObject { ["component"] = "java-runtime-delta", ["majorVersion"] = 21 };
        v["logging"] = new JsonObject { ["client"] = new JsonObject { ["argument"] = "-Dlog4j.configurationFile=${path}", ["file"] = logging.DeepClone(), ["type"] = "log4j2-xml" } };
        var gameArgs = Strings("--username ${auth_player_name} --version ${version_name} --gameDir ${game_directory} --assetsDir ${assets_root} --assetIndex ${assets_index_name} --uuid ${auth_uuid} --accessToken ${auth_access_token} --clientId ${clientid} --xuid ${auth_xuid} --userType ${user_type} --versionType ${version_type}");
        gameArgs.Add(Feature("has_custom_resolution", "--width", "${resolution_width}", "--height", "${resolution_height}"));
        gameArgs.Add(Feature("has_quick_plays_support", "--quickPlayPath", "${quickPlayPath}"));
        gameArgs.Add(Feature("is_quick_play_multiplayer", "--quickPlayMultiplayer", "${quickPlayMultiplayer}"));
        var jvm = new JsonArray(
            new JsonObject { ["rules"] = Rule("os", Os("osx")), ["value"] = new JsonArray("-XstartOnFirstThread") },
            new JsonObject { ["rules"] = Rule("os", Os("windows")), ["value"] = "-XX:HeapDumpPath=MojangTricksIntelDriversForPerformance_javaw.exe_minecraft.exe.heapdump" },
            new JsonObject { ["rules"] = Rule("os", new JsonObject { ["arch"] = "x86" }), ["value"] = "-Xss1M" });
        foreach (var s in Strings("-Djava.library.path=${natives_directory} -Dminecraft.launcher.brand=${launcher_name} -Dminecraft.launcher.version=${launcher_version} -cp ${classpath}")) jvm.Add(s!.DeepClone());
        v["arguments"] = new JsonObject { ["game"] = gameArgs, ["jvm"] = jvm, ["default-user-jvm"] = new JsonArray("-Xms2G") };
    }
    else
        v["minecraftArguments"] = "--username ${auth_player_name} --session ${auth_session} --version ${version_name} --gameDir ${game_directory} --assetsDir ${game_assets} --uuid ${auth_uuid}";
    var r = ServeJson(Meta + "/v1/packages/{sha1}/" + id + ".json", v);
    versions.Add(new JsonObject { ["id"] = id, ["type"] = type, ["url"] = r["url"]!.DeepClone(), ["time"] = time, ["releaseTime"] = time, ["sha1"] = r["sha1"]!.DeepClone(), ["complianceLevel"] = 1 });
}
Version("26w14a", "snapshot", "2026-04-01T10:00:00+00:00", true);
Version("26.3", "release", "2026-03-18T10:00:00+00:00", true);
Version("b1.7.3", "old_beta", "2011-07-07T22:00:00+00:00", false);
Version("a1.0.4", "old_alpha", "2010-07-08T22:00:00+00:00", false);
ServeJson(Meta + "/mc/game/version_manifest_v2.json", new JsonObject { ["latest"] = new JsonObject { ["release"] = "26.3", ["snapshot"] = "26w14a" }, ["versions"] = versions });

// ---- Java runtime: bin/java hands on to this machine's java
var javaRaw = Serve(Meta + "/v1/objects/{sha1}/java", Text("#!/bin/sh\n# stand-in for Mojang's Java runtime: runs this machine's java\nexec java \"$@\"\n"));
JsonObject Runtime(string name, string javaVersion)
{
    var release = Serve(Meta + "/v1/objects/{sha1}/release", Text($"JAVA_VERSION=\"{javaVersion}\"\nIMPLEMENTOR=\"Mythos stand-in\"\n"));
    var files = new JsonObject
    {
        ["bin"] = new JsonObject { ["type"] = "directory" },
        ["bin/java"] = new JsonObject { ["type"] = "file", ["executable"] = true, ["downloads"] = new JsonObject { ["raw"] = javaRaw.DeepClone() } },
        ["lib"] = new JsonObject { ["type"] = "directory" },
        ["release"] = new JsonObject { ["type"] = "file", ["executable"] = false, ["downloads"] = new JsonObject { ["raw"] = release } },
        ["lib/java"] = new JsonObject { ["type"] = "link", ["target"] = "../bin/java" },
    };
    return new JsonObject
    {
        ["availability"] = new JsonObject { ["group"] = 1, ["progress"] = 100 },
        ["manifest"] = ServeJson(Meta + "/v1/packages/{sha1}/manifest.json", new JsonObject { ["files"] = files }),
        ["version"] = new JsonObject { ["name"] = name, ["released"] = "2026-01-01T00:00:00+00:00" },
    };
}
var java21 = Runtime("21.0.7", "21.0.7");
var java8 = Runtime("8u462", "1.8.0_462");
var all = new JsonObject();
// Runtimes are listed only for linux and linux-arm64, and every other platform gets an empty
// object, so a launcher there finds no runtime to download; the real index lists runtimes for
// those platforms too.
foreach (var p in new[] { "linux", "linux-arm64", "linux-i386", "mac-os", "mac-os-arm64", "windows-x64", "windows-arm64", "windows-x86" })
    all[p] = p is "linux" or "linux-arm64"
        ? new JsonObject { ["java-runtime-delta"] = new JsonArray(java21.DeepClone()), ["jre-legacy"] = new JsonArray(java8.DeepClone()) }
        : new JsonObject();
ServeJson(Meta + "/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json", all);

// ---- Mythos Edition API: overlay zips on top of 26.3
JsonObject Edition(int n, string released)
{
    var name = $"Mythos Edition {n}";
    var meta = new JsonObject { ["base"] = "26.3", ["base_sha1"] = client["sha1"]!.DeepClone(), ["edition"] = name, ["main"] = "net.minecraft.client.main.Main" };
    var zip = Serve($"{Ed}/api/edition/files/mythos-{n}.zip", Zip(("edition.json", Json(meta)), ("remove.txt", Text("standin/remove-me.txt\n")),
        ("overlay/standin/edition.txt", Text(name)), ("overlay/standin/mythos.txt", Text($"added by {name}"))), "application/zip");
    return new JsonObject
    {
        ["id"] = $"mythos-{n}", ["name"] = name, ["base"] = "26.3", ["released"] = released,
        ["changelog"] = $"{(n == 1 ? "First" : "Second")} stand-in build.\n- replaces standin/edition.txt\n- adds standin/mythos.txt",
        ["url"] = zip["url"]!.DeepClone(), ["sha1"] = zip["sha1"]!.DeepClone(), ["size"] = zip["size"]!.DeepClone(),
    };
}
ServeJson(Ed + "/api/edition/manifest", new JsonObject
{
    ["latest"] = "mythos-2",
    ["editions"] = new JsonArray(Edition(1, "2026-11-01T12:00:00+00:00"), Edition(2, "2026-12-01T12:00:00+00:00")),
});

// ---- HTTPS server
var pem = X509Certificate2.CreateFromPemFile(Path.Combine(run, "server.crt"), Path.Combine(run, "server.key"));
var cert = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
var builder = WebApplication.CreateBuilder();
// Listens only on the loopback address, port 443, with the certificate from server.crt and
// server.key. Clients must therefore resolve the public host names to this machine and trust that
// certificate, unlike the real hosts.
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(cert)));
var app = builder.Build();
// Lookup uses only the request path, so query strings are ignored and all hosts share one
// namespace. Any path not registered by Serve gives 404.
app.MapGet("/{**path}", (HttpContext c) =>
    content.TryGetValue(c.Request.Path.Value ?? "", out var e) ? Results.Bytes(e.Body, e.Type) : Results.NotFound());
app.Run();
