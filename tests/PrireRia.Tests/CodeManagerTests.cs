using LibGit2Sharp;
using PrireRia.App;
using Xunit;

namespace PrireRia.Tests;

/// <summary>The tray's code actions on local bare repos.</summary>
public class CodeManagerTests
{
    private const string Branch = "pupil-school.example";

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
        using (var repo = new Repository(alpha)) Assert.Equal(Branch, repo.Head.FriendlyName);
        Assert.True(File.Exists(Path.Combine(AppConfig.CodeDir, "beta", "README.md")));

        // Submit pushes the pupil's branch of the changed repo only.
        File.WriteAllText(Path.Combine(alpha, "answer.txt"), "42");
        (ok, message) = await Run(cb => CodeManager.SubmitChanges(TestSetup.Pupil, TestSetup.Password, cb));
        Assert.Equal((true, "Changes submitted"), (ok, message));
        using (var remote = new Repository(Path.Combine(TestSetup.Remotes, "alpha.git")))
            Assert.Equal("Student submission", remote.Branches[Branch].Tip.MessageShort);
        using (var remote = new Repository(Path.Combine(TestSetup.Remotes, "beta.git")))
            Assert.Null(remote.Branches[Branch]);
        (ok, message) = await Run(cb => CodeManager.SubmitChanges(TestSetup.Pupil, TestSetup.Password, cb));
        Assert.Equal((true, "Nothing to submit"), (ok, message));

        // The teacher adds to main; merging brings it onto the pupil's branch.
        var teacher = Path.Combine(TestSetup.Root, "teacher-alpha");
        Repository.Clone(Path.Combine(TestSetup.Remotes, "alpha.git"), teacher);
        using (var t = new Repository(teacher))
        {
            File.WriteAllText(Path.Combine(teacher, "task2.md"), "next");
            Commands.Stage(t, "*");
            var sig = new Signature("teacher", "teacher@school.example", DateTimeOffset.Now);
            t.Commit("task 2", sig, sig);
            t.Network.Push(t.Network.Remotes["origin"], "refs/heads/main:refs/heads/main");
        }
        (ok, message) = await Run(cb => CodeManager.MergeFromMain(TestSetup.Pupil, TestSetup.Password, cb));
        Assert.True(ok, message);
        Assert.True(File.Exists(Path.Combine(alpha, "task2.md")));
        Assert.True(File.Exists(Path.Combine(alpha, "answer.txt")));

        // A second fetch takes the pull path and keeps the work.
        (ok, message) = await Run(cb => CodeManager.FetchOrUpdate(TestSetup.Pupil, TestSetup.Password, cb));
        Assert.True(ok, message);
        Assert.True(File.Exists(Path.Combine(alpha, "answer.txt")));

        (ok, _) = await Run(CodeManager.ClearCode);
        Assert.True(ok);
        Assert.False(Directory.Exists(AppConfig.CodeDir));
        (ok, message) = await Run(CodeManager.OpenDirectory);
        Assert.Equal((false, "No code yet — fetch first"), (ok, message));
    }
}
