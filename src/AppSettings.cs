using System.Text.Json;

namespace AI_BUDDY;

/// <summary>
/// The app's own settings in %AppData%\AI_BUDDY\settings.json: the project folder list, the
/// console font size and the remembered email recipients.
/// </summary>
internal sealed class AppSettings
{
    public const int DefaultFontPoints = 16;
    public const int MinFontPoints = 8;
    public const int MaxFontPoints = 48;
    private const int MaxRecipients = 10;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    public static string AppDataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AI_BUDDY");

    public static string FilePath => Path.Combine(AppDataFolder, "settings.json");

    public List<string> ProjectFolders { get; set; } = [];

    public int ConsoleFontPoints { get; set; } = DefaultFontPoints;

    /// <summary>Recipients of earlier notes emails, newest first.</summary>
    public List<string> RecipientEmails { get; set; } = [];

    public string? LastRecipient { get; set; }

    /// <summary>
    /// Zero or less means "not set" and gives the default; anything else is kept within the
    /// bounds a console can show.
    /// </summary>
    public static int NormalizeFontPoints(int points) =>
        points <= 0 ? DefaultFontPoints : Math.Clamp(points, MinFontPoints, MaxFontPoints);

    /// <summary>
    /// Moves the address to the front of the list, once whatever its case, and keeps the newest
    /// ten.
    /// </summary>
    public void RememberRecipient(string address)
    {
        RecipientEmails.RemoveAll(known => known.Equals(address, StringComparison.OrdinalIgnoreCase));
        RecipientEmails.Insert(0, address);
        if (RecipientEmails.Count > MaxRecipients)
            RecipientEmails.RemoveRange(MaxRecipients, RecipientEmails.Count - MaxRecipients);
        LastRecipient = address;
    }

    /// <summary>
    /// A missing, unreadable or malformed file yields the defaults, as MailSettings does.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new AppSettings();

            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOptions)
                   ?? new AppSettings();
        }
        catch (Exception)
        {
            return new AppSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(AppDataFolder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
    }
}
