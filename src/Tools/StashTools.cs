/*
 * Exposes git stash as MCP tools, each of which builds a GitArgs vector and runs it through
 * GitService. Push, pop, apply and drop go through WriteAsync, while list and show go through
 * ReadAsync. Entry normalises the optional entry argument before Ref sees it: a bare number such
 * as "2" becomes stash@{2`}`, and text such as "stash@{1`}`" passes through unchanged. Ref then
 * trims the value and rejects anything starting with '-'. A null or blank entry adds no argument
 * at all, leaving git to pick its default entry.
 */
using System.ComponentModel;
using GitMcp.Server.Git;
using ModelContextProtocol.Server;

namespace GitMcp.Server.Tools;

/// <summary>
/// Stash tools: park uncommitted changes away and bring them back later. Uses
/// <c>stash@{0}</c> notation for a specific entry; omit the entry to act on the latest one.
/// </summary>
[McpServerToolType]
public sealed class StashTools(GitService git)
{
    /// <summary>
    /// Shared by the parameter descriptions of the four entry-taking tools; it must be a constant
    /// because attribute arguments have to be compile-time values.
    /// </summary>
    private const string StashDescription = "Stash entry, e.g. stash@{0} or 0. Default: the latest.";

    [McpServerTool(Name = "git_stash_push", Destructive = false)]
    [Description("Save local changes to a new stash entry and clean the working tree (git stash push).")]
    public Task<string> Push(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description("Description for the stash entry.")] string? message = null,
        [Description("Also stash untracked files (-u).")] bool includeUntracked = false,
        [Description("Leave staged changes in the index (--keep-index).")] bool keepIndex = false,
        [Description("Stash only staged changes (--staged).")] bool staged = false,
        [Description("Only stash these paths.")] string[]? paths = null,
        CancellationToken ct = default)
    {
        // Flags come first and --message follows. Paths appends '--' and the paths last, so
        // pathspecs always end the vector. When paths is null, empty or all blank, no '--' is
        // added.
        var args = new GitArgs("stash", "push")
            .Flag(includeUntracked, "--include-untracked").Flag(keepIndex, "--keep-index")
            .Flag(staged, "--staged").Opt("--message", message).Paths(paths);
        // Uses WriteAsync because push changes both the working tree and the stash list.
        return git.WriteAsync(repoPath, args, ct);
    }

    /// <summary>
    /// --index is placed before the entry. With no entry, Ref adds nothing and the vector is just
    /// stash pop, optionally with --index.
    /// </summary>
    [McpServerTool(Name = "git_stash_pop", Destructive = false)]
    [Description("Apply a stash entry and remove it from the stash list (git stash pop).")]
    public Task<string> Pop(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description(StashDescription)] string? stash = null,
        [Description("Also restore the staged state (--index).")] bool index = false,
        CancellationToken ct = default) =>
        git.WriteAsync(repoPath, new GitArgs("stash", "pop").Flag(index, "--index").Ref(Entry(stash), "stash"), ct);

    /// <summary>
    /// Identical to Pop apart from the subcommand, so the same entry handling and flag order apply.
    /// </summary>
    [McpServerTool(Name = "git_stash_apply", Destructive = false)]
    [Description("Apply a stash entry but keep it in the stash list (git stash apply).")]
    public Task<string> Apply(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description(StashDescription)] string? stash = null,
        [Description("Also restore the staged state (--index).")] bool index = false,
        CancellationToken ct = default) =>
        git.WriteAsync(repoPath, new GitArgs("stash", "apply").Flag(index, "--index").Ref(Entry(stash), "stash"), ct);

    [McpServerTool(Name = "git_stash_list", ReadOnly = true), Description("List stash entries.")]
    public Task<string> List(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        CancellationToken ct = default) =>
        git.ReadAsync(repoPath, new GitArgs("stash", "list"), ct);

    /// <summary>
    /// The ternary guarantees that exactly one of --patch or --stat is always present, so the
    /// summary form is requested explicitly rather than left to git's configuration.
    /// </summary>
    [McpServerTool(Name = "git_stash_show", ReadOnly = true)]
    [Description("Show the changes recorded in a stash entry.")]
    public Task<string> Show(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description(StashDescription)] string? stash = null,
        [Description("Show the full patch instead of a summary.")] bool patch = false,
        CancellationToken ct = default) =>
        git.ReadAsync(repoPath, new GitArgs("stash", "show", patch ? "--patch" : "--stat").Ref(Entry(stash), "stash"), ct);

    /// <summary>
    /// Marked Destructive, unlike pop and apply, because it deletes the entry without applying it
    /// anywhere.
    /// </summary>
    [McpServerTool(Name = "git_stash_drop", Destructive = true)]
    [Description("Delete a stash entry (git stash drop).")]
    public Task<string> Drop(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description(StashDescription)] string? stash = null,
        CancellationToken ct = default) =>
        git.WriteAsync(repoPath, new GitArgs("stash", "drop").Ref(Entry(stash), "stash"), ct);

    /// <summary>Accepts <c>stash@{n}</c> or a bare index, matching git's own CLI.</summary>
    private static string? Entry(string? stash) => string.IsNullOrWhiteSpace(stash)
        ? null
        : (int.TryParse(stash, out var n) ? $"stash@{{{n}}}" : stash);
}
