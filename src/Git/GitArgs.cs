using ModelContextProtocol;

namespace GitMcp.Server.Git;

/// <summary>
/// A command line under construction. The list of strings is the argument vector that is handed
/// to <see cref="System.Diagnostics.ProcessStartInfo.ArgumentList"/>: nothing is ever joined into
/// a shell string, so quoting and injection do not exist by construction. The builder encodes the
/// conventions every tool shares: a <c>null</c> or empty optional simply contributes nothing,
/// and pathspecs are always preceded by <c>--</c> so a branch name and a file are never confused.
/// </summary>
public sealed class GitArgs : List<string>
{
    public GitArgs(params string[] start) : base(start) { }

    /// <summary>Adds <paramref name="flag"/> when <paramref name="condition"/> holds.</summary>
    public GitArgs Flag(bool condition, string flag)
    {
        if (condition) Add(flag);
        return this;
    }

    /// <summary>Adds <c>name=value</c>, or nothing when the value is null or blank.</summary>
    public GitArgs Opt(string name, string? value)
    {
        // The name and value form a single argument, so a value starting with '-' cannot be read
        // as a separate option.
        if (!string.IsNullOrEmpty(value)) Add(name + "=" + value);
        return this;
    }

    /// <summary>Adds <c>name=value</c> for an integer, or nothing when it is null.</summary>
    public GitArgs Opt(string name, int? value)
        => value is null ? this : Opt(name, value.Value.ToString());

    /// <summary>Adds a revision, branch or symbolic ref that must not look like a flag.</summary>
    public GitArgs Ref(string? value, string what = "value")
    {
        // A blank value adds nothing, while a value with text in it is trimmed and checked.
        if (!string.IsNullOrWhiteSpace(value)) Add(CheckRef(value, what));
        return this;
    }

    /// <summary>Adds several revisions or refs, each validated.</summary>
    public GitArgs Refs(IEnumerable<string>? values, string what = "value")
    {
        foreach (var v in values ?? [])
            Ref(v, what);
        return this;
    }

    /// <summary>
    /// Adds a trailing pathspec section after <c>--</c>, so git never parses a path as an option
    /// or a revision. Empty or missing input adds nothing.
    /// </summary>
    public GitArgs Paths(IEnumerable<string>? paths)
    {
        // Blank entries are dropped. If nothing is left, no "--" is added, and git acts on its
        // default instead of an empty pathspec.
        var list = (paths ?? []).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        if (list.Count > 0)
        {
            Add("--");
            AddRange(list);
        }
        return this;
    }

    /// <summary>
    /// Guards a revision-taking argument that is not preceded by <c>--</c> (e.g. the left side of
    /// a range, the start of a <c>log</c> walk) against being read as an option. A value beginning
    /// with '-' becomes, at best, an "unknown option" error; at worst it changes behaviour
    /// (<c>--worktree</c>, <c>--exec=...</c>). Callers validate first so the error names the parameter.
    /// </summary>
    public static string CheckRef(string value, string what = "value")
    {
        // The value is trimmed first, so a leading space cannot hide a '-' from the check.
        value = value.Trim();
        if (value.StartsWith('-'))
            throw new McpException($"Invalid {what} '{value}': must not start with '-'.");
        return value;
    }
}
