/*
 * Exposes git branch, switch and history-rewriting commands as MCP tools. Each tool turns its
 * parameters into a GitArgs command line, checking names and revisions through Ref, Refs or
 * CheckRef, and hands it to the injected GitService. Branch listing goes through ReadAsync. Every
 * other tool goes through WriteAsync with backup set to false. Merge, rebase, cherry-pick and
 * revert first pass their action through Sequencer, so a continue or abort request returns before
 * any start-only input is required.
 */
using System.ComponentModel;
using GitMcp.Server.Git;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace GitMcp.Server.Tools;

/// <summary>
/// The primary constructor captures the GitService that every tool method uses; the class keeps no
/// other state.
/// </summary>
[McpServerToolType]
public sealed class BranchTools(GitService git)
{
    [McpServerTool(Name = "git_branch_list", ReadOnly = true),
     Description("List branches. The current branch is marked with '*'.")]
    public Task<string> List(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description("Include remote-tracking branches (-a).")] bool all = false,
        [Description("Only remote-tracking branches (-r).")] bool remotes = false,
        [Description("Show last commit and upstream/ahead/behind (-vv).")] bool verbose = false,
        [Description("Only branches matching this glob, e.g. 'feature/*'.")] string? pattern = null,
        [Description("Only branches merged into this revision.")] string? merged = null,
        CancellationToken ct = default)
    {
        // When all is set, remotes is dropped, because --all already lists remote-tracking
        // branches. A null merged skips CheckRef entirely, so only a supplied revision is
        // validated.
        var a = new GitArgs("branch")
            .Flag(all, "--all")
            .Flag(remotes && !all, "--remotes")
            .Flag(verbose, "-vv")
            .Opt("--merged", merged is null ? null : GitArgs.CheckRef(merged, "revision"));
        // The pattern goes after --list because a bare name after git branch would create a branch
        // instead of filtering the list. An empty or whitespace-only pattern adds nothing.
        if (!string.IsNullOrWhiteSpace(pattern))
        {
            a.Add("--list");
            a.Ref(pattern, "pattern");
        }
        // This is the only tool in the class that uses the read path; all the others call
        // WriteAsync.
        return git.ReadAsync(repoPath, a, ct);
    }

    [McpServerTool(Name = "git_branch_create", Destructive = false),
     Description("Create a branch without switching to it (use git_switch with create to do both).")]
    public Task<string> Create(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description("New branch name.")] string name,
        [Description("Commit or branch to start from. Default: HEAD.")] string? startPoint = null,
        [Description("Reset the branch if it already exists (-f).")] bool force = false,
        CancellationToken ct = default)
    {
        // Argument order follows git branch <name> [<start-point>], so the name must be added
        // before the start point.
        var a = new GitArgs("branch").Flag(force, "--force").Ref(name, "branch name").Ref(startPoint, "start point");
        return git.WriteAsync(repoPath, a, ct, backup: false);
    }

    [McpServerTool(Name = "git_branch_delete", Destructive = true),
     Description("Delete a local branch (-d, or -D with force). To delete a remote branch use git_push with delete.")]
    public Task<string> Delete(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description("Branch to delete.")] string name,
        [Description("Delete even if not fully merged (-D).")] bool force = false,
        CancellationToken ct = default)
    {
        // With -d, git refuses to delete a branch that is not fully merged; force switches to -D,
        // which deletes it anyway.
        var a = new GitArgs("branch", force ? "-D" : "-d").Ref(name, "branch name");
        return git.WriteAsync(repoPath, a, ct, backup: false);
    }

    [McpServerTool(Name = "git_branch_rename", Destructive = false),
     Description("Rename a branch (git branch -m). Renames the current branch when oldName is omitted.")]
    public Task<string> Rename(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description("New name.")] string newName,
        [Description("Branch to rename. Default: current branch.")] string? oldName = null,
        [Description("Overwrite an existing branch with the new name (-M).")] bool force = false,
        CancellationToken ct = default)
    {
        // The old name is added before the new one, matching git branch -m [<old>] <new>. With
        // oldName omitted, git renames the current branch.
        var a = new GitArgs("branch", force ? "-M" : "-m").Ref(oldName, "branch name").Ref(newName, "branch name");
        return git.WriteAsync(repoPath, a, ct, backup: false);
    }

    [McpServerTool(Name = "git_checkout", Destructive = true),
     Description("git checkout: switch to a branch/commit, or with paths restore those files from a revision (default: index).")]
    public Task<string> Checkout(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description("Branch, tag or commit. Optional when paths are given.")] string? target = null,
        [Description("Create this new branch at target and switch to it (-b).")] string? newBranch = null,
        [Description("Restore these paths instead of switching branches.")] string[]? paths = null,
        [Description("Throw away local changes when switching (-f).")] bool force = false,
        CancellationToken ct = default)
    {
        // With paths given, git checkout restores files rather than switching, so target may be
        // left out. The revision is added before the paths, and with no target the files are
        // restored from the index.
        var a = new GitArgs("checkout").Flag(force, "--force");
        if (paths is { Length: > 0 })
            a.Ref(target, "revision").Paths(paths);
        else
        {
            // Switching needs something to switch to. For example, newBranch "fix" with no target
            // gives git checkout -b fix, which starts the branch at HEAD.
            if (string.IsNullOrWhiteSpace(target) && string.IsNullOrWhiteSpace(newBranch))
                throw new McpException("Pass target, newBranch or paths.");
            if (!string.IsNullOrWhiteSpace(newBranch)) { a.Add("-b"); a.Ref(newBranch, "branch name"); }
            a.Ref(target, "revision");
        }
        return git.WriteAsync(repoPath, a, ct, backup: false);
    }

    [McpServerTool(Name = "git_switch", Destructive = false),
     Description("Switch branches (git switch), optionally creating the branch.")]
    public Task<string> Switch(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description("Branch to switch to (or to create). With detach: any commit.")] string branch,
        [Description("Create the branch (-c).")] bool create = false,
        [Description("Create or reset the branch (-C).")] bool forceCreate = false,
        [Description("Where a created branch starts. Default: HEAD.")] string? startPoint = null,
        [Description("Detach HEAD at the commit instead of switching to a branch.")] bool detach = false,
        [Description("Discard local changes that would block the switch.")] bool discardChanges = false,
        CancellationToken ct = default)
    {
        // When both create and forceCreate are set, only -C is emitted, so git never receives both
        // -c and -C. The branch is added before the start point, matching git switch's argument
        // order.
        var a = new GitArgs("switch")
            .Flag(discardChanges, "--discard-changes")
            .Flag(detach, "--detach")
            .Flag(forceCreate, "-C")
            .Flag(create && !forceCreate, "-c")
            .Ref(branch, "branch")
            .Ref(startPoint, "start point");
        return git.WriteAsync(repoPath, a, ct, backup: false);
    }

    /// <summary>
    /// This text is shared by the action parameter of all four sequencer-style tools, and its
    /// option list matches what Sequencer accepts.
    /// </summary>
    private const string ActionDescription =
        "start (default) begins the operation; continue, abort, skip or quit act on one that stopped on conflicts.";

    [McpServerTool(Name = "git_merge", Destructive = false),
     Description("Merge branches into the current branch, or continue/abort a merge that stopped on conflicts.")]
    public Task<string> Merge(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description("Branches or commits to merge (for action start).")] string[]? branches = null,
        [Description(ActionDescription)] string action = "start",
        [Description("Always create a merge commit (--no-ff).")] bool noFastForward = false,
        [Description("Refuse unless it can fast-forward (--ff-only).")] bool fastForwardOnly = false,
        [Description("Squash the changes into the index without committing (--squash).")] bool squash = false,
        [Description("Stop before committing (--no-commit).")] bool noCommit = false,
        [Description("Merge commit message.")] string? message = null,
        [Description("Strategy option, e.g. ours or theirs (-X).")] string? strategyOption = null,
        CancellationToken ct = default)
    {
        // Merge offers no skip action, so action "skip" is rejected here with the list of valid
        // actions.
        var sequencer = Sequencer("merge", action, ["continue", "abort", "quit"]);
        if (sequencer is not null) return git.WriteAsync(repoPath, sequencer, ct, backup: false);
        // This check runs only for a start, so continuing or aborting a merge works without naming
        // branches.
        if (branches is not { Length: > 0 }) throw new McpException("Pass the branches to merge.");
        // Each branch or commit is validated by Refs and added after all options, so options
        // always precede the revisions on the command line.
        var a = new GitArgs("merge")
            .Flag(noFastForward, "--no-ff")
            .Flag(fastForwardOnly, "--ff-only")
            .Flag(squash, "--squash")
            .Flag(noCommit, "--no-commit")
            .Opt("--strategy-option", strategyOption)
            .Opt("--message", message)
            .Refs(branches, "branch");
        return git.WriteAsync(repoPath, a, ct, backup: false);
    }

    [McpServerTool(Name = "git_rebase", Destructive = true),
     Description("Rebase the current branch onto another (non-interactive), or continue/skip/abort a rebase in progress.")]
    public Task<string> Rebase(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description("Upstream to rebase onto, e.g. main or origin/main (for action start).")] string? upstream = null,
        [Description(ActionDescription)] string action = "start",
        [Description("Transplant onto this commit instead of upstream (--onto).")] string? onto = null,
        [Description("Branch to rebase. Default: current branch.")] string? branch = null,
        [Description("Stash local changes before and restore them after (--autostash).")] bool autostash = false,
        [Description("Keep merge commits (--rebase-merges).")] bool rebaseMerges = false,
        CancellationToken ct = default)
    {
        // The sequencer check comes before the upstream check, so continue, skip, abort or quit
        // need no upstream.
        var sequencer = Sequencer("rebase", action, ["continue", "abort", "skip", "quit"]);
        if (sequencer is not null) return git.WriteAsync(repoPath, sequencer, ct, backup: false);
        // A rebase start needs a base. Either upstream or onto must be non-blank, and onto alone
        // is enough.
        if (string.IsNullOrWhiteSpace(upstream) && string.IsNullOrWhiteSpace(onto))
            throw new McpException("Pass upstream (or onto).");
        // Onto is validated as a revision before it is added as an option value. Upstream is added
        // before branch, matching git rebase [<upstream> [<branch>]].
        var a = new GitArgs("rebase")
            .Flag(autostash, "--autostash").Flag(rebaseMerges, "--rebase-merges")
            .Opt("--onto", onto is null ? null : GitArgs.CheckRef(onto, "revision"))
            .Ref(upstream, "upstream").Ref(branch, "branch");
        return git.WriteAsync(repoPath, a, ct, backup: false);
    }

    [McpServerTool(Name = "git_cherry_pick", Destructive = false),
     Description("Apply existing commits onto the current branch, or continue/skip/abort a cherry-pick in progress.")]
    public Task<string> CherryPick(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description("Commits or ranges to apply, oldest first (for action start).")] string[]? commits = null,
        [Description(ActionDescription)] string action = "start",
        [Description("Apply changes without committing (-n).")] bool noCommit = false,
        [Description("Append '(cherry picked from commit ...)' to the message (-x).")] bool recordOrigin = false,
        [Description("Parent number to diff against when picking a merge commit (-m).")] int? mainline = null,
        CancellationToken ct = default)
    {
        var sequencer = Sequencer("cherry-pick", action, ["continue", "abort", "skip", "quit"]);
        if (sequencer is not null) return git.WriteAsync(repoPath, sequencer, ct, backup: false);
        if (commits is not { Length: > 0 }) throw new McpException("Pass the commits to cherry-pick.");
        // A null mainline is passed to Opt just as the tool received it; the commits follow the
        // options in the order given.
        var a = new GitArgs("cherry-pick")
            .Flag(noCommit, "--no-commit").Flag(recordOrigin, "-x")
            .Opt("--mainline", mainline)
            .Refs(commits, "commit");
        return git.WriteAsync(repoPath, a, ct, backup: false);
    }

    [McpServerTool(Name = "git_revert", Destructive = false),
     Description("Create commits that undo earlier commits, or continue/skip/abort a revert in progress.")]
    public Task<string> Revert(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description("Commits to revert (for action start).")] string[]? commits = null,
        [Description(ActionDescription)] string action = "start",
        [Description("Apply the inverse changes without committing (-n).")] bool noCommit = false,
        [Description("Parent number when reverting a merge commit (-m).")] int? mainline = null,
        CancellationToken ct = default)
    {
        var sequencer = Sequencer("revert", action, ["continue", "abort", "skip", "quit"]);
        if (sequencer is not null) return git.WriteAsync(repoPath, sequencer, ct, backup: false);
        if (commits is not { Length: > 0 }) throw new McpException("Pass the commits to revert.");
        // --no-edit is always added, so git accepts its generated revert message instead of
        // opening an editor.
        var a = new GitArgs("revert", "--no-edit")
            .Flag(noCommit, "--no-commit")
            .Opt("--mainline", mainline)
            .Refs(commits, "commit");
        return git.WriteAsync(repoPath, a, ct, backup: false);
    }

    /// <summary>
    /// Sequencer decides between starting an operation and acting on one in progress. It returns
    /// null for a start, which tells the caller to build the full command itself. Otherwise it
    /// returns git &lt;command&gt; --&lt;action&gt;. For example, command "rebase" with action "
    /// Skip " normalises to "skip", which is allowed, and yields git rebase --skip.
    /// </summary>
    private static GitArgs? Sequencer(string command, string action, string[] allowed)
    {
        // A null action counts as start. Trimming and lower-casing make the match case-insensitive
        // and tolerant of surrounding spaces.
        var a = (action ?? "start").Trim().ToLowerInvariant();
        if (a is "" or "start") return null;
        // The error quotes the action as the caller sent it and lists start along with this
        // command's allowed actions, so an invalid action is rejected before any git process is
        // started.
        if (!allowed.Contains(a)) throw new McpException($"Unknown action '{action}' for {command}. Use start, {string.Join(", ", allowed)}.");
        return new GitArgs(command, "--" + a);
    }
}
