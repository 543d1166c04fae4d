/*
 * Checks NotesMailer against real repos that TestFolders creates: the subject and each line of the
 * body, what ReadGitSummary reads before and after a push to a local bare remote, and the warning
 * lists GitSummary produces for set states.
 */
namespace AI_BUDDY.Tests;

public class EmailNotesTests
{
    [Fact]
    public void SubjectAndBodyCarryTheProjectMessageGitStateAndNotes()
    {
        using TestFolders folders = new();
        // The asserts below rely on this repo being on branch main with one commit titled first
        // and no remote.
        string repo = folders.Repo("robot");
        // One untracked file gives exactly the single changed-file warning.
        File.WriteAllText(Path.Combine(repo, "wip.txt"), "half done");

        GitSummary git = NotesMailer.ReadGitSummary(repo);
        string subject = NotesMailer.BuildSubject(repo);
        string body = NotesMailer.BuildBody(repo, "Wire the motor driver\n", "Over to you", git);

        Assert.StartsWith("Session notes: robot (", subject);
        // Splitting on NewLine after trimming the end checks every body line in order, including
        // the blank separators.
        Assert.Equal(
        [
            "Project: robot", "Folder: " + repo, "", "Over to you", "",
            "Git: (no remote), branch main", "Last commit: " + git.LastCommit,
            "Warning: No GitHub remote. Use Setup > Create GitHub repo so others can clone it.",
            "Warning: 1 changed file(s) are not committed.", "",
            "Session notes:", "Wire the motor driver",
        ], body.TrimEnd().Split([Environment.NewLine], StringSplitOptions.None));
        // LastCommit starts with the short hash and the subject, followed by the relative time in
        // parentheses.
        Assert.StartsWith(TestFolders.Git(repo, "log -1 --format=%h").Trim() + " first (", git.LastCommit);
    }

    [Fact]
    public void GitSummaryReadsRemoteUpstreamAndUnpushedCommits()
    {
        using TestFolders folders = new();
        Assert.False(NotesMailer.ReadGitSummary(folders.Folder("plain")).IsRepo);

        string origin = folders.Folder("origin.git");
        // A bare repo in a sibling folder serves as origin, so pushing needs no network.
        TestFolders.Git(origin, "init -q --bare");
        string repo = folders.Repo("robot");
        TestFolders.Git(repo, "remote add origin " + origin);
        GitSummary neverPushed = NotesMailer.ReadGitSummary(repo);
        Assert.Equal(origin, neverPushed.Remote);
        Assert.False(neverPushed.HasUpstream);
        // With a remote but no upstream, NeedsPush is true before anything is pushed.
        Assert.True(neverPushed.NeedsPush);

        TestFolders.Git(repo, "push -q -u origin main");
        // An empty commit after the push puts HEAD exactly one commit ahead without changing any
        // file.
        TestFolders.Git(repo, "commit -q --allow-empty -m second");
        GitSummary ahead = NotesMailer.ReadGitSummary(repo);
        Assert.True(ahead.HasUpstream);
        Assert.Equal(1, ahead.UnpushedCommits);
        Assert.Equal(0, ahead.ChangedFiles);
        Assert.Equal("main", ahead.Branch);
    }

    [Fact]
    public void WarningsSayWhatIsOnlyOnThisMachine()
    {
        Assert.Equal(["This folder is not a git repo. Use the Setup tab to make one and put it on GitHub."],
                     new GitSummary { IsRepo = false, ChangedFiles = 3 }.Warnings());
        // A remote without an upstream gives the never-pushed warning, and unpushed commits are
        // reported alongside it.
        Assert.Equal(["Branch main has never been pushed.", "2 commit(s) are not pushed."],
                     new GitSummary { IsRepo = true, Remote = "origin", Branch = "main", UnpushedCommits = 2 }.Warnings());
        Assert.Empty(new GitSummary { IsRepo = true, Remote = "origin", Branch = "main", HasUpstream = true }.Warnings());
    }
}
