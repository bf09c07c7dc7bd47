using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using ModelContextProtocol;

namespace GitMcp.Server.Git;

/// <summary>
/// Runs git for every tool. Paths are checked against the allowed roots, reads of one repository
/// run side by side and writes one at a time (also across server processes, through a lock file),
/// and git's answer or failure is turned into the text the client gets.
/// </summary>
public sealed class GitService(GitMcpOptions options)
{
    private const string NoOutput = "(done, no output)";

    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>One lock a repository, keyed by its root folder (or by a label such as &lt;global-config&gt;).</summary>
    private readonly ConcurrentDictionary<string, AsyncReaderWriterLock> _locks = new(StringComparer.FromComparison(PathComparison));

    /// <summary>
    /// The full form of an absolute path. A blank or relative path is refused, and so is a path
    /// outside every allowed root when roots are set.
    /// </summary>
    public string ResolvePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new McpException($"'{path}' is not an absolute path.");
        var full = Path.GetFullPath(path);
        if (options.AllowedRoots.Length > 0 && !options.AllowedRoots.Any(root => IsUnder(full, root)))
            throw new McpException($"'{full}' is outside the allowed roots ({string.Join(", ", options.AllowedRoots)}).");
        return full;
    }

    public Task<string> ReadAsync(string repoPath, IEnumerable<string> args, CancellationToken ct, int[]? okExitCodes = null)
    {
        var directory = ExistingFolder(repoPath);
        return LockedAsync(RepositoryRoot(directory), write: false, ct,
            () => GitAsync(directory, args, allowNetwork: false, ct, okExitCodes));
    }

    public Task<string> WriteAsync(string repoPath, IEnumerable<string> args, CancellationToken ct, bool allowNetwork = false, bool backup = true)
    {
        var directory = ExistingFolder(repoPath);
        return LockedAsync(RepositoryRoot(directory), write: true, ct, async () =>
        {
            if (backup) await BackupAsync(directory, args, ct);
            return await GitAsync(directory, args, allowNetwork, ct);
        });
    }

    /// <summary>For git init and clone: the working folder is made when missing.</summary>
    public Task<string> CreateAsync(string workingDirectory, string repoDirectory, IEnumerable<string> args, CancellationToken ct, bool allowNetwork)
    {
        Directory.CreateDirectory(workingDirectory);
        return LockedAsync(RepositoryRoot(repoDirectory), write: true, ct,
            () => GitAsync(workingDirectory, args, allowNetwork, ct));
    }

    /// <summary>Runs git in a folder no caller named; the label stands for the repository.</summary>
    public Task<string> RunInAsync(string workingDirectory, string label, bool write, IEnumerable<string> args, CancellationToken ct, int[]? okExitCodes = null) =>
        LockedAsync(label, write, ct, () => GitAsync(workingDirectory, args, allowNetwork: false, ct, okExitCodes));

    private static bool IsUnder(string path, string root)
    {
        var prefix = Path.GetFullPath(root);
        if (!Path.EndsInDirectorySeparator(prefix)) prefix += Path.DirectorySeparatorChar;
        return (Path.TrimEndingDirectorySeparator(path) + Path.DirectorySeparatorChar).StartsWith(prefix, PathComparison);
    }

    private string ExistingFolder(string repoPath)
    {
        var directory = ResolvePath(repoPath);
        if (!Directory.Exists(directory))
            throw new McpException($"'{directory}' is not an existing folder.");
        return directory;
    }

    /// <summary>The nearest folder at or above the path that holds a .git entry, else the path itself.</summary>
    private static string RepositoryRoot(string path)
    {
        for (var folder = path; folder is not null; folder = Path.GetDirectoryName(folder))
            if (Path.Exists(Path.Combine(folder, ".git")))
                return folder;
        return path;
    }

    /// <summary>
    /// Runs <paramref name="run"/> under the read or write side of the repository's lock; a write
    /// also holds the repository's lock file. Waiting gives up after LockTimeoutSeconds.
    /// </summary>
    private async Task<string> LockedAsync(string key, bool write, CancellationToken ct, Func<Task<string>> run)
    {
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(TimeSpan.FromSeconds(options.LockTimeoutSeconds));
        try
        {
            var gate = _locks.GetOrAdd(key, _ => new AsyncReaderWriterLock());
            using var held = await (write ? gate.WriteAsync(wait.Token) : gate.ReadAsync(wait.Token));
            using var file = write ? await LockFileAsync(key, wait.Token) : null;
            return await run();
        }
        catch (OperationCanceledException) when (wait.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new McpException($"Another write is running on {key}; gave up waiting after {options.LockTimeoutSeconds} seconds.");
        }
    }

    /// <summary>Holds a lock file of the repository open with no sharing, so another server process waits for it.</summary>
    private async Task<FileStream> LockFileAsync(string key, CancellationToken ct)
    {
        var folder = options.LockDirectory ?? Path.Combine(Path.GetTempPath(), "gitmcp-locks");
        Directory.CreateDirectory(folder);
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16] + ".lock";
        while (true)
        {
            try
            {
                return new FileStream(Path.Combine(folder, name), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                await Task.Delay(100, ct);
            }
        }
    }

    /// <summary>
    /// Keeps the local changes of tracked files under refs/gitmcp/backup before a write, so what a
    /// reset, restore, clean or stash drop throws away can be brought back.
    /// </summary>
    private async Task BackupAsync(string directory, IEnumerable<string> args, CancellationToken ct)
    {
        var stash = await RunAsync(directory, ["stash", "create"], allowNetwork: false, ct);
        var id = stash.StdOut.Trim();
        // No commit yet, a conflict or no local changes: there is nothing to keep.
        if (!stash.Success || id.Length == 0) return;
        await GitAsync(directory, ["update-ref", "--create-reflog", "-m", $"before git {args.FirstOrDefault()}", "refs/gitmcp/backup", id], allowNetwork: false, ct);
    }

    /// <summary>Runs git and turns its result into the answer, or throws McpException on failure.</summary>
    private async Task<string> GitAsync(string directory, IEnumerable<string> args, bool allowNetwork, CancellationToken ct, int[]? okExitCodes = null)
    {
        var result = await RunAsync(directory, args, allowNetwork, ct);
        if (result.TimedOut)
            throw new McpException($"git {args.FirstOrDefault()} timed out after {Timeout(allowNetwork)} seconds.");
        if (!result.Success && okExitCodes?.Contains(result.ExitCode) != true)
            throw new McpException($"git {args.FirstOrDefault()} failed with exit code {result.ExitCode}: {result.StdErr.Trim()}");
        var answer = (result.StdOut.TrimEnd() + "\n" + result.StdErr).Trim();
        if (answer.Length == 0) answer = NoOutput;
        return result.OutputDropped ? $"{answer}\n(output cut at {options.MaxOutputChars} characters)" : answer;
    }

    private int Timeout(bool allowNetwork) => allowNetwork ? options.NetworkTimeoutSeconds : options.CommandTimeoutSeconds;

    private async Task<GitResult> RunAsync(string directory, IEnumerable<string> args, bool allowNetwork, CancellationToken ct)
    {
        var start = new ProcessStartInfo(options.GitPath)
        {
            WorkingDirectory = directory,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // A command meant to stay local can't reach a remote.
        if (!allowNetwork)
        {
            start.ArgumentList.Add("-c");
            start.ArgumentList.Add("protocol.allow=never");
        }
        foreach (var arg in args) start.ArgumentList.Add(arg);

        using var process = Process.Start(start)!;
        process.StandardInput.Close();
        var stdout = ReadCappedAsync(process.StandardOutput);
        var stderr = ReadCappedAsync(process.StandardError);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromSeconds(Timeout(allowNetwork)));
        var timedOut = false;
        try
        {
            await process.WaitForExitAsync(limit.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(CancellationToken.None);
            ct.ThrowIfCancellationRequested();
            timedOut = true;
        }
        var (output, outputDropped) = await stdout;
        var (error, errorDropped) = await stderr;
        return new GitResult(process.ExitCode, output, error, timedOut, outputDropped || errorDropped);
    }

    /// <summary>Keeps at most MaxOutputChars characters; the rest is read and thrown away.</summary>
    private async Task<(string Text, bool Dropped)> ReadCappedAsync(StreamReader reader)
    {
        var text = new StringBuilder();
        var buffer = new char[8192];
        var dropped = false;
        int read;
        while ((read = await reader.ReadAsync(buffer)) > 0)
        {
            var keep = Math.Min(read, options.MaxOutputChars - text.Length);
            text.Append(buffer, 0, keep);
            dropped |= keep < read;
        }
        return (text.ToString(), dropped);
    }
}
