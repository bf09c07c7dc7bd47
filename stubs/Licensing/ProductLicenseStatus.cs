// Stand-in for the maker's licensing library, which can't be had here: the status that
// ProductLicense.Check reports.
namespace Obrenix.Licensing;

public enum ProductLicenseState { Valid, Trial, Ended }

public sealed class ProductLicenseStatus
{
    public bool Allowed { get; init; }
    public string Message { get; init; } = "";
    public ProductLicenseState State { get; init; }
    public string MachineId { get; init; } = "";
    public bool Commercial { get; init; }
    public string DomainName { get; init; } = "";
    public int? KeyDaysLeft { get; init; }
    public string BuyUrl { get; init; } = "";
}
