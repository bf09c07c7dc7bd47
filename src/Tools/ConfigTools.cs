/*
 * Exposes git config reads, writes and listings, plus a general git_run command, as MCP tools over
 * GitService. Get, Set and List build GitArgs lists, with ScopeFlag turning the scope text into
 * --local, --global, --system or --worktree. They then hand off to the private RunAsync, which
 * picks where git runs: the temp folder for global or system scope, otherwise the given
 * repository. Run skips RunAsync and calls GitService directly, choosing its read or write path
 * from the caller's readOnly flag.
 */
using System.ComponentModel;
using System.IO;
using GitMcp.Server.Git;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace GitMcp.Server.Tools;

[McpServerToolType]
public sealed class ConfigTools(GitService git)
{
    private const string ScopeDescription = "local (default, needs repoPath), global (user), system, or worktree.";
    private const string ConfigRepoDescription = "Absolute repository path. Required for local scope; optional for global/system.";

    /// <summary>Reads a config value. git exits 1 when the key is unset, which is a normal answer here.</summary>
    [McpServerTool(Name = "git_config_get", ReadOnly = true), Description("Read a git config value. Without scope, returns the effective value (local overrides global overrides system).")]
    public async Task<string> Get(
        [Description("Config key, e.g. user.name or remote.origin.url.")] string key,
        [Description(ConfigRepoDescription)] string? repoPath = null,
        [Description("local (default, needs repoPath), global (user), system, or worktree. Omit for the effective value.")] string? scope = null,
        [Description("Return every value of a multi-valued key (--get-all).")] bool all = false,
        CancellationToken ct = default)
    {
        // ScopeFlag(scope) is evaluated before Flag sees its condition, so an unrecognised scope
        // such as "repo" throws McpException here, before any git process starts.
        var args = new GitArgs("config").Flag(!string.IsNullOrWhiteSpace(scope), ScopeFlag(scope))
            .Flag(true, all ? "--get-all" : "--get");
        // Exit code 1, git's answer for an unset key, is listed in okExitCodes, which RunAsync
        // forwards to GitService; the checked key goes last, after --get or --get-all.
        var output = await RunAsync(repoPath, scope, write: false, [.. args, GitArgs.CheckRef(key, "key")], ct, [1]);
        // Only the exact text "(done, no output)" becomes a not-set message; any other output,
        // such as the value itself, is returned unchanged.
        return output == "(done, no output)" ? $"{key} is not set." : output;
    }

    [McpServerTool(Name = "git_config_set", Destructive = false), Description("Set (or with unset, remove) a git config value.")]
    public Task<string> Set(
        [Description("Config key, e.g. user.email.")] string key,
        [Description("Value to set. Ignored with unset.")] string? value = null,
        [Description(ConfigRepoDescription)] string? repoPath = null,
        [Description(ScopeDescription)] string scope = "local",
        [Description("Remove the key instead (--unset).")] bool unset = false,
        CancellationToken ct = default)
    {
        // With unset false, a missing value would leave git config with just a key, which git
        // treats as a read, so a value is required.
        if (!unset && value is null)
            throw new McpException("Pass value, or set unset.");
        var args = new GitArgs("config").Flag(!string.IsNullOrWhiteSpace(scope), ScopeFlag(scope));
        // Order matters: --unset must come before the key, and when setting, the value follows the
        // key; value! cannot be null here because of the check above.
        if (unset) { args.Add("--unset"); args.Add(GitArgs.CheckRef(key, "key")); }
        else { args.Add(GitArgs.CheckRef(key, "key")); args.Add(value!); }
        return RunAsync(repoPath, scope, write: true, args, ct);
    }

    [McpServerTool(Name = "git_config_list", ReadOnly = true), Description("List config values with the file each comes from.")]
    public Task<string> List(
        [Description(ConfigRepoDescription)] string? repoPath = null,
        [Description("local (default, needs repoPath), global (user), system, or worktree. Omit for all scopes.")] string? scope = null,
        CancellationToken ct = default)
    {
        var args = new GitArgs("config", "--list", "--show-origin").Flag(!string.IsNullOrWhiteSpace(scope), ScopeFlag(scope));
        return RunAsync(repoPath, scope, write: false, args, ct);
    }

    /// <summary>Escape hatch for anything without a dedicated tool; arguments are still shell-free.</summary>
    [McpServerTool(Name = "git_run", Destructive = true, OpenWorld = true), Description("Run any other git command, e.g. [\"rev-parse\", \"HEAD\"] or [\"worktree\", \"list\"]. Do not include 'git' or '-C'. Interactive commands (rebase -i, add -p, editors) are not supported.")]
    public Task<string> Run(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description("Arguments after 'git'.")] string[] args,
        [Description("True if the command only reads, so it can run in parallel with other reads.")] bool readOnly = false,
        CancellationToken ct = default)
    {
        if (args is null || args.Length == 0)
            throw new McpException("Pass the git arguments.");
        // Catches "-C d:/repo" and other global options that would ignore repoPath.
        if (args[0].StartsWith('-'))
            throw new McpException("Start args with the git subcommand (e.g. \"rev-parse\"). Global options such as -C, -c or --git-dir are not allowed; use repoPath to choose the repository.");
        // Writes pass true as the last WriteAsync argument, which turns on network access, because
        // an arbitrary command may contact a remote; reads go through ReadAsync, which takes no
        // such flag.
        return readOnly ? git.ReadAsync(repoPath, args, ct) : git.WriteAsync(repoPath, args, ct, true);
    }

    /// <summary>
    /// Decides where config commands run. Example: scope " Global " normalises to "global" and runs
    /// in the temp folder under the label "&lt;global-config&gt;", with the write flag passed
    /// through; scope "local" with no repoPath throws.
    /// </summary>
    private Task<string> RunAsync(string? repoPath, string? scope, bool write, IEnumerable<string> args, CancellationToken ct, int[]? okExitCodes = null)
    {
        var normalized = scope?.Trim().ToLowerInvariant();
        if (normalized is "global" or "system")
            return git.RunInAsync(Path.GetTempPath(), $"<{normalized}-config>", write, args, ct, okExitCodes);
        // Global keeps working when the current editor workspace is unrelated to the user's repos.
        if (string.IsNullOrWhiteSpace(repoPath))
        {
            // Without a repository, only an unscoped read can go on; writes and the local or
            // worktree scope need a repository, so both throw.
            if (write || !string.IsNullOrEmpty(normalized))
                throw new McpException("repoPath is required unless scope is global or system.");
            // write is always false on this path, because a write without a repository was
            // rejected just above.
            return git.RunInAsync(Path.GetTempPath(), "<global-config>", false, args, ct, okExitCodes);
        }
        // On the repository path, writes get network access off and no accepted exit codes, while
        // reads forward okExitCodes, which only Get sets.
        return write ? git.WriteAsync(repoPath, args, ct, false) : git.ReadAsync(repoPath, args, ct, okExitCodes);
    }

    /// <summary>
    /// Trims and lowercases before matching, so "WORKTREE" yields --worktree; null, empty or blank
    /// text maps to an empty string, and every caller pairs that case with a false Flag condition.
    /// </summary>
    private static string ScopeFlag(string? scope) => scope?.Trim().ToLowerInvariant() switch
    {
        null or "" => "",
        "local" => "--local",
        "global" => "--global",
        "system" => "--system",
        "worktree" => "--worktree",
        _ => throw new McpException($"Unknown scope '{scope}'. Use local, global, system or worktree.")
    };
}
