using System.Diagnostics;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace GitMcp.Server.Tests;

/// <summary>
/// The built server, started the way an MCP client starts it (dotnet GitMcp.Server.dll over
/// stdio), with HOME a fresh temporary folder so the trial and the global git config start new.
/// </summary>
public sealed class Server : IAsyncDisposable
{
    private static readonly string Dll = Path.Combine(AppContext.BaseDirectory, "GitMcp.Server.dll");

    private McpClient _client = null!;

    /// <summary>The server's HOME; the tests' repositories live in it too.</summary>
    public string Home { get; } = Directory.CreateTempSubdirectory("gitmcp-").FullName;

    public static async Task<Server> StartAsync(string? trialStart = null, params string[] args)
    {
        var server = new Server();
        if (trialStart is not null) server.WriteTrialStart(trialStart);
        server._client = await McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = "dotnet",
            Arguments = [Dll, .. args],
            EnvironmentVariables = Environment(server.Home),
            // The client waits this long for the server to go before it ends it; the tests are done by then.
            ShutdownTimeout = TimeSpan.Zero,
        }));
        return server;
    }

    /// <summary>Records the trial's first day, as the licensing stand-in keeps it under HOME.</summary>
    public void WriteTrialStart(string day)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Home, ".local", "share", "GitMcp"));
        File.WriteAllText(Path.Combine(folder.FullName, "trial-start"), day);
    }

    private static Dictionary<string, string?> Environment(string home) =>
        new() { ["HOME"] = home, ["XDG_DATA_HOME"] = null, ["XDG_CONFIG_HOME"] = null, ["GIT_CONFIG_GLOBAL"] = null };

    public string PathOf(string name) => Path.Combine(Home, name);

    public async Task<List<string>> ToolNamesAsync() => (await _client.ListToolsAsync()).Select(t => t.Name).ToList();

    /// <summary>Calls a tool that must succeed and returns its text.</summary>
    public async Task<string> CallAsync(string tool, object? args = null)
    {
        var result = await _client.CallToolAsync(tool, Arguments(args));
        var text = Text(result);
        Assert.False(result.IsError == true, $"{tool} failed: {text}");
        return text;
    }

    /// <summary>Calls a tool that must fail and returns the error the client got.</summary>
    public async Task<string> FailAsync(string tool, object? args = null)
    {
        try
        {
            var result = await _client.CallToolAsync(tool, Arguments(args));
            Assert.True(result.IsError, $"{tool} did not fail: {Text(result)}");
            return Text(result);
        }
        catch (McpException e)
        {
            return e.Message;
        }
    }

    /// <summary>A new repository made with the tools: git_init, then the committer's name and e-mail.</summary>
    public async Task<string> NewRepoAsync(string name)
    {
        var repo = PathOf(name);
        await CallAsync("git_init", new { path = repo, initialBranch = "main" });
        await CallAsync("git_config_set", new { repoPath = repo, key = "user.name", value = "Test" });
        await CallAsync("git_config_set", new { repoPath = repo, key = "user.email", value = "test@example.com" });
        return repo;
    }

    /// <summary>Writes a file and commits it with git_add and git_commit.</summary>
    public async Task CommitFileAsync(string repo, string file, string content, string message)
    {
        File.WriteAllText(Path.Combine(repo, file), content);
        await CallAsync("git_add", new { repoPath = repo, paths = new[] { file } });
        await CallAsync("git_commit", new { repoPath = repo, message });
    }

    /// <summary>Runs git directly, to look at a repository after a tool changed it.</summary>
    public static string Git(string repo, params string[] args) =>
        Run(new ProcessStartInfo("git") { WorkingDirectory = repo }, args).Output.Trim();

    /// <summary>Runs the server's command line with this HOME and returns its exit code and output.</summary>
    public (int ExitCode, string Output) RunCommandLine(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet");
        foreach (var (key, value) in Environment(Home))
            if (value is null) start.Environment.Remove(key); else start.Environment[key] = value;
        return Run(start, [Dll, .. args]);
    }

    private static (int ExitCode, string Output) Run(ProcessStartInfo start, IEnumerable<string> args)
    {
        start.RedirectStandardOutput = true;
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private static Dictionary<string, object?>? Arguments(object? args) =>
        args?.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(args));

    private static string Text(CallToolResult result) =>
        string.Join("\n", result.Content.OfType<TextContentBlock>().Select(c => c.Text));

    public async ValueTask DisposeAsync()
    {
        await _client.DisposeAsync();
        Directory.Delete(Home, recursive: true);
    }
}
