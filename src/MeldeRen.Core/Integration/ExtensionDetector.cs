using System.Runtime.Versioning;

namespace MeldeRen.Core.Integration;

/// <summary>
/// Determines whether a browser integration extension is installed.
/// The Chromium check looks at the Extensions folder and the (Secure)
/// Preferences files of each profile; the Firefox check looks for the .xpi.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ExtensionDetector
{
    /// <summary>
    /// Any of these IDs counts for every Chromium browser, so a Chrome-store ID found in an Edge or
    /// Brave profile also returns true.
    /// </summary>
    internal static readonly string[] ChromiumIds =
    {
        "bdcajoipbdcjbldkhpgnlaamodncobgk", // Chrome
        "ebjnleomefocpjjkhhcialamideijjdc", // Edge
        "ajldfkhhkopecgegbeigchfhplcijmah", // Brave
    };

    internal static readonly string[] FirefoxIds = { "melderen@zalnenix.tech", "melderen@melderen.local" };

    /// <summary>Checks all profiles for the extension that matches
    /// <paramref name="browser"/> ("chrome", "edge", "brave", "firefox").</summary>
    public static bool IsInstalled(string browser,
                                   string? localAppData = null, string? roamingAppData = null)
    {
        // Null means the current user's folder is used. Callers can pass other roots to check a
        // different location.
        localAppData ??= Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        roamingAppData ??= Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        try
        {
            // Browser names are matched case-sensitively. Any other value, including a different
            // casing, yields false.
            return browser switch
            {
                "chrome" => InChromium(Path.Combine(localAppData, "Google", "Chrome", "User Data")),
                "edge" => InChromium(Path.Combine(localAppData, "Microsoft", "Edge", "User Data")),
                "brave" => InChromium(Path.Combine(localAppData, "BraveSoftware", "Brave-Browser", "User Data")),
                "firefox" => InFirefox(Path.Combine(roamingAppData, "Mozilla", "Firefox", "Profiles")),
                _ => false,
            };
        }
        // An unreadable profile or file is reported as "not installed".
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    static bool InChromium(string userData)
    {
        if (!Directory.Exists(userData)) return false;

        // Every subdirectory of User Data is treated as a profile, including non-profile folders.
        // Those simply never contain a match. The first matching profile ends the search.
        foreach (var profile in Directory.EnumerateDirectories(userData))
        {
            // Installed extensions live in Extensions/<id>.
            if (ChromiumIds.Any(id => Directory.Exists(Path.Combine(profile, "Extensions", id))))
                return true;

            // Otherwise look for the ID in Secure Preferences and Preferences.
            foreach (var prefsFile in new[] { "Secure Preferences", "Preferences" })
            {
                var prefs = Path.Combine(profile, prefsFile);
                if (File.Exists(prefs))
                {
                    var text = File.ReadAllText(prefs);
                    // Matching the ID followed by ":{" requires it to appear as a JSON object key,
                    // so an ID that shows up only as a plain string value elsewhere in the file
                    // does not count. The search is ordinal and case-sensitive.
                    if (ChromiumIds.Any(id => text.Contains("\"" + id + "\":{", StringComparison.Ordinal)))
                        return true;
                }
            }
        }
        return false;
    }

    static bool InFirefox(string profiles)
    {
        if (!Directory.Exists(profiles)) return false;

        // An .xpi named after either ID in any profile's extensions folder counts as installed.
        return Directory.EnumerateDirectories(profiles).Any(p =>
            FirefoxIds.Any(id => File.Exists(Path.Combine(p, "extensions", id + ".xpi"))));
    }
}
