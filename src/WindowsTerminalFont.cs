/*
 * Keeps a hidden Windows Terminal profile with a chosen font size by editing the terminal's
 * settings.json directly, and locates the wt executable. TryEnsureProfile finds the settings file,
 * parses it, gets or creates the profile list, and finds its own profile by guid or name, creating
 * one if needed. It then sets the font and display options and writes the whole document back. Any
 * failure returns false instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AI_BUDDY;

internal static class WindowsTerminalFont
{
    public const string ProfileName = "AI_BUDDY";
    public const string ProfileGuid = "{ace9e8af-e725-473d-9e7f-fe484c2c08dc}";

    private static readonly JsonSerializerOptions JsonWrite = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Windows Terminal keeps profile appearance in settings.json. The tiny wt -f options are not reliable
    /// across versions, so when the store install supports it we ask it to open an AI_BUDDY-named profile.
    /// </summary>
    public static string? FindSettingsPath()
    {
        // The packaged install's file is checked before the unpackaged one, so the first existing
        // path wins; the result is null when neither exists.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var packaged = Path.Combine(
            local,
            "Packages",
            "Microsoft.WindowsTerminal_8wekyb3d8bbwe",
            "LocalState",
            "settings.json");
        if (File.Exists(packaged))
            return packaged;

        var unpackaged = Path.Combine(local, "Microsoft", "Windows Terminal", "settings.json");
        return File.Exists(unpackaged) ? unpackaged : null;
    }

    /// <summary>
    /// Checks the store alias under local app data first, then each PATH entry in order, trimming
    /// entries and skipping blank ones.
    /// </summary>
    public static string? FindWtExecutable()
    {
        var storeAlias = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft",
            "WindowsApps",
            "wt.exe");
        if (File.Exists(storeAlias))
            return storeAlias;

        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path))
            return null;

        foreach (var raw in path.Split(Path.PathSeparator))
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            var candidate = Path.Combine(raw.Trim(), "wt.exe");
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    public static bool TryEnsureProfile(int fontPoints)
    {
        fontPoints = AppSettings.NormalizeFontPoints(fontPoints);
        var path = FindSettingsPath();
        if (path == null)
            return false;

        try
        {
            // With default parse options, a file containing comments or trailing commas throws and
            // lands in the catch, which returns false.
            var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            if (root == null)
                return false;

            var list = GetProfileList(root);
            var profile = FindOwnProfile(list);
            if (profile == null)
            {
                profile = new JsonObject
                {
                    ["guid"] = ProfileGuid,
                    ["name"] = ProfileName,
                    ["hidden"] = true,
                };
                // The list belongs to root, so the new profile is included when root is written
                // back.
                list.Add(profile);
            }

            var font = profile["font"] as JsonObject;
            if (font == null)
            {
                font = new JsonObject();
                profile["font"] = font;
            }

            font["size"] = fontPoints;
            // The size is always overwritten, but a face is set only when none exists, so a face
            // chosen by the user survives.
            if (font["face"] == null)
                font["face"] = "Cascadia Mono";

            // Reapplied on an existing profile too, so the profile stays hidden and closes with
            // its process.
            profile["hidden"] = true;
            profile["closeOnExit"] = "always";

            File.WriteAllText(path, root.ToJsonString(JsonWrite));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Handles three shapes: profiles as an array; profiles as an object whose list is reused or
    /// created; anything else is replaced with a new object holding an empty list.
    /// </summary>
    private static JsonArray GetProfileList(JsonObject rootObject)
    {
        var profiles = rootObject["profiles"];
        if (profiles is JsonArray array)
            return array;

        if (profiles is JsonObject wrapped)
        {
            var wrappedList = wrapped["list"] as JsonArray;
            if (wrappedList != null)
                return wrappedList;
            var created = new JsonArray();
            wrapped["list"] = created;
            return created;
        }

        var profilesObject = new JsonObject();
        var emptyList = new JsonArray();
        profilesObject["list"] = emptyList;
        rootObject["profiles"] = profilesObject;
        return emptyList;
    }

    /// <summary>
    /// Returns the first object entry whose guid or name matches, ignoring case, and skips entries
    /// that are not objects. A guid or name that is not a string makes GetValue throw, and
    /// TryEnsureProfile then returns false.
    /// </summary>
    private static JsonObject? FindOwnProfile(JsonArray list)
    {
        foreach (var item in list)
        {
            if (item is not JsonObject obj)
                continue;
            var guid = obj["guid"]?.GetValue<string>() ?? "";
            var name = obj["name"]?.GetValue<string>() ?? "";
            if (guid.Equals(ProfileGuid, StringComparison.OrdinalIgnoreCase))
                return obj;
            if (name.Equals(ProfileName, StringComparison.OrdinalIgnoreCase))
                return obj;
        }

        return null;
    }
}
