// Stand-in for the maker's licensing library, which can't be had here. It keeps a 30-day free
// trial from the day the first Check(true) records, and verifies no key: every install is refused.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Obrenix.Licensing;

public sealed class ProductLicense
{
    private const int TrialDays = 30;

    /// <summary>Holds the trial's first day, under the user's local application data folder.</summary>
    private static string TrialFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "GitMcp", "trial-start");

    public ProductLicenseStatus Check(bool startTrial)
    {
        var today = DateTime.UtcNow.Date;
        var file = TrialFile;
        if (startTrial && !File.Exists(file))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        // A missing trial counts from today; an unreadable or future first day ends it.
        var used = !File.Exists(file) ? 0
            : DateTime.TryParseExact(File.ReadAllText(file).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var first) ? (today - first).Days
            : -1;
        var allowed = used >= 0 && used < TrialDays;
        var domain = Environment.UserDomainName;
        return new ProductLicenseStatus
        {
            Allowed = allowed,
            State = allowed ? ProductLicenseState.Trial : ProductLicenseState.Ended,
            Message = allowed ? $"Free trial: {TrialDays - used} days left." : "The free trial has ended.",
            MachineId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)))[..12],
            Commercial = !domain.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase),
            DomainName = domain,
            KeyDaysLeft = null,
            BuyUrl = "https://example.com/buy",
        };
    }

    public ProductLicenseInstallResult Install(string text) => new(false,
        text.Contains("MCZ1-", StringComparison.OrdinalIgnoreCase)
            ? "The licence key could not be verified."
            : "No licence key (starting MCZ1-) was found in the text.");
}

public sealed record ProductLicenseInstallResult(bool Ok, string Message);
