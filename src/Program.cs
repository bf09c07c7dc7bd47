/*
 * Runs the licence command line when the first argument is "license"; otherwise it hosts the git
 * tools as an MCP server over stdio. One LicenseGate and one GitService are built here and shared
 * by every call, and each tool call passes the gate before it reaches its tool.
 */
using GitMcp.Server;
using GitMcp.Server.Git;
using GitMcp.Server.Tools;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Obrenix.Licensing;

var license = new ProductLicense();
// With no arguments FirstOrDefault gives null, so the server starts; after "license", args[1..]
// hands the remaining words to the licence command line.
if (args.FirstOrDefault() == "license")
    return LicenseCli.Run(args[1..], license);

var builder = Host.CreateApplicationBuilder(args);
// stdout carries the protocol, so every log line goes to stderr.
builder.Logging.AddConsole(console => console.LogToStandardErrorThreshold = LogLevel.Trace);
// A missing GitMcp section binds to null, so default options are used instead.
var options = builder.Configuration.GetSection(GitMcpOptions.Section).Get<GitMcpOptions>() ?? new GitMcpOptions();
var gate = new LicenseGate(license);
builder.Services.AddSingleton(license).AddSingleton(gate).AddSingleton(new GitService(options));
builder.Services.AddMcpServer()
    .WithStdioServerTransport()
    .WithTools<RepositoryTools>().WithTools<BranchTools>().WithTools<WorkTreeTools>().WithTools<StashTools>()
    .WithTools<TagTools>().WithTools<RemoteTools>().WithTools<ConfigTools>().WithTools<LicenseTools>()
    .WithRequestFilters(filters => filters.AddCallToolFilter(next => (request, ct) =>
    {
        // Params can be null, and a null name matches neither licence tool, so such a call gets
        // the full licence check.
        gate.Check(request.Params?.Name);
        return next(request, ct);
    }));
await builder.Build().RunAsync();
return 0;
