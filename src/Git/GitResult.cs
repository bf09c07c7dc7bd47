namespace GitMcp.Server.Git;

/// <summary>Outcome of a git invocation.</summary>
/// <param name="ExitCode">Process exit code; git uses 0 for success, 1 for "nothing found", 128 for fatal errors.</param>
/// <param name="StdOut">Captured standard output (possibly truncated with a trailer note).</param>
/// <param name="StdErr">Captured standard error.</param>
/// <param name="TimedOut">True when the process was killed because it ran past the configured limit.</param>
/// <param name="OutputDropped">True when the child wrote past the capture cap. Unlike truncation
/// this lost the tail of the stream outright, and only this flag - not the partial text - tells
/// the model its answer is missing part.</param>
public sealed record GitResult(int ExitCode, string StdOut, string StdErr, bool TimedOut, bool OutputDropped = false)
{
    /// <summary>
    /// A process killed on timeout can still report exit code 0, so a timeout never counts as
    /// success.
    /// </summary>
    public bool Success => ExitCode == 0 && !TimedOut;
}
