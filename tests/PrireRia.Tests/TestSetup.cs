/*
 * Prepares everything the PrireRia tests depend on. It runs as a module initializer before any
 * test. It starts the backend app on a loopback port chosen at runtime and adds one pupil with a
 * known password and balances. It then creates two bare git repositories, each with a main branch.
 * Finally it writes the settings file that points the content, auth, rewards and token URLs at
 * that backend, and the repository list at the local repositories.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using LibGit2Sharp;
using Microsoft.AspNetCore.Builder;
using PrireriaBackend;

namespace PrireRia.Tests;

/// <summary>
/// Before any test: the backend stand-in on a free loopback port, local bare repos, and PrireRia's
/// settings file pointing at both (AppConfig reads it once).
/// </summary>
public static class TestSetup
{
    public static readonly BackendState Backend = new();
    /// <summary>
    /// A new GUID per run keeps the temporary directories of different runs apart.
    /// </summary>
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "prireria-tests-" + Guid.NewGuid().ToString("N"));
    public static string Remotes => Path.Combine(Root, "remotes");
    public static WebApplication? App;
    public const string Pupil = "pupil@school.example";
    public const string Password = "secret";

    [ModuleInitializer]
    public static void Init()
    {
        // Binding to port 0 makes the OS pick a free port. The listener is stopped at once so that
        // the backend can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var url = $"http://127.0.0.1:{port}";
        App = PrireriaBackend.Backend.Create(new[] { "--urls", url }, Backend);
        App.StartAsync().GetAwaiter().GetResult();
        // The pupil is added after StartAsync, which still happens before any test runs. The
        // balances start at 10 PIA and 0 DBL.
        Backend.Pupils[Pupil] = new Pupil { Password = Password, Balances = { ["PIA"] = 10, ["DBL"] = 0 } };

        foreach (var name in new[] { "alpha", "beta" }) CreateRemote(name);
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "prireria.settings.json"), JsonSerializer.Serialize(new
        {
            config_dir = Path.Combine(Root, "config"),
            log_dir = Path.Combine(Root, "logs"),
            code_dir = Path.Combine(Root, "code"),
            content_base_url = url + "/",
            auth_base_url = url + "/sw",
            camerlengo_url = url + "/rewards/",
            token_service_url = url,
            gitlab_repos = new[] { "alpha", "beta" }.Select(n => new { url = Path.Combine(Remotes, n + ".git"), name = n }),
        }));
    }

    /// <summary>A bare repo whose main holds README.md.</summary>
    private static void CreateRemote(string name)
    {
        // Starting from an empty bare repo, the steps clone it, commit README.md, create main at
        // that commit and push main back to the bare repo.
        var bare = Path.Combine(Remotes, name + ".git");
        Repository.Init(bare, isBare: true);
        var work = Path.Combine(Root, "seed-" + name);
        Repository.Clone(bare, work);
        using var repo = new Repository(work);
        File.WriteAllText(Path.Combine(work, "README.md"), name);
        Commands.Stage(repo, "*");
        var sig = new Signature("teacher", "teacher@school.example", DateTimeOffset.Now);
        repo.Commit("start", sig, sig);
        // main is created at the first commit and checked out, so the push below has a local main
        // to send.
        Commands.Checkout(repo, repo.CreateBranch("main"));
        repo.Network.Push(repo.Network.Remotes["origin"], "refs/heads/main:refs/heads/main");
        // The bare repo's default branch is main, so clones check it out.
        File.WriteAllText(Path.Combine(bare, "HEAD"), "ref: refs/heads/main\n");
    }
}
