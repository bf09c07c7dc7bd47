/*
 * Wraps repository creation (init, clone) and read-only inspection (status, log, show, diff,
 * blame) as MCP tools over GitService. Creation resolves the target path first, then calls
 * CreateAsync with a folder to run in and the folder of the new repository. Inspection builds a
 * GitArgs list from the caller's options and runs it with ReadAsync in an existing repository.
 * Revisions and branch names go through CheckRef or Ref; file paths go through Paths or are
 * embedded in a revision:path spec.
 */
using System.ComponentModel;
using System.IO;
using GitMcp.Server.Git;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace GitMcp.Server.Tools;

/// <summary>
/// Local inspection and repository-creating commands. Remote writes live in RemoteTools so the
/// network surface stays grep-able.
/// </summary>
[McpServerToolType]
public sealed class RepositoryTools(GitService git)
{
    /// <summary>
    /// Used as the repoPath description both by the inspection tools here and by RemoteTools.
    /// </summary>
    internal const string RepoDescription = "Absolute path of the repository (its working tree, or any folder inside it).";

    [McpServerTool(Name = "git_init", Destructive = false, OpenWorld = false), Description("Create an empty git repository (git init). The folder is created if it does not exist.")]
    public Task<string> Init(
        [Description("Absolute path of the folder to initialize.")] string path,
        [Description("Create a bare repository.")] bool bare = false,
        [Description("Name of the initial branch, e.g. main.")] string? initialBranch = null,
        CancellationToken ct = default)
    {
        // The resolved folder is both where git runs and the repository to create, since the init
        // arguments carry no path and git init then sets up the current folder.
        var directory = git.ResolvePath(path);
        // A null initialBranch skips CheckRef and passes null to Opt; a name such as "main" is
        // checked first.
        var args = new GitArgs("init").Flag(bare, "--bare").Opt("--initial-branch", initialBranch is null ? null : GitArgs.CheckRef(initialBranch, "branch"));
        return git.CreateAsync(directory, directory, args, ct, allowNetwork: false);
    }

    [McpServerTool(Name = "git_clone", Destructive = false, OpenWorld = true), Description("Clone a repository into a new folder (git clone).")]
    public Task<string> Clone(
        [Description("Repository URL or path to clone from.")] string url,
        [Description("Absolute path of the folder to clone into (must not exist or be empty).")] string destination,
        [Description("Branch or tag to check out instead of the remote HEAD.")] string? branch = null,
        [Description("Create a shallow clone with this many commits.")] int? depth = null,
        [Description("Make a bare clone.")] bool bare = false,
        [Description("Also clone submodules.")] bool recurseSubmodules = false,
        CancellationToken ct = default)
    {
        var directory = git.ResolvePath(destination);
        // Git runs from the parent because the destination may not exist yet; GetDirectoryName
        // returns null for a root such as C:\, which has no parent to run in.
        var parent = Path.GetDirectoryName(directory) ?? throw new McpException("The destination cannot be a drive root.");
        var args = new GitArgs("clone")
            .Flag(bare, "--bare").Flag(recurseSubmodules, "--recurse-submodules")
            .Opt("--depth", depth).Opt("--branch", branch is null ? null : GitArgs.CheckRef(branch, "branch"));
        // "--" keeps a url that begins with "-" from being read as an option.
        args.Add("--");
        // The URL is checked like a ref, and the absolute destination follows it, so git clones
        // into the resolved folder rather than into a name derived from the URL.
        args.Add(GitArgs.CheckRef(url, "url"));
        args.Add(directory);
        // The parent is the folder git runs in and directory is the new repository; network access
        // is on because the source may be a remote URL.
        return git.CreateAsync(parent, directory, args, ct, allowNetwork: true);
    }

    [McpServerTool(Name = "git_status", ReadOnly = true), Description("Show the working tree status: current branch, upstream, staged, unstaged and untracked files.")]
    public Task<string> Status(
        [Description(RepoDescription)] string repoPath,
        [Description("Compact one-line-per-file output (git status --short --branch).")] bool @short = false,
        [Description("Also list ignored files.")] bool ignored = false,
        CancellationToken ct = default)
    {
        // @short controls two flags, so short output always carries the branch header line too.
        var args = new GitArgs("status").Flag(@short, "--short").Flag(@short, "--branch").Flag(ignored, "--ignored");
        return git.ReadAsync(repoPath, args, ct);
    }

