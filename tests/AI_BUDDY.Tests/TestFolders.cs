using System.Diagnostics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AI_BUDDY.Tests;

/// <summary>Folders and git repos made for one test, deleted with it.</summary>
internal sealed class TestFolders : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "ai_buddy_test_" + Guid.NewGuid().ToString("N")[..8]);

    public TestFolders() => Directory.CreateDirectory(Root);

    public string Folder(string name)
    {
        string path = Path.Combine(Root, name);
        Directory.CreateDirectory(path);
        return path;
    }

    public string File(string name, string text)
    {
        string path = Path.Combine(Root, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Runs git in the folder, signed as a test user; throws when git fails.</summary>
    public static string Git(string folder, string arguments)
    {
        ProcessStartInfo start = new("git", "-c user.name=Tester -c user.email=tester@example.com " + arguments)
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using Process git = Process.Start(start)!;
        string output = git.StandardOutput.ReadToEnd() + git.StandardError.ReadToEnd();
        git.WaitForExit();
        Assert.True(git.ExitCode == 0, "git " + arguments + ": " + output);
        return output;
    }

    /// <summary>A repo with one commit.</summary>
    public string Repo(string name)
    {
        string repo = Folder(name);
        Git(repo, "init -q -b main");
        System.IO.File.WriteAllText(Path.Combine(repo, "readme.txt"), "first");
        Git(repo, "add -A");
        Git(repo, "commit -q -m first");
        return repo;
    }

    public void Dispose()
    {
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }
}
