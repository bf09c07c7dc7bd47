/*
 * Starts the built server with a fresh HOME, sometimes recording a trial start day first, and
 * checks licence behaviour through both the MCP tools and the command line. Dating the trial 31
 * days back moves it past the 30 days a fresh HOME starts with.
 */
namespace GitMcp.Server.Tests;

/// <summary>The licence tools, the gate in front of the git tools and the license command.</summary>
public class LicenseTests
{
    [Fact]
    public async Task Licence_tools_show_the_trial_and_refuse_a_key_the_stand_in_cannot_verify()
    {
        await using var server = await Server.StartAsync();
        var status = await server.CallAsync("license_status");
        Assert.Contains("Free trial: 30 days left.", status);
        Assert.Contains("State: Trial", status);
        Assert.Contains("Machine ID: ", status);

        // Text that holds something shaped like a key but fails verification gets a different
        // error from text that holds no key at all.
        Assert.Contains("could not be verified", await server.FailAsync("license_install", new { key = "Your key: MCZ1-TEST" }));
        Assert.Contains("No licence key", await server.FailAsync("license_install", new { key = "no key here" }));
    }

    [Fact]
    public async Task After_the_trial_git_tools_are_refused_while_the_licence_tools_answer()
    {
        await using var server = await Server.StartAsync(DateTime.UtcNow.AddDays(-31).ToString("yyyy-MM-dd"));
        var refused = await server.FailAsync("git_init", new { path = server.PathOf("repo") });
        Assert.Contains("The free trial has ended.", refused);
        Assert.Contains("Buy or renew: ", refused);
        // The refusal must come before git_init acts, so no folder is created.
        Assert.False(Directory.Exists(server.PathOf("repo")));
        Assert.Contains("State: Ended", await server.CallAsync("license_status"));
    }

    [Fact]
    public async Task License_command_prints_the_status_and_refuses_a_key()
    {
        await using var server = await Server.StartAsync();
        var (code, output) = server.RunCommandLine("license");
        // Expected exit codes are 0 when the status prints, 1 for a refused key and 2 once the
        // trial has ended.
        Assert.Equal(0, code);
        Assert.Contains("State: Trial", output);
        Assert.Equal(1, server.RunCommandLine("license", "MCZ1-TEST").ExitCode);

        // Each RunCommandLine starts a new process, so it reads the rewritten day without
        // restarting anything.
        server.WriteTrialStart(DateTime.UtcNow.AddDays(-31).ToString("yyyy-MM-dd"));
        Assert.Equal(2, server.RunCommandLine("license").ExitCode);
    }
}