    [McpServerTool(Name = "git_log", ReadOnly = true), Description("Show commit history (git log).")]
    public Task<string> Log(
        [Description(RepoDescription)] string repoPath,
        [Description("Maximum number of commits.")] int maxCount = 20,
        [Description("Revision or range, e.g. main, HEAD~5..HEAD, origin/main..feature. Default: HEAD.")] string? revision = null,
        [Description("Only commits touching these paths.")] string[]? paths = null,
        [Description("One line per commit (hash and subject).")] bool oneline = false,
        [Description("Custom pretty format, e.g. '%h %an %ad %s'. Overrides oneline.")] string? format = null,
        [Description("Include changed-file statistics.")] bool stat = false,
        [Description("Commits from all branches.")] bool all = false,
        [Description("Filter by author (regex).")] string? author = null,
        [Description("Filter by commit message (regex).")] string? grep = null,
        [Description("Commits newer than this date, e.g. '2 weeks ago' or 2026-01-31.")] string? since = null,
        [Description("Commits older than this date.")] string? until = null,
        [Description("Draw the branch graph.")] bool graph = false,
        CancellationToken ct = default)
    {
        // maxCount is always passed, 20 by default; format wins over oneline because --oneline is
        // added only when format is null.
        var args = new GitArgs("log").Opt("--max-count", maxCount)
            .Flag(oneline && format is null, "--oneline").Opt("--format", format)
            .Flag(stat, "--stat").Flag(all, "--all").Flag(graph, "--graph")
            .Opt("--author", author).Opt("--grep", grep).Opt("--since", since).Opt("--until", until);
        // Refs are not pathspecs, so revision must stay outside Paths().
        args.Ref(revision, "revision");
        // Paths are added only when the array has entries, and always after the revision.
        if (paths is not null && paths.Length != 0)
            args.Paths(paths);
        return git.ReadAsync(repoPath, args, ct);
    }

    [McpServerTool(Name = "git_show", ReadOnly = true), Description("Show a commit (message and patch), or the content of a file at a revision when path is given.")]
    public Task<string> Show(
        [Description(RepoDescription)] string repoPath,
        [Description("Commit, tag or other revision. Default: HEAD.")] string revision = "HEAD",
        [Description("If set, print this file as it was at the revision (path relative to the repository root).")] string? path = null,
        [Description("Only the change summary (--stat), no patch.")] bool stat = false,
        [Description("Only changed file names with status (--name-status), no patch.")] bool nameOnly = false,
        CancellationToken ct = default)
    {
        // The revision is checked even when path is given, because it forms the left side of the
        // revision:path spec.
        var rev = GitArgs.CheckRef(revision, "revision");
        var args = new GitArgs("show");
        // Example: revision HEAD~1 and path src\App.cs become HEAD~1:src/App.cs, with backslashes
        // turned into the forward slashes git uses in paths; stat and nameOnly are not used on
        // this branch.
        if (!string.IsNullOrWhiteSpace(path))
            // A revision:path spec reads a blob; git understands the colon form, not a "-- path" pair.
            args.Add($"{rev}:{path.Replace('\\', '/')}");
        else
            args.Flag(stat, "--stat").Flag(nameOnly, "--name-status").Add(rev);
        return git.ReadAsync(repoPath, args, ct);
    }

    [McpServerTool(Name = "git_diff", ReadOnly = true), Description("Show changes. No revisions: unstaged changes. staged: staged changes. One revision: working tree vs that revision. Two: between them.")]
    public Task<string> Diff(
        [Description(RepoDescription)] string repoPath,
        [Description("Diff the index (staged changes) instead of the working tree.")] bool staged = false,
        [Description("First revision, e.g. HEAD~1, main, or a range like main...feature.")] string? @base = null,
        [Description("Second revision to compare base against.")] string? target = null,
        [Description("Limit to these paths.")] string[]? paths = null,
        [Description("Summary only (--stat).")] bool stat = false,
        [Description("Changed file names with status only (--name-status).")] bool nameOnly = false,
        [Description("Lines of context around each change.")] int? contextLines = null,
        [Description("Ignore whitespace changes (-w).")] bool ignoreWhitespace = false,
        CancellationToken ct = default)
    {
        var args = new GitArgs("diff").Flag(staged, "--cached").Flag(stat, "--stat").Flag(nameOnly, "--name-status").Flag(ignoreWhitespace, "-w");
        // The line count is joined to the flag with no space: contextLines 5 gives -U5, and 0
        // gives -U0, which shows only the changed lines.
        if (contextLines is not null)
            args.Add($"-U{contextLines.Value}");
        // base is added before target, so git compares from base to target; a single base such as
        // main...feature is passed as one revision argument.
        args.Ref(@base, "revision").Ref(target, "revision").Paths(paths);
        return git.ReadAsync(repoPath, args, ct);
    }

    [McpServerTool(Name = "git_blame", ReadOnly = true), Description("Show who last changed each line of a file (git blame).")]
    public Task<string> Blame(
        [Description(RepoDescription)] string repoPath,
        [Description("File path relative to the repository root.")] string path,
        [Description("Blame as of this revision. Default: working tree.")] string? revision = null,
        [Description("First line (1-based).")] int? startLine = null,
        [Description("Last line (inclusive).")] int? endLine = null,
        CancellationToken ct = default)
    {
        var args = new GitArgs("blame");
        // A range is sent when either end is given; a missing start becomes 1 and a missing end
        // leaves nothing after the comma. Example: start 10 alone gives -L10, and end 25 alone
        // gives -L1,25.
        if (startLine is not null || endLine is not null)
            args.Add($"-L{startLine ?? 1},{(endLine is null ? "" : endLine.Value.ToString())}");
        // The revision goes before the file, and the single path is wrapped in an array for Paths.
        args.Ref(revision, "revision").Paths([path]);
        return git.ReadAsync(repoPath, args, ct);
    }
}
