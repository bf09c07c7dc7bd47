namespace GitMcp.Server;

/// <summary>Binds the GitMcp configuration section.</summary>
public sealed class GitMcpOptions
{
    /// <summary>
    /// Must match the configuration section name this class is bound from.
    /// </summary>
    public const string Section = "GitMcp";

    /// <summary>Path to the git executable.</summary>
    public string GitPath { get; set; } = "git";

    /// <summary>Folders the repository paths the tools receive may live in.</summary>
    public string[] AllowedRoots { get; set; } = [];

    /// <summary>Limit for ordinary (non-network) commands, in seconds.</summary>
    public int CommandTimeoutSeconds { get; set; } = 300;

    /// <summary>Limit for network commands (push/pull/fetch/clone), in seconds.</summary>
    public int NetworkTimeoutSeconds { get; set; } = 1800;

    /// <summary>How long a write waits for another write on the same repository before failing.</summary>
    public int LockTimeoutSeconds { get; set; } = 600;

    /// <summary>Where the per-repository write locks live.</summary>
    public string? LockDirectory { get; set; }

    /// <summary>Output is clipped at this many characters.</summary>
    public int MaxOutputChars { get; set; } = 200_000;
}
