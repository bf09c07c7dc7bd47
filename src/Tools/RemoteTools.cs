/*
 * Turns fetch, pull, push and remote-management requests into git argument lists and runs them in
 * a repository through GitService. Each method first fills in defaults or rejects combinations git
 * would misread, then builds a GitArgs chain and calls WriteAsync, or ReadAsync for the remote
 * listing. The last WriteAsync argument decides network access: true for fetch, pull and push,
 * true for remote add only when fetch is asked for, and false for removing a remote or changing
 * its URL.
 */
using System.ComponentModel;
using GitMcp.Server.Git;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace GitMcp.Server.Tools;

[McpServerToolType]
public sealed class RemoteTools(GitService git)
{
    [McpServerTool(Name = "git_fetch", Destructive = false, OpenWorld = true), Description("Download objects and refs from a remote without changing local branches (git fetch).")]
    public Task<string> Fetch(
        [Description(RepositoryTools.RepoDescription)] string repoPath,
        [Description("Remote name. Default: the branch's upstream remote, usually origin; origin when refspecs are given.")] string? remote = null,
        [Description("Refspecs or branch names to fetch.")] string[]? refspecs = null,
        [Description("Fetch all remotes (--all).")] bool all = false,
        [Description("Remove remote-tracking refs that no longer exist on the remote (--prune).")] bool prune = false,
        [Description("Also fetch all tags (--tags).")] bool tags = false,
        [Description("Limit history depth (--depth).")] int? depth = null,
        CancellationToken ct = default)
    {
        // Git takes the first positional argument for the remote, so refspecs need one before them.
        if (refspecs is { Length: > 0 } && string.IsNullOrWhiteSpace(remote))
            remote = "origin";
        // Example: all and prune both true give fetch --all --prune, and the check below then
        // leaves out the remote and refspecs.
        var args = new GitArgs("fetch").Flag(all, "--all").Flag(prune, "--prune").Flag(tags, "--tags").Opt("--depth", depth);
        if (!all) // --all conflicts with naming a remote and refspecs.
            args.Ref(remote, "remote").Refs(refspecs, "refspec");
        // Writes FETCH_HEAD and remote-tracking refs, but never the working tree or branches.
        return git.WriteAsync(repoPath, args, ct, true);
    }

    [McpServerTool(Name = "git_pull", Destructive = false, OpenWorld = true), Description("Fetch and integrate a remote branch into the current branch (git pull).")]
    public Task<string> Pull(
        [Description(RepositoryTools.RepoDescription)] string repoPath,
        [Description("Remote name. Default: the upstream remote.")] string? remote = null,
        [Description("Remote branch. Default: the upstream branch.")] string? branch = null,
        [Description("true: rebase (--rebase); false: merge (--no-rebase); omit to follow the pull.rebase setting.")] bool? rebase = null,
        [Description("Only fast-forward (--ff-only).")] bool fastForwardOnly = false,
        [Description("Stash local changes before and restore them after (--autostash).")] bool autostash = false,
        CancellationToken ct = default)
    {
        // A lone branch would land where git expects the remote, because git reads the first
        // positional argument as the remote; branch "main" on its own would be taken as a remote
        // named main.
        if (!string.IsNullOrWhiteSpace(branch) && string.IsNullOrWhiteSpace(remote))
            throw new McpException("Pass remote together with branch.");
        // rebase has three states: true adds --rebase, false adds --no-rebase and null adds
        // neither, which leaves git's pull.rebase setting in charge; the remote comes before the
        // branch.
        var args = new GitArgs("pull")
            .Flag(rebase is true, "--rebase").Flag(rebase is false, "--no-rebase")
            .Flag(fastForwardOnly, "--ff-only").Flag(autostash, "--autostash")
            .Ref(remote, "remote").Ref(branch, "branch");
        return git.WriteAsync(repoPath, args, ct, true);
    }

