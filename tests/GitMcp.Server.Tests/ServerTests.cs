/*
 * Starts the server with a fresh HOME and checks its tool list: 46 tools in all, 44 of them
 * prefixed git_, plus both licence tools.
 */
namespace GitMcp.Server.Tests;

public class ServerTests
{
    [Fact]
    public async Task Starts_and_lists_all_tools()
    {
        await using var server = await Server.StartAsync();
        var names = await server.ToolNamesAsync();
        Assert.Equal(46, names.Count);
        Assert.Equal(44, names.Count(n => n.StartsWith("git_")));
        Assert.Contains("license_status", names);
        Assert.Contains("license_install", names);
    }
}
