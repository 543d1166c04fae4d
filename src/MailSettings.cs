using System.IO;
using System.Net.Mail;
using System.Text;
using System.Text.Json;

namespace AI_BUDDY;

/// <summary>
/// A Gmail app password (16 letters, made at myaccount.google.com/apppasswords) sends straight
/// from the user's own Gmail account.
/// </summary>
internal sealed class MailSettings
{
    /// <summary>
    /// Port 587 is Gmail's STARTTLS submission port.
    /// </summary>
    public const string SmtpHost = "smtp.gmail.com";
    public const int SmtpPort = 587;
    public const string AppPasswordHelpUrl = "https://myaccount.google.com/apppasswords";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>The Gmail account to send from.</summary>
    public string? FromAddress { get; set; }

    /// <summary>DPAPI protected UTF-8 app password.</summary>
    public string? ProtectedPassword { get; set; }

    public static string FilePath => Path.Combine(AppSettings.AppDataFolder, "mail.json");

    public bool HasPassword => !string.IsNullOrEmpty(ProtectedPassword);

    /// <summary>
    /// A missing, unreadable or malformed file yields empty settings instead of an error, so the
    /// dialog just asks again.
    /// </summary>
    public static MailSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new MailSettings();

            return JsonSerializer.Deserialize<MailSettings>(File.ReadAllText(FilePath), JsonOptions)
                   ?? new MailSettings();
        }
        catch (Exception)
        {
            return new MailSettings();
        }
    }

    /// <summary>
    /// Creates the app data folder on first save; I/O errors propagate to the caller, which reports
    /// them.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(AppSettings.AppDataFolder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
    }

    /// <summary>
    /// Only the DPAPI-protected bytes, base64 encoded, are kept; the plain password is never stored
    /// in this object.
    /// </summary>
    public void SetPassword(string appPassword)
    {
        // Gmail shows the app password in four blocks of four, and people paste it that way.
        var cleaned = appPassword.Replace(" ", string.Empty);
        var protectedBytes = Dpapi.Protect(Encoding.UTF8.GetBytes(cleaned));
        ProtectedPassword = Convert.ToBase64String(protectedBytes);
    }

    /// <summary>
    /// Returns null on bad base64 or a failed unprotect, so a file copied from another account or
    /// machine reads as "no password".
    /// </summary>
    public string? GetPassword()
    {
        if (!HasPassword)
            return null;

        try
        {
            var protectedBytes = Convert.FromBase64String(ProtectedPassword!);
            var bytes = Dpapi.Unprotect(protectedBytes);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception)
        {
            return null;
        }
    }
}

/// <summary>
/// Read-only description of the repo the notes belong to, so the dialog can warn about
/// work that exists only on this machine and offer the push.
/// </summary>
internal sealed class GitSummary
{
    public bool IsRepo { get; init; }
    public string Remote { get; init; } = "";
    public string Branch { get; init; } = "";
    public int ChangedFiles { get; init; }
    public int UnpushedCommits { get; init; }
    public bool HasUpstream { get; init; }
    public string LastCommit { get; init; } = "";

    /// <summary>
    /// A branch with no upstream counts as needing a push even with zero unpushed commits, but only
    /// when a remote exists.
    /// </summary>
    public bool NeedsPush => IsRepo && Remote.Length > 0 && (UnpushedCommits > 0 || !HasUpstream);

    public List<string> Warnings()
    {
        var warnings = new List<string>();
        // A non-repo returns this single warning, so remote and change checks never report against
        // empty fields.
        if (!IsRepo)
        {
            warnings.Add("This folder is not a git repo. Use the Setup tab to make one and put it on GitHub.");
            return warnings;
        }

        if (Remote.Length == 0)
            warnings.Add("No GitHub remote. Use Setup > Create GitHub repo so others can clone it.");

        if (ChangedFiles > 0)
            warnings.Add(ChangedFiles + " changed file(s) are not committed.");

        if (Remote.Length > 0 && !HasUpstream)
            warnings.Add("Branch " + Branch + " has never been pushed.");
        if (UnpushedCommits > 0)
            warnings.Add(UnpushedCommits + " commit(s) are not pushed.");

        return warnings;
    }
}
