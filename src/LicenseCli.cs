using Obrenix.Licensing;

namespace GitMcp.Server;

/// <summary>
/// Licence commands: no arguments prints the current status, anything else is
/// installed as a key (a file path or the key text itself). Exit code 0 on success, 1 on a failed
/// installation, 2 when the licence check fails without arguments.
/// </summary>
public static class LicenseCli
{
    public static int Run(string[] args, ProductLicense license)
    {
        // With no arguments, only the status is shown and nothing is installed.
        if (args.Length == 0)
        {
            var status = license.Check(true);
            Console.WriteLine(Describe(status));
            return status.Allowed ? 0 : 2;
        }

        // Arguments are joined with single spaces, so a key or path the shell split apart is
        // rebuilt. Runs of spaces inside a path collapse to one.
        var input = string.Join(" ", args);
        // If the joined text names an existing file, its contents become the key. Otherwise the
        // text itself is installed.
        if (File.Exists(input)) input = File.ReadAllText(input);
        var result = license.Install(input);
        Console.WriteLine(result.Message);
        return result.Ok ? 0 : 1;
    }

    public static string Describe(ProductLicenseStatus status)
    {
        var lines = new List<string> { status.Message, $"State: {status.State}", "Machine ID: " + status.MachineId };
        if (status.Commercial)
            lines.Add("Commercial PC (joined to " + status.DomainName + "): needs a commercial licence after the trial.");
        // The pattern is false when KeyDaysLeft is null. So a valid licence shows the buy link
        // only with 30 or fewer days left.
        if (status.State != ProductLicenseState.Valid || status.KeyDaysLeft is < 31)
            lines.Add("Buy or renew: " + status.BuyUrl);
        return string.Join("\n", lines);
    }
}
