using System.Text.RegularExpressions;

namespace AI_BUDDY;

/// <summary>One message of the team chat file.</summary>
internal sealed class ChatMessage
{
    public required string Time { get; init; }
    public required string Sender { get; init; }
    public required string Receiver { get; init; }
    public string Text { get; init; } = "";
}

/// <summary>
/// The team chat file (ProjectSettings.ChatFile, AI_CHAT.md by default): plain Markdown that every
/// AI and the user append to. Each message starts with a header line
/// <c>## [2026-12-14 15:04] sender -> receiver</c>; the lines below it, up to the next header,
/// are its text.
/// </summary>
internal static class TeamChat
{
    private static readonly Regex Header = new(@"^## \[(?<time>[^\]]+)\] (?<sender>.+?) -> (?<receiver>.+?)\s*$");

    /// <summary>
    /// The messages in file order; none when the file is missing. Text before the first header is
    /// no message.
    /// </summary>
    public static List<ChatMessage> Read(string chatPath)
    {
        List<ChatMessage> messages = [];
        if (!File.Exists(chatPath))
            return messages;

        Match? current = null;
        List<string> body = [];
        void Flush()
        {
            if (current is null)
                return;
            messages.Add(new ChatMessage
            {
                Time = current.Groups["time"].Value.Trim(),
                Sender = current.Groups["sender"].Value.Trim(),
                Receiver = current.Groups["receiver"].Value.Trim(),
                Text = string.Join(Environment.NewLine, body).Trim(),
            });
            body.Clear();
        }

        foreach (string line in File.ReadAllLines(chatPath))
        {
            Match header = Header.Match(line);
            if (header.Success)
            {
                Flush();
                current = header;
            }
            else if (current is not null)
            {
                body.Add(line);
            }
        }
        Flush();
        return messages;
    }

    /// <summary>
    /// Adds one message stamped with the current time, creating the file when it is missing.
    /// </summary>
    public static void Append(string chatPath, string sender, string receiver, string text)
    {
        string entry = "## [" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "] " + sender + " -> " + receiver
                       + Environment.NewLine + text.Trim() + Environment.NewLine + Environment.NewLine;
        // A file whose last line has no line end would swallow the header into the message above.
        if (File.Exists(chatPath))
        {
            string existing = File.ReadAllText(chatPath);
            if (existing.Length > 0 && !existing.EndsWith("\n", StringComparison.Ordinal))
                entry = Environment.NewLine + entry;
        }
        File.AppendAllText(chatPath, entry);
    }
}
