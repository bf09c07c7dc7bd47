using System.ComponentModel;
using Obrenix.Licensing;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace GitMcp.Server.Tools;

/// <summary>License tools stay available after the trial. No open-world access.</summary>
[McpServerToolType]
public sealed class LicenseTools(ProductLicense license, LicenseGate gate)
{
    internal const string StatusTool = "license_status";
    internal const string InstallTool = "license_install";

    [McpServerTool(Name = StatusTool, ReadOnly = true, OpenWorld = false),
     Description("Show GitMcp's licence: licensed, free trial (days left) or ended, this PC's Machine ID and the link to buy a licence.")]
    public string Status() => LicenseCli.Describe(license.Check(true));

    [McpServerTool(Name = InstallTool, Destructive = false, OpenWorld = false),
     Description("Install a GitMcp licence key (text starting MCZ1-, as e-mailed after purchase; surrounding text is ignored).")]
    public string Install([Description("The licence key, or the text of the e-mail containing it.")] string key)
    {
        // Install accepts either the bare key or a whole e-mail text; the parsing happens in
        // ProductLicense.
        var result = license.Install(key);
        // A clear answer beats a silent gate: agents can retry the blocked tool without the client restarting the server.
        if (!result.Ok)
            throw new McpException(result.Message);
        // The gate is invalidated only after a successful install, so the next tool call re-checks
        // the licence instead of using a cached "ended" result.
        gate.Invalidate();
        // The fresh status is appended so the caller sees the new state at once.
        return $"{result.Message}\n\n{LicenseCli.Describe(license.Check(true))}";
    }
}
