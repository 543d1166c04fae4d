/*
 * Gathers a project folder's git state, combines it with the user's message and notes into an
 * email subject and body, and sends that mail over SMTP with optional attachments. ReadGitSummary
 * runs a series of git commands in the folder and packs their output into a GitSummary. BuildBody
 * then prints that summary, including the warnings GitSummary works out. SendAsync needs the From
 * address and password saved in MailSettings, and Explain turns a failed send into a sentence the
 * user can act on.
 */
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;

namespace AI_BUDDY;

/// <summary>
/// Builds and sends the session notes email through the user's own Gmail account.
/// </summary>
internal static class NotesMailer
{
    /// <summary>
    /// The repo state of the folder, read with git. Not a repo when git is missing or fails.
    /// </summary>
    public static GitSummary ReadGitSummary(string folder)
    {
        // Without git the summary just reports no repo instead of throwing, so the mail can still
        // be built.
        string? git = ToolChecks.FindGit();
        if (git == null)
            return new GitSummary { IsRepo = false };

        // Every git call runs in the project folder; the local function keeps the executable, the
        // folder and the 15000 limit in one place.
        ProcessResult Git(string arguments) => ProcessRunner.Run(git, arguments, folder, 15000);

        ProcessResult inside = Git("rev-parse --is-inside-work-tree");
        // rev-parse prints "true" only inside a work tree, so a failed call or any other output
        // counts as not a repo.
        if (!inside.Succeeded || inside.StdOut.Trim() != "true")
            return new GitSummary { IsRepo = false };

        // A repo without an origin remote leaves Remote empty, which BuildBody prints as "(no
        // remote)".
        ProcessResult remote = Git("remote get-url origin");
        // This fails while the branch tracks nothing, as before a first push with -u, and that
        // failure is what sets HasUpstream to false.
        ProcessResult upstream = Git("rev-parse --abbrev-ref --symbolic-full-name @{u}");
        int unpushed = 0;
        // Unpushed commits are counted only against an upstream; without one, or when the count
        // does not parse, the value stays 0. For example, one commit made after pushing gives a
        // count of 1.
        if (upstream.Succeeded)
            _ = int.TryParse(Git("rev-list --count @{u}..HEAD").StdOut.Trim(), out unpushed);

        // ChangedFiles counts the non-blank lines of status --porcelain, one per modified or
        // untracked path, so a single new file gives 1.
        return new GitSummary
        {
            IsRepo = true,
            Remote = remote.Succeeded ? remote.StdOut.Trim() : "",
            Branch = Git("branch --show-current").StdOut.Trim(),
            ChangedFiles = Git("status --porcelain").StdOut.Split('\n').Count(line => line.Trim().Length > 0),
            HasUpstream = upstream.Succeeded,
            UnpushedCommits = unpushed,
            LastCommit = Git("log -1 \"--format=%h %s (%cr)\"").StdOut.Trim(),
        };
    }

    /// <summary>
    /// The date is the local date in year-month-day form, after the project name in parentheses.
    /// </summary>
    public static string BuildSubject(string folder) =>
        "Session notes: " + ProjectSettings.NameOf(folder) + " (" + DateTime.Now.ToString("yyyy-MM-dd") + ")";

    /// <summary>The project, the optional message, the git state with its warnings, then the notes.</summary>
    public static string BuildBody(string folder, string notes, string message, GitSummary git)
    {
        StringBuilder body = new();
        body.AppendLine("Project: " + ProjectSettings.NameOf(folder));
        body.AppendLine("Folder: " + folder);
        // A blank or whitespace-only message adds nothing, not even its blank separator line.
        if (!string.IsNullOrWhiteSpace(message))
        {
            body.AppendLine();
            body.AppendLine(message.Trim());
        }

        body.AppendLine();
        if (git.IsRepo)
        {
            body.AppendLine("Git: " + (git.Remote.Length == 0 ? "(no remote)" : git.Remote) + ", branch " + git.Branch);
            body.AppendLine("Last commit: " + git.LastCommit);
        }
        // Warnings are read even when IsRepo is false, so a plain folder still gets its not-a-repo
        // warning; only an empty list prints the all-clear line.
        List<string> warnings = git.Warnings();
        foreach (string warning in warnings)
            body.AppendLine("Warning: " + warning);
        if (warnings.Count == 0)
            body.AppendLine("Everything is committed and pushed.");

        body.AppendLine();
        body.AppendLine("Session notes:");
        // Trimming the notes drops a trailing newline, so no stray blank line is left; blank notes
        // print "(none)".
        body.AppendLine(string.IsNullOrWhiteSpace(notes) ? "(none)" : notes.Trim());
        return body.ToString();
    }

    /// <summary>
    /// Sends over STARTTLS, signed in with the saved From address and app password. Attachments
    /// that do not exist are left out.
    /// </summary>
    public static async Task SendAsync(MailSettings mail, string to, string subject, string body, IEnumerable<string> attachments)
    {
        // The password is read before any connection is opened, so a missing one fails here and
        // nothing is sent.
        string password = mail.GetPassword()
                          ?? throw new InvalidOperationException("No Gmail app password is saved.");
        using SmtpClient client = new(MailSettings.SmtpHost, MailSettings.SmtpPort)
        {
            EnableSsl = true,
            DeliveryMethod = SmtpDeliveryMethod.Network,
            UseDefaultCredentials = false,
            Credentials = new NetworkCredential(mail.FromAddress, password),
        };
        using MailMessage message = new(mail.FromAddress!, to, subject, body);
        // Paths that are not existing files at send time are skipped without an error.
        foreach (string path in attachments.Where(File.Exists))
            message.Attachments.Add(new Attachment(path));
        await client.SendMailAsync(message);
    }

    /// <summary>Plain words for what went wrong.</summary>
    public static string Explain(Exception exception)
    {
        // Walks from the outermost exception through its inner exceptions and returns on the first
        // match, so whichever known error sits highest in the chain decides the text.
        for (Exception? error = exception; error != null; error = error.InnerException)
        {
            // A refused sign-in is recognised by the status code, by "5.7.8" in the message, or by
            // the word authentication in any letter case.
            if (error is SmtpException smtp
                && (smtp.StatusCode == SmtpStatusCode.ClientNotPermitted
                    || smtp.Message.Contains("5.7.8")
                    || smtp.Message.IndexOf("authentication", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return "Gmail refused the app password. Check the Gmail address, make a new app password "
                       + "with the link under the box, and type it in again.";
            }
            // Socket and web errors mean the server could not be reached; the raw message is kept
            // in parentheses for detail.
            if (error is SocketException or WebException)
            {
                return "Could not reach " + MailSettings.SmtpHost + ". Check the internet connection and try again.\n("
                       + error.Message + ")";
            }
        }
        // Nothing matched, so the outermost message is shown unchanged.
        return exception.Message;
    }
}
