/*
 * Drives GitService's shared rules through a running server. Paths must be absolute and, with
 * AllowedRoots set, lie under a root; git failures come back with the exit code and stderr; output
 * beyond MaxOutputChars is cut and noted.
 */
namespace GitMcp.Server.Tests;

/// <summary>The rules GitService applies to every tool, through the running server.</summary>
public class GitServiceTests
{
    [Fact]
    public async Task Paths_outside_the_allowed_roots_or_not_absolute_are_refused()
    {
        var root = Directory.CreateTempSubdirectory("gitmcp-root-").FullName;
        await using (var server = await Server.StartAsync(null, $"--GitMcp:AllowedRoots:0={root}"))
        {
            var inside = Path.Combine(root, "repo");
            await server.CallAsync("git_init", new { path = inside });
            Assert.Contains("No commits yet", await server.CallAsync("git_status", new { repoPath = inside }));

            // root + "-sibling" starts with the root's own text, so this checks that a root
            // matches only whole folder names; the refusal must also come before init makes the
            // folder.
            Assert.Contains("is outside the allowed roots", await server.FailAsync("git_init", new { path = root + "-sibling" }));
            Assert.False(Directory.Exists(root + "-sibling"));
            Assert.Contains("is outside the allowed roots", await server.FailAsync("git_status", new { repoPath = server.Home }));
            Assert.Contains("is not an absolute path", await server.FailAsync("git_status", new { repoPath = "repo" }));
        }
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public async Task Git_failures_and_long_output_reach_the_client()
    {
        await using var server = await Server.StartAsync(null, "--GitMcp:MaxOutputChars=100");
        var repo = await server.NewRepoAsync("repo");
        await server.CommitFileAsync(repo, "a.txt", new string('x', 500) + "\n", "first");

        // An unknown revision makes git show exit with 128, and its stderr text is passed on in
        // the message.
        var error = await server.FailAsync("git_show", new { repoPath = repo, revision = "nosuch" });
        Assert.Contains("git show failed with exit code 128", error);
        Assert.Contains("unknown revision", error);

        var shown = await server.CallAsync("git_show", new { repoPath = repo, path = "a.txt" });
        // The file holds 500 x's and a newline; the cap keeps the first 100 characters, the answer
        // is trimmed, and the note goes on its own line.
        Assert.Equal(new string('x', 100) + "\n(output cut at 100 characters)", shown);
    }
}
