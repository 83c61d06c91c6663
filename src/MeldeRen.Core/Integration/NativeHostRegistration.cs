/*
 * Registers this app as a native messaging host for the current Windows user. Register writes two
 * JSON manifests into a MeldeRen folder under local app data, then sets the default value of each
 * registry key in Entries to the path of one of them. IsRegistered walks the same keys and checks
 * that each still names an existing manifest whose path is hostPath. Unregister deletes the keys
 * and then both manifests.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace MeldeRen.Core.Integration;

/// <summary>
/// Registra el host de mensajería (com.zalnenix.dm) para el usuario: un manifiesto por familia de
/// navegador en %LOCALAPPDATA%\MeldeRen y la clave de cada navegador apuntando a él.
/// </summary>
[SupportedOSPlatform("windows")]
public static class NativeHostRegistration
{
    public const string HostName = "com.zalnenix.dm";

    static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeldeRen");
    static string ChromiumManifest => Path.Combine(Folder, HostName + ".json");
    static string FirefoxManifest => Path.Combine(Folder, HostName + ".firefox.json");

    static readonly string[] ChromiumKeys =
    [
        @"Software\Google\Chrome\NativeMessagingHosts\" + HostName,
        @"Software\Microsoft\Edge\NativeMessagingHosts\" + HostName,
        @"Software\BraveSoftware\Brave-Browser\NativeMessagingHosts\" + HostName,
    ];
    const string FirefoxKey = @"Software\Mozilla\NativeMessagingHosts\" + HostName;

    /// <summary>
    /// The three ChromiumKeys share one manifest and FirefoxKey gets its own, since the two
    /// manifests list allowed callers under different property names.
    /// </summary>
    static IEnumerable<(string Key, string Manifest)> Entries =>
        ChromiumKeys.Select(k => (k, ChromiumManifest)).Append((FirefoxKey, FirefoxManifest));

    public static void Register(string hostPath, IEnumerable<string>? extraIds = null)
    {
        Directory.CreateDirectory(Folder);
        var origins = ExtensionDetector.ChromiumIds.Concat(extraIds ?? [])
            .Where(id => id.Length > 0).Distinct().Select(id => $"chrome-extension://{id}/");
        Write(ChromiumManifest, hostPath, "allowed_origins", origins);
        Write(FirefoxManifest, hostPath, "allowed_extensions", ExtensionDetector.FirefoxIds);
        // The manifests are written before the keys, so a key set here always names a file that
        // already exists.
        foreach (var (key, manifest) in Entries)
        {
            using var k = Registry.CurrentUser.CreateSubKey(key);
            k.SetValue("", manifest);
        }
    }

    static void Write(string path, string hostPath, string allowedName, IEnumerable<string> allowed)
    {
        var manifest = new JsonObject
        {
            ["name"] = HostName,
            ["description"] = "MeldeRen",
            ["path"] = hostPath,
            ["type"] = "stdio",
            [allowedName] = new JsonArray(allowed.Select(a => (JsonNode)a).ToArray()),
        };
        File.WriteAllText(path, manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Todas las claves están y su manifiesto nombra este host.</summary>
    public static bool IsRegistered(string hostPath)
    {
        foreach (var (key, manifest) in Entries)
        {
            using var k = Registry.CurrentUser.OpenSubKey(key);
            // A missing key, a non-string value or a deleted manifest file each make the whole
            // check return false.
            if (k?.GetValue("") is not string path || !File.Exists(path)) return false;
            try
            {
                var node = JsonNode.Parse(File.ReadAllText(path));
                // The path comparison ignores case, matching how Windows treats file paths.
                if (!string.Equals((string?)node?["path"], hostPath, StringComparison.OrdinalIgnoreCase)) return false;
            }
            catch (JsonException) { return false; }
        }
        return true;
    }

    public static void Unregister()
    {
        // With throwOnMissingSubKey false, this also runs when the keys were never created.
        foreach (var (key, _) in Entries) Registry.CurrentUser.DeleteSubKeyTree(key, throwOnMissingSubKey: false);
        File.Delete(ChromiumManifest);
        File.Delete(FirefoxManifest);
    }
}
