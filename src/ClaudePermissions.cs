using System.Text.Json;
using System.Text.Json.Nodes;

namespace AI_BUDDY;

/// <summary>
/// Claude Code's always-allow rules in ~/.claude/settings.json: the build, flash and git tools, and
/// reading and editing the project folders.
/// </summary>
internal static class ClaudePermissions
{
    private static readonly string[] ToolRules =
    [
        "Bash(openocd:*)",
        "Bash(idf.py:*)",
        "Bash(dotnet:*)",
        "Bash(msbuild:*)",
        "Bash(git:*)",
        "Bash(pnputil:*)",
        "Bash(buddy:*)",
    ];

    public static string SettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "settings.json");

    public static bool IsApplied(IReadOnlyList<string> folders)
    {
        try
        {
            HashSet<string> allowed = AllowedRules(AllowList(LoadSettings()));
            return RulesFor(folders).All(allowed.Contains);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Adds the missing rules and keeps everything else in the file. A file that is not a JSON
    /// object is not overwritten: the error goes to the caller.
    /// </summary>
    public static void Apply(IReadOnlyList<string> folders)
    {
        JsonObject settings = LoadSettings();
        JsonArray allow = AllowList(settings);
        HashSet<string> allowed = AllowedRules(allow);
        foreach (string rule in RulesFor(folders))
        {
            if (allowed.Add(rule))
            {
                allow.Add(JsonValue.Create(rule));
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static IEnumerable<string> RulesFor(IReadOnlyList<string> folders) =>
        ToolRules.Concat(folders.SelectMany(folder => new[] { "Read(" + FolderPattern(folder) + ")", "Edit(" + FolderPattern(folder) + ")" }));

    /// <summary>
    /// Claude writes an absolute path as "//path", with forward slashes and a drive as "/c", for
    /// example C:\work\app gives //c/work/app/**.
    /// </summary>
    private static string FolderPattern(string folder)
    {
        string path = folder.Replace('\\', '/').TrimEnd('/');
        if (path.Length >= 2 && path[1] == ':')
        {
            path = "/" + char.ToLowerInvariant(path[0]) + path[2..];
        }
        return "/" + path + "/**";
    }

    private static JsonObject LoadSettings()
    {
        if (!File.Exists(SettingsPath))
        {
            return new JsonObject();
        }
        return JsonNode.Parse(File.ReadAllText(SettingsPath)) as JsonObject
               ?? throw new JsonException(SettingsPath + " does not hold a JSON object.");
    }

    /// <summary>permissions.allow, created in the settings when it is missing.</summary>
    private static JsonArray AllowList(JsonObject settings)
    {
        if (settings["permissions"] is not JsonObject permissions)
        {
            permissions = new JsonObject();
            settings["permissions"] = permissions;
        }
        if (permissions["allow"] is not JsonArray allow)
        {
            allow = new JsonArray();
            permissions["allow"] = allow;
        }
        return allow;
    }

    private static HashSet<string> AllowedRules(JsonArray allow) =>
        new(allow.OfType<JsonValue>().Select(value => value.TryGetValue(out string? rule) ? rule : null).OfType<string>());
}
