/*
 * Turns each working-tree tool call into one git command line via GitArgs and runs it through
 * GitService.WriteAsync. Input that git would reject less clearly is checked before any process
 * starts: missing paths, a missing commit message or an unknown reset mode throws McpException.
 * Pathspecs always go last, after '--', through GitArgs.Paths.
 */
using System.ComponentModel;
using GitMcp.Server.Git;
using ModelContextProtocol.Server;

namespace GitMcp.Server.Tools;

/// <summary>
/// Tools that change the working tree: staging, committing, resetting, restoring and cleaning.
/// Each is a separate tool so a client can be granted some without the others.
/// </summary>
[McpServerToolType]
public sealed class WorkTreeTools(GitService git)
{
    [McpServerTool(Name = "git_add", Destructive = false)]
    [Description("Stage changes (git add).")]
    public Task<string> Add(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description("Files or pathspecs to stage, relative to the repository root. Use [\".\"] for everything under the root.")] string[]? paths = null,
        [Description("Stage all changes including deletions and untracked files (-A).")] bool all = false,
        [Description("Stage modifications and deletions of tracked files only (-u).")] bool update = false,
        CancellationToken ct = default)
    {
        // -A or -u alone covers the whole tree, so only a call with neither flag needs paths. An
        // empty array counts as missing because Paths would add nothing to it.
        if (!all && !update && (paths is null || paths.Length == 0))
            throw new ModelContextProtocol.McpException("Pass paths, or set all or update.");
        var args = new GitArgs("add").Flag(all, "--all").Flag(update, "--update").Paths(paths);
        return git.WriteAsync(repoPath, args, ct);
    }

    [McpServerTool(Name = "git_restore", Destructive = true)]
    [Description("Restore files (git restore). Default: discard unstaged changes in the working tree. staged=true unstages instead.")]
    public Task<string> Restore(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description("Files or pathspecs to restore.")] string[] paths,
        [Description("Restore the index (unstage).")] bool staged = false,
        [Description("Also restore the working tree when staged is true (discards the changes).")] bool worktree = false,
        [Description("Restore content from this revision instead of the index/HEAD.")] string? source = null,
        CancellationToken ct = default)
    {
        // Unlike add, restore has no whole-tree flag, so paths are always required.
        if (paths is null || paths.Length == 0) throw new ModelContextProtocol.McpException("Pass the paths to restore.");
        // --worktree is emitted only together with --staged. The source is passed through
        // CheckRef, so it is trimmed and checked like other revisions. For example, a source of "
        // " trims to "", passes the '-' check, and Opt then adds nothing.
        var args = new GitArgs("restore").Flag(staged, "--staged").Flag(staged && worktree, "--worktree")
            .Opt("--source", source is null ? null : GitArgs.CheckRef(source, "revision")).Paths(paths);
        return git.WriteAsync(repoPath, args, ct);
    }

    [McpServerTool(Name = "git_rm", Destructive = true)]
    [Description("Remove files from the index and the working tree (git rm).")]
    public Task<string> Remove(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description("Files or pathspecs to remove.")] string[] paths,
        [Description("Only untrack: keep the files on disk (--cached).")] bool cached = false,
        [Description("Allow removing directories (-r).")] bool recursive = false,
        [Description("Remove even with local modifications (-f).")] bool force = false,
        CancellationToken ct = default)
    {
        // The same guard as restore: rm never runs without a pathspec from the caller.
        if (paths is null || paths.Length == 0) throw new ModelContextProtocol.McpException("Pass the paths to remove.");
        var args = new GitArgs("rm").Flag(cached, "--cached").Flag(recursive, "-r").Flag(force, "--force").Paths(paths);
        return git.WriteAsync(repoPath, args, ct);
    }

    [McpServerTool(Name = "git_mv", Destructive = false)]
    [Description("Move or rename a tracked file or folder (git mv).")]
    public Task<string> Move(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description("Current path, relative to the repository root.")] string source,
        [Description("New path.")] string destination,
        [Description("Overwrite an existing destination (-f).")] bool force = false,
        CancellationToken ct = default)
    {
        // Both paths land after '--', for example ["mv","--","a.txt","b.txt"], and git mv treats
        // the last one as the destination. Paths drops blank entries, so a blank source or
        // destination leaves only one path in the vector.
        var args = new GitArgs("mv").Flag(force, "--force").Paths([source, destination]);
        return git.WriteAsync(repoPath, args, ct);
    }

    [McpServerTool(Name = "git_commit", Destructive = false)]
    [Description("Record staged changes as a commit (git commit).")]
    public Task<string> Commit(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description("Commit message. Optional only with amend (keeps the old message).")] string? message = null,
        [Description("Stage modified and deleted tracked files first (-a).")] bool all = false,
        [Description("Replace the last commit (--amend).")] bool amend = false,
        [Description("Allow a commit with no changes.")] bool allowEmpty = false,
        [Description("Override the author, e.g. 'Jane Doe <jane@example.com>'.")] string? author = null,
        [Description("Skip pre-commit and commit-msg hooks.")] bool noVerify = false,
        [Description("Add a Signed-off-by trailer.")] bool signoff = false,
        [Description("Commit only these paths (their current content), ignoring other staged changes.")] string[]? paths = null,
        CancellationToken ct = default)
    {
        // An amend without a message keeps the previous one, so only a plain commit must carry a
        // message.
        if (string.IsNullOrEmpty(message) && !amend)
        {
            throw new ModelContextProtocol.McpException("A commit message is required.");
        }
        var args = new GitArgs("commit").Flag(all, "--all").Flag(amend, "--amend")
            .Flag(allowEmpty, "--allow-empty").Flag(noVerify, "--no-verify").Flag(signoff, "--signoff")
            .Opt("--author", author);
        // --no-edit stops git from opening an editor for the amended message. Otherwise the
        // message goes in as a single --message= argument, which keeps newlines intact.
        if (string.IsNullOrEmpty(message)) args.Add("--no-edit");
        else args.Add("--message=" + message);
        // Paths is added after every option and the message, so the '--' separator always comes
        // last.
        args.Paths(paths);
        return git.WriteAsync(repoPath, args, ct);
    }

    [McpServerTool(Name = "git_reset", Destructive = true)]
    [Description("Move the current branch to a revision (git reset). With paths: unstage those paths (mode is ignored).")]
    public Task<string> Reset(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description("soft (keep index and files), mixed (keep files, reset index), hard (discard everything), keep or merge.")] string mode = "mixed",
        [Description("Revision to reset to. Default: HEAD.")] string? target = null,
        [Description("Only reset these paths in the index.")] string[]? paths = null,
        CancellationToken ct = default)
    {
        var args = new GitArgs("reset");
        // In this branch mode is neither validated nor added. For example, mode "bogus" with paths
        // ["a"] yields ["reset","--","a"], and target, if given, sits before the '--'.
        if (paths is { Length: > 0 })
        {
            args.Ref(target, "revision").Paths(paths);
        }
        else
        {
            // Mode is trimmed and lowercased before the check, so " Hard " becomes --hard. The
            // error message quotes the caller's original text.
            var m = mode.Trim().ToLowerInvariant();
            if (m is not ("soft" or "mixed" or "hard" or "keep" or "merge"))
                throw new ModelContextProtocol.McpException($"Unknown reset mode '{mode}'. Use soft, mixed, hard, keep or merge.");
            // The mode flag precedes the target, so the vector reads reset --<mode> [<revision>].
            // A null target adds nothing.
            args.Add("--" + m);
            args.Ref(target, "revision");
        }
        return git.WriteAsync(repoPath, args, ct);
    }

    [McpServerTool(Name = "git_clean", Destructive = true)]
    [Description("Delete untracked files (git clean). Runs as a dry run unless dryRun is false.")]
    public Task<string> Clean(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description("Only list what would be deleted (default true). Set false to actually delete.")] bool dryRun = true,
        [Description("Also remove untracked directories (-d).")] bool directories = false,
        [Description("Also remove ignored files (-x).")] bool ignored = false,
        [Description("Remove only ignored files (-X).")] bool onlyIgnored = false,
        [Description("Limit to these paths.")] string[]? paths = null,
        CancellationToken ct = default)
    {
        // Exactly one of --dry-run or --force is always present, so the default call only lists.
        // -x is suppressed when onlyIgnored is set, so at most one of -x and -X reaches git. For
        // example, ignored=true with onlyIgnored=true yields clean --dry-run -X.
        var args = new GitArgs("clean", dryRun ? "--dry-run" : "--force").Flag(directories, "-d")
            .Flag(ignored && !onlyIgnored, "-x").Flag(onlyIgnored, "-X").Paths(paths);
        return git.WriteAsync(repoPath, args, ct);
    }
}