    [McpServerTool(Name = "git_push", Destructive = true, OpenWorld = true), Description("Upload local commits to a remote (git push). Also deletes remote branches/tags with delete.")]
    public Task<string> Push(
        [Description(RepositoryTools.RepoDescription)] string repoPath,
        [Description("Remote name. Default: the upstream remote, usually origin; origin when refspecs are given.")] string? remote = null,
        [Description("Branches, tags or refspecs (src:dst) to push. Default: the current branch's push target.")] string[]? refspecs = null,
        [Description("Set the pushed branch as upstream (-u).")] bool setUpstream = false,
        [Description("Overwrite remote history only if it is what we last fetched (--force-with-lease).")] bool forceWithLease = false,
        [Description("Overwrite remote history unconditionally (--force). Prefer forceWithLease.")] bool force = false,
        [Description("Push all tags (--tags).")] bool tags = false,
        [Description("Delete the given refspecs on the remote (--delete).")] bool delete = false,
        [Description("Show what would be pushed without pushing (--dry-run).")] bool dryRun = false,
        CancellationToken ct = default)
    {
        // Defaulting to origin gives refspecs (and so --delete) and -u the remote name that must
        // come before the refspecs.
        if ((setUpstream || refspecs is { Length: > 0 }) && string.IsNullOrWhiteSpace(remote))
            remote = "origin"; // Else -u is a usage error and git takes the first refspec for the remote.
        // This runs after the origin default above, so a delete with no refspecs fails here
        // whether or not a remote was named.
        if (delete && (refspecs is null || refspecs.Length == 0))
            throw new McpException("Pass the branches or tags to delete in refspecs.");
        // Example: setUpstream alone, with no remote and no refspecs, ends with remote origin and
        // refspecs ["HEAD"], so the current branch is pushed and tracked.
        if (setUpstream && (refspecs is null || refspecs.Length == 0))
            refspecs = ["HEAD"]; // -u without refspecs means the current branch.
        // When force and forceWithLease are both set, only --force is added, so the lease flag
        // never goes along with an unconditional push.
        var args = new GitArgs("push")
            .Flag(setUpstream, "--set-upstream").Flag(forceWithLease && !force, "--force-with-lease").Flag(force, "--force")
            .Flag(tags, "--tags").Flag(delete, "--delete").Flag(dryRun, "--dry-run")
            .Ref(remote, "remote").Refs(refspecs, "refspec");
        // Changes remote refs only. Deleting them is destructive but not disk-destructive.
        return git.WriteAsync(repoPath, args, ct, true);
    }

    /// <summary>
    /// The only read in this class; remote --verbose prints one line for each remote's fetch URL
    /// and one for its push URL.
    /// </summary>
    [McpServerTool(Name = "git_remote_list", ReadOnly = true), Description("List remotes with their fetch and push URLs.")]
    public Task<string> List(
        [Description(RepositoryTools.RepoDescription)] string repoPath,
        CancellationToken ct = default) =>
        git.ReadAsync(repoPath, new GitArgs("remote", "--verbose"), ct);

    [McpServerTool(Name = "git_remote_add", Destructive = false), Description("Add a remote.")]
    public Task<string> Add(
        [Description(RepositoryTools.RepoDescription)] string repoPath,
        [Description("Remote name, e.g. origin or upstream.")] string name,
        [Description("Remote URL.")] string url,
        [Description("Fetch it right away (-f).")] bool fetch = false,
        CancellationToken ct = default)
    {
        // The name and the URL each go through Ref with their own label, name first, matching
        // git's remote add <name> <url> order, and --fetch comes before both.
        var args = new GitArgs("remote", "add").Flag(fetch, "--fetch").Ref(name, "remote name").Ref(url, "url");
        // Network access is granted only when fetch is true; without --fetch, adding a remote only
        // writes configuration.
        return git.WriteAsync(repoPath, args, ct, allowNetwork: fetch);
    }

    /// <summary>
    /// Removing a remote drops its config and remote-tracking branches without contacting it, so
    /// network access stays off.
    /// </summary>
    [McpServerTool(Name = "git_remote_remove", Destructive = true), Description("Remove a remote and its remote-tracking branches.")]
    public Task<string> Remove(
        [Description(RepositoryTools.RepoDescription)] string repoPath,
        [Description("Remote name.")] string name,
        CancellationToken ct = default) =>
        git.WriteAsync(repoPath, new GitArgs("remote", "remove").Ref(name, "remote name"), ct, false);

    /// <summary>
    /// With push true, only the push URL changes and the fetch URL stays as it was; the name comes
    /// before the URL, as set-url expects.
    /// </summary>
    [McpServerTool(Name = "git_remote_set_url", Destructive = false), Description("Change a remote's URL.")]
    public Task<string> SetUrl(
        [Description(RepositoryTools.RepoDescription)] string repoPath,
        [Description("Remote name.")] string name,
        [Description("New URL.")] string url,
        [Description("Change only the push URL (--push).")] bool push = false,
        CancellationToken ct = default) =>
        git.WriteAsync(repoPath, new GitArgs("remote", "set-url").Flag(push, "--push").Ref(name, "remote name").Ref(url, "url"), ct, false);
}
