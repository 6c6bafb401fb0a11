/*
 * Keeps the configured student repositories under AppConfig.CodeDir in step with the remote:
 * FetchOrUpdate clones missing repos or pulls existing ones, MergeFromMain merges origin/main or
 * origin/master into the personal branch, and SubmitChanges commits and pushes it. All three first
 * check out the branch derived from the email through CheckoutPersonalBranch. The git operations
 * and ClearCode run on the thread pool and report through Callback, while the Open methods report
 * on the caller's thread. The only state the methods share is the directory tree: merge and submit
 * skip any repo that has not been cloned.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using LibGit2Sharp;
using PrireRia.App.Services;

namespace PrireRia.App;

/// <summary>
/// Manages student code repos.
/// Each repo is cloned once into the local code directory under its repo name.
/// A personal branch named after the student's email is checked out so all
/// their work is file-based and independent of git identity.
/// </summary>
public static class CodeManager
{
    /// <summary>
    /// Receives the outcome once per call. ok is false on any failure, and message is null only
    /// after a successful Open call.
    /// </summary>
    public delegate void Callback(bool ok, string? message);

    private static readonly DailyLog Log = DailyLog.ForFile(Path.Combine(AppConfig.LogDir, "codefetch.log"), 7);

    private static string BranchName(string email)
        => Regex.Replace(email.ToLowerInvariant().Replace("@", "-"), @"[^a-z0-9._/-]", "-");

    /// <summary>Clone all repos on first call; git-pull on subsequent calls.
    /// Uses the student's email as the personal branch name.</summary>
    public static void FetchOrUpdate(string email, string password, Callback cb)
    {
        // Every path inside ends in exactly one cb call, on a thread-pool thread: either the
        // summary after the loop or the outer catch.
        Task.Run(() =>
        {
            try
            {
                var username = GitLabManager.EmailToUsername(email);
                var branch   = BranchName(email);
                Directory.CreateDirectory(AppConfig.CodeDir);
                Log.Log("fetch", $"start email={email} branch={branch}");
                var failed = new List<string>();

                foreach (var (url, name) in AppConfig.GitLabRepos)
                {
                    var dest = Path.Combine(AppConfig.CodeDir, name);
                    // An existing repository is pulled and anything else is cloned, so the first
                    // run clones and later runs pull.
                    if (Repository.IsValid(dest))
                    {
                        Log.Log("fetch", $"{name}: pulling");
                        using var repo = new Repository(dest);
                        // The checkout happens before the pull so the pull merges into the
                        // personal branch. It sits outside the inner try, so a checkout error
                        // reaches the outer catch and stops the remaining repos.
                        CheckoutPersonalBranch(repo, branch, username, password);
                        try
                        {
                            var sig  = new Signature(email, email, DateTimeOffset.Now);
                            var opts = new PullOptions
                            {
                                FetchOptions = new FetchOptions
                                {
                                    CredentialsProvider = MakeCreds(username, password),
                                },
                                // A conflicting pull leaves the working copy as it was.
                                MergeOptions = new MergeOptions { FailOnConflict = true },
                            };
                            var result = Commands.Pull(repo, sig, opts);
                            Log.Log("fetch", $"{name}: pull status={result.Status}");
                            if (result.Status == MergeStatus.Conflicts) failed.Add(name);
                        }
                        catch (Exception pullEx)
                        {
                            // A branch created locally with no upstream makes Pull throw; that is
                            // only logged. Any other error fails this repo, and the other repos
                            // continue.
                            Log.Log("fetch", $"{name}: pull error (branch may not exist on remote yet): {pullEx.Message}");
                            // A branch with no upstream is expected to throw and is only logged. A
                            // tracking branch that throws counts as a failed repo.
                            if (repo.Head.IsTracking) failed.Add(name);
                        }
                    }
                    else
                    {
                        Log.Log("fetch", $"{name}: cloning from {url}");
                        // Clone main, checkout main first, then switch to the personal branch
                        var cloneOpts = new CloneOptions
                        {
                            FetchOptions = { CredentialsProvider = MakeCreds(username, password) },
                        };
                        // The clone checks out the remote's default branch. The repository is then
                        // opened separately so it can switch to the personal branch.
                        Repository.Clone(url, dest, cloneOpts);
                        using var repo = new Repository(dest);
                        CheckoutPersonalBranch(repo, branch, username, password);
                        Log.Log("fetch", $"{name}: clone done");
                    }
                }
                Log.Log("fetch", "done");
                // ok holds only if no repo was added to failed. Otherwise the message lists the
                // names, for example "Could not update a, b".
                cb(failed.Count == 0, failed.Count == 0 ? "Code updated" : "Could not update " + string.Join(", ", failed));
            }
            catch (Exception ex)
            {
                Log.Log("fetch", $"error: {ex}");
                cb(false, ex.Message);
            }
        });
    }

    /// <summary>
    /// An existing local branch is checked out with no fetch. Otherwise the method fetches origin
    /// with its configured refspecs and bases the new branch on origin/&lt;branch&gt; when that
    /// exists, setting it as upstream. If origin/&lt;branch&gt; does not exist, the branch is based
    /// on the current HEAD commit with no upstream. This requires a remote named "origin".
    /// </summary>
    private static void CheckoutPersonalBranch(Repository repo, string branch, string username, string password)
    {
        var local = repo.Branches[branch];
        if (local is not null)
        {
            Commands.Checkout(repo, local);
            return;
        }

        // Fetch so the branch ref exists (may have been pushed since the last clone)
        var remote = repo.Network.Remotes["origin"];
        var fetchOpts = new FetchOptions { CredentialsProvider = MakeCreds(username, password) };
        Commands.Fetch(repo, remote.Name, Array.Empty<string>(), fetchOpts, null);

        var remoteBranch = repo.Branches[$"origin/{branch}"];
        // For example, after a fresh clone whose branch was never pushed, the branch starts at the
        // default branch tip. Pull then throws for lack of an upstream, which the fetch loop
        // tolerates.
        var localBranch  = repo.CreateBranch(branch, remoteBranch?.Tip ?? repo.Head.Tip);
        if (remoteBranch is not null)
            repo.Branches.Update(localBranch, b => b.TrackedBranch = remoteBranch.CanonicalName);
        Commands.Checkout(repo, localBranch);
    }

    /// <summary>Merge origin/main into the current personal branch.</summary>
    public static void MergeFromMain(string email, string password, Callback cb)
    {
        Task.Run(() =>
        {
            try
            {
                var username = GitLabManager.EmailToUsername(email);
                var branch   = BranchName(email);
                Log.Log("merge", $"start email={email} branch={branch}");
                var conflicted = new List<string>();
                foreach (var (url, name) in AppConfig.GitLabRepos)
                {
                    var dest = Path.Combine(AppConfig.CodeDir, name);
                    if (!Repository.IsValid(dest))
                    {
                        Log.Log("merge", $"{name}: not cloned yet, skipping");
                        continue;
                    }
                    // Repos that were never cloned are skipped above, so this method never clones.
                    using var repo = new Repository(dest);
                    CheckoutPersonalBranch(repo, branch, username, password);

                    var fetchOpts = new FetchOptions { CredentialsProvider = MakeCreds(username, password) };
                    // The fetch runs again even if CheckoutPersonalBranch just fetched, because an
                    // existing local branch skips that fetch and origin/main would otherwise be
                    // stale.
                    Commands.Fetch(repo, "origin", Array.Empty<string>(), fetchOpts, null);

                    // origin/main is preferred over origin/master. A repo with neither is skipped
                    // and does not count as conflicted.
                    var mainRef = FindMainRef(repo);
                    if (mainRef is null)
                    {
                        Log.Log("merge", $"{name}: no main/master found, skipping");
                        continue;
                    }

                    var sig = new Signature(email, email, DateTimeOffset.Now);
                    // A conflicted merge leaves the working copy as it was and is reported once
                    // all repos are processed.
                    var result = repo.Merge(repo.Branches[mainRef], sig,
                        new MergeOptions { CommitOnSuccess = true, FailOnConflict = true });
                    Log.Log("merge", $"{name}: {result.Status}");
                    // Conflicted repos are collected so the others still merge. An exception in
                    // any repo instead aborts the rest through the outer catch.
                    if (result.Status == MergeStatus.Conflicts) conflicted.Add(name);
                }
                Log.Log("merge", "done");
                cb(conflicted.Count == 0, conflicted.Count == 0 ? "Merged from main" : "Merge conflicts in " + string.Join(", ", conflicted));
            }
            catch (Exception ex)
            {
                Log.Log("merge", $"error: {ex}");
                cb(false, ex.Message);
            }
        });
    }

    /// <summary>
    /// Returns the short remote-branch name, which repo.Branches accepts as an indexer key.
    /// </summary>
    private static string? FindMainRef(Repository repo)
    {
        foreach (var candidate in new[] { "origin/main", "origin/master" })
            if (repo.Branches[candidate] is not null) return candidate;
        return null;
    }

    /// <summary>Open the code directory in Windows Explorer.</summary>
    public static void OpenDirectory(Callback cb)
    {
        // This runs synchronously on the caller's thread, unlike the git operations.
        try
        {
            if (!Directory.Exists(AppConfig.CodeDir))
            {
                cb(false, "No code yet — fetch first");
                return;
            }
            // Shell execution of a folder path opens it in the shell's default handler for
            // folders.
            Process.Start(new ProcessStartInfo(AppConfig.CodeDir) { UseShellExecute = true });
            cb(true, null);
        }
        catch (Exception ex) { cb(false, ex.Message); }
    }

    /// <summary>Open the code directory in VS Code (if code.cmd is on PATH or known location).</summary>
    public static void OpenInVSCode(Callback cb)
    {
        // The lookup spawns a process and waits for it, so this call blocks the caller.
        var vsCode = FindVSCode();
        if (vsCode is null) { cb(false, "VS Code not found"); return; }
        try
        {
            // The path is quoted so a directory containing spaces reaches VS Code as one argument.
            var psi = new ProcessStartInfo(vsCode, $"\"{AppConfig.CodeDir}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            Process.Start(psi);
            cb(true, null);
        }
        catch (Exception ex) { cb(false, ex.Message); }
    }

    /// <summary>
    /// The method first asks "where" for code.cmd on PATH and takes the first non-blank line,
    /// trimmed so that a trailing "\r" is dropped. If that fails, it checks the per-user install
    /// and then the machine-wide install, and returns null when none of them exists.
    /// </summary>
    private static string? FindVSCode()
    {
        try
        {
            var psi = new ProcessStartInfo("where", "code.cmd")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi)!;
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode == 0)
            {
                var first = output.Split('\n').FirstOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "";
                if (first.Length > 0) return first;
            }
        }
        catch { /* fall through */ }

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new[]
        {
            !string.IsNullOrEmpty(local) ? Path.Combine(local, "Programs", "Microsoft VS Code", "bin", "code.cmd") : "",
            @"C:\Program Files\Microsoft VS Code\bin\code.cmd",
        }.FirstOrDefault(p => p.Length > 0 && File.Exists(p));
    }

    /// <summary>Commit all changes on the personal branch and push to the student's GitLab remote.</summary>
    public static void SubmitChanges(string email, string password, Callback cb)
    {
        Task.Run(() =>
        {
            try
            {
                var username = GitLabManager.EmailToUsername(email);
                var branch  = BranchName(email);

                bool anyChanges = false;
                foreach (var (_, name) in AppConfig.GitLabRepos)
                {
                    var dest = Path.Combine(AppConfig.CodeDir, name);
                    if (!Repository.IsValid(dest)) continue;

                    using var repo = new Repository(dest);
                    // Staging with "*" includes untracked files, so IsDirty below reflects them,
                    // and a clean repo is skipped without an empty commit.
                    Commands.Stage(repo, "*");

                    var status = repo.RetrieveStatus();
                    if (!status.IsDirty) continue;

                    var sig = new Signature(email, email, DateTimeOffset.Now);
                    // The commit goes on HEAD whatever branch is checked out, while the push sends
                    // refs/heads/<branch>. The two match only after fetch or merge has checked out
                    // the personal branch.
                    repo.Commit("Student submission", sig, sig);

                    var remote = repo.Network.Remotes["origin"];
                    var pushOpts = new PushOptions
                    {
                        CredentialsProvider = MakeCreds(username, password),
                    };
                    // A refspec with only a source pushes to the same branch name on origin.
                    repo.Network.Push(remote, $"refs/heads/{branch}", pushOpts);
                    anyChanges = true;
                }

                // ok is true even when nothing changed. An exception stops the loop, but repos
                // already pushed stay pushed.
                cb(true, anyChanges ? "Changes submitted" : "Nothing to submit");
            }
            catch (Exception ex) { cb(false, ex.Message); }
        });
    }

    /// <summary>Wipe the entire code directory (fresh fetch required after).</summary>
    public static void ClearCode(Callback cb)
    {
        Task.Run(() =>
        {
            try
            {
                // A missing directory still reports success.
                if (Directory.Exists(AppConfig.CodeDir))
                {
                    // Remove read-only bits git repos set on .git files
                    foreach (var f in Directory.EnumerateFiles(AppConfig.CodeDir, "*", SearchOption.AllDirectories))
                        File.SetAttributes(f, FileAttributes.Normal);
                    // Clearing the attributes first lets the recursive delete remove git's
                    // read-only object files.
                    Directory.Delete(AppConfig.CodeDir, recursive: true);
                }
                cb(true, "Code cleared");
            }
            catch (Exception ex) { cb(false, ex.Message); }
        });
    }

    /// <summary>
    /// The handler ignores the URL and credential types it is offered and returns the same username
    /// and password for every request.
    /// </summary>
    private static LibGit2Sharp.Handlers.CredentialsHandler MakeCreds(string username, string password)
        => (_, _, _) => new UsernamePasswordCredentials { Username = username, Password = password };
}
