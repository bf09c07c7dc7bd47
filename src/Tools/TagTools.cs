/*
 * Maps tag listing, creation and deletion onto git tag. Listing goes through GitService.ReadAsync,
 * and the two changes go through WriteAsync. Names, targets and patterns all pass through Ref, so
 * a blank value adds nothing and a value starting with '-' is rejected before git runs.
 */
using System.ComponentModel;
using GitMcp.Server.Git;
using ModelContextProtocol.Server;

namespace GitMcp.Server.Tools;

/// <summary>
/// Tag tools: list, create and delete tags. A tag with a message is annotated, otherwise
/// lightweight. Pushing tags is handled by <c>git_push</c> with tags=true.
/// </summary>
[McpServerToolType]
public sealed class TagTools(GitService git)
{
    [McpServerTool(Name = "git_tag_list", ReadOnly = true)]
    [Description("List tags.")]
    public Task<string> List(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description("Only tags matching this glob, e.g. 'v1.*'.")] string? pattern = null,
        [Description("Show the first line of each tag's message (-n).")] bool withMessages = false,
        [Description("Sort by version number, newest first.")] bool sortByVersion = false,
        CancellationToken ct = default)
    {
        // The pattern is added last, after every option. The leading '-' in
        // --sort=-version:refname reverses the sort, so the highest version is listed first.
        var args = new GitArgs("tag", "--list")
            .Flag(withMessages, "-n").Flag(sortByVersion, "--sort=-version:refname").Ref(pattern, "pattern");
        return git.ReadAsync(repoPath, args, ct);
    }

    [McpServerTool(Name = "git_tag_create", Destructive = false)]
    [Description("Create a tag. With a message it is an annotated tag, otherwise lightweight.")]
    public Task<string> Create(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description("Tag name, e.g. v1.2.0.")] string name,
        [Description("Commit to tag. Default: HEAD.")] string? target = null,
        [Description("Annotation message (creates an annotated tag).")] string? message = null,
        [Description("Replace an existing tag (-f).")] bool force = false,
        CancellationToken ct = default)
    {
        var args = new GitArgs("tag").Flag(force, "--force");
        // An empty message falls through to a lightweight tag. A non-empty one becomes a single
        // --message= argument, so newlines or a leading '-' stay inside the value.
        if (!string.IsNullOrEmpty(message))
        {
            args.Add("--annotate");
            args.Add("--message=" + message);
        }
        // The name precedes the target because git tag reads the first positional argument as the
        // tag and the second as the commit. A null target adds nothing.
        args.Ref(name, "tag name").Ref(target, "revision");
        return git.WriteAsync(repoPath, args, ct);
    }

    /// <summary>
    /// Marked Destructive because it removes the local ref; a remote copy of the tag is untouched.
    /// </summary>
    [McpServerTool(Name = "git_tag_delete", Destructive = true)]
    [Description("Delete a local tag. To delete it on a remote use git_push with delete.")]
    public Task<string> Delete(
        [Description("Absolute path of the repository (its working tree, or any folder inside it).")] string repoPath,
        [Description("Tag to delete.")] string name,
        CancellationToken ct = default) =>
        git.WriteAsync(repoPath, new GitArgs("tag", "--delete").Ref(name, "tag name"), ct);
}
