/*
 * Runs CodeManager's fetch, submit, merge, clear and open actions for a pupil against local bare
 * repositories prepared by TestSetup. A teacher clone pushes commits to main or to the pupil's
 * branch. The steps form one ordered scenario and each depends on the state the previous one left:
 * clone, submit, merge, pull, conflicting merge, clear, re-clone and conflicting pull.
 */
using LibGit2Sharp;
using PrireRia.App;
using Xunit;

namespace PrireRia.Tests;

/// <summary>The tray's code actions on local bare repos.</summary>
public class CodeManagerTests
{
    /// <summary>
    /// The pupil's branch name, which the checkout and the pushes are expected to use.
    /// </summary>
    private const string Branch = "pupil-school.example";

    /// <summary>
    /// CodeManager reports through a callback; this turns it into a task that completes on the
    /// first report and fails after 60 seconds.
    /// </summary>
    private static Task<(bool Ok, string? Message)> Run(Action<CodeManager.Callback> action)
    {
        var done = new TaskCompletionSource<(bool, string?)>();
        action((ok, message) => done.TrySetResult((ok, message)));
        return done.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }

    [Fact]
    public async Task Fetch_Submit_MergeFromMain_Clear()
    {
        var (ok, message) = await Run(cb => CodeManager.FetchOrUpdate(TestSetup.Pupil, TestSetup.Password, cb));
        Assert.True(ok, message);
        var alpha = Path.Combine(AppConfig.CodeDir, "alpha");
        // A first fetch clones the repository and checks out the pupil's branch, not main.
        using (var repo = new Repository(alpha)) Assert.Equal(Branch, repo.Head.FriendlyName);
        Assert.True(File.Exists(Path.Combine(AppConfig.CodeDir, "beta", "README.md")));

        // Submit pushes the pupil's branch of the changed repo only.
        File.WriteAllText(Path.Combine(alpha, "answer.txt"), "42");
        (ok, message) = await Run(cb => CodeManager.SubmitChanges(TestSetup.Pupil, TestSetup.Password, cb));
        Assert.Equal((true, "Changes submitted"), (ok, message));
        // The commit is made with "Student submission" and pushed only for alpha, since beta has
        // no changes.
        using (var remote = new Repository(Path.Combine(TestSetup.Remotes, "alpha.git")))
            Assert.Equal("Student submission", remote.Branches[Branch].Tip.MessageShort);
        using (var remote = new Repository(Path.Combine(TestSetup.Remotes, "beta.git")))
            Assert.Null(remote.Branches[Branch]);
        (ok, message) = await Run(cb => CodeManager.SubmitChanges(TestSetup.Pupil, TestSetup.Password, cb));
        // With nothing changed since the last submit, no push is made.
        Assert.Equal((true, "Nothing to submit"), (ok, message));

        // The teacher adds to main; merging brings it onto the pupil's branch.
        var teacher = Path.Combine(TestSetup.Root, "teacher-alpha");
        Repository.Clone(Path.Combine(TestSetup.Remotes, "alpha.git"), teacher);
        // Fetches, checks out the local branch (or creates one from origin's tip), writes the
        // file, commits it with the file name as message, and pushes to the branch of the same
        // name.
        void Push(string branch, string file, string text)
        {
            using var t = new Repository(teacher);
            Commands.Fetch(t, "origin", Array.Empty<string>(), null, null);
            Commands.Checkout(t, t.Branches[branch] ?? t.CreateBranch(branch, t.Branches["origin/" + branch].Tip));
            File.WriteAllText(Path.Combine(teacher, file), text);
            Commands.Stage(t, "*");
            var sig = new Signature("teacher", "teacher@school.example", DateTimeOffset.Now);
            t.Commit(file, sig, sig);
            t.Network.Push(t.Network.Remotes["origin"], $"refs/heads/{branch}:refs/heads/{branch}");
        }
        Push("main", "task2.md", "next");
        (ok, message) = await Run(cb => CodeManager.MergeFromMain(TestSetup.Pupil, TestSetup.Password, cb));
        Assert.True(ok, message);
        Assert.True(File.Exists(Path.Combine(alpha, "task2.md")));
        // Merging keeps the pupil's uncommitted-then-submitted answer alongside the teacher's new
        // file.
        Assert.True(File.Exists(Path.Combine(alpha, "answer.txt")));

        // A second fetch takes the pull path and keeps the work.
        (ok, message) = await Run(cb => CodeManager.FetchOrUpdate(TestSetup.Pupil, TestSetup.Password, cb));
        Assert.True(ok, message);
        Assert.True(File.Exists(Path.Combine(alpha, "answer.txt")));

        // Main and the pupil's branch both change README.md: the merge is refused and the work
        // stays as it was.
        Push("main", "README.md", "teacher's");
        File.WriteAllText(Path.Combine(alpha, "README.md"), "pupil's");
        // Submitting commits the pupil's README, so the merge below meets two diverging commits of
        // the same file.
        await Run(cb => CodeManager.SubmitChanges(TestSetup.Pupil, TestSetup.Password, cb));
        (ok, message) = await Run(cb => CodeManager.MergeFromMain(TestSetup.Pupil, TestSetup.Password, cb));
        Assert.Equal((false, "Merge conflicts in alpha"), (ok, message));
        // A refused merge leaves no operation in progress and the working file untouched.
        using (var repo = new Repository(alpha)) Assert.Equal(CurrentOperation.None, repo.Info.CurrentOperation);
        Assert.Equal("pupil's", File.ReadAllText(Path.Combine(alpha, "README.md")));

        (ok, _) = await Run(CodeManager.ClearCode);
        Assert.True(ok);
        Assert.False(Directory.Exists(AppConfig.CodeDir));

        // A fresh clone tracks the pushed branch; a pull that conflicts with a local commit fails.
        await Run(cb => CodeManager.FetchOrUpdate(TestSetup.Pupil, TestSetup.Password, cb));
        // A teacher commit on the pupil's branch and a local commit to the same file make the next
        // pull conflict.
        Push(Branch, "answer.txt", "43");
        File.WriteAllText(Path.Combine(alpha, "answer.txt"), "44");
        using (var repo = new Repository(alpha))
        {
            Commands.Stage(repo, "*");
            var sig = new Signature("pupil", TestSetup.Pupil, DateTimeOffset.Now);
            repo.Commit("local", sig, sig);
        }
        (ok, message) = await Run(cb => CodeManager.FetchOrUpdate(TestSetup.Pupil, TestSetup.Password, cb));
        Assert.Equal((false, "Could not update alpha"), (ok, message));
        // The failed update keeps the local commit's content.
        Assert.Equal("44", File.ReadAllText(Path.Combine(alpha, "answer.txt")));

        (ok, _) = await Run(CodeManager.ClearCode);
        Assert.True(ok);
        (ok, message) = await Run(CodeManager.OpenDirectory);
        // Once the code is cleared, there is nothing to open.
        Assert.Equal((false, "No code yet — fetch first"), (ok, message));
    }
}
