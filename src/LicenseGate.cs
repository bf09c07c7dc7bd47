using GitMcp.Server.Tools;
using ModelContextProtocol;
using Obrenix.Licensing;

namespace GitMcp.Server;

/// <summary>
/// Asked before each tool runs. The licence tools always run; any other tool runs while the
/// licence allows it. The status is checked on the first call and kept until Invalidate.
/// </summary>
public sealed class LicenseGate(ProductLicense license)
{
    private ProductLicenseStatus? _status;

    public void Check(string? tool)
    {
        if (tool is LicenseTools.StatusTool or LicenseTools.InstallTool) return;
        var status = _status ??= license.Check(true);
        if (!status.Allowed) throw new McpException(LicenseCli.Describe(status));
    }

    public void Invalidate() => _status = null;
}
