// Stands in for the maker's Utilities library (FenleNex.Win.SharedDependencies.Utilities): vendor web addresses.
namespace FenleNex.Win.SharedDependencies.Utilities.Http;

/// <summary>Builds the vendor's redirect links for buying, adding activations to and extending a licence.</summary>
public sealed class VanityRedirectHelper
{
    private const string BaseUrl = "https://www.vendor.example/";

    public static VanityRedirectHelper Instance { get; } = new();

    public string BuyLicenseUrl(string source) => $"{BaseUrl}buy?source={Uri.EscapeDataString(source)}";

    public string AddActivationsUrl(string productKey, string source) =>
        $"{BaseUrl}add-activations?key={Uri.EscapeDataString(productKey)}&source={Uri.EscapeDataString(source)}";

    public string ExtendUrl(string productKey, string source) =>
        $"{BaseUrl}extend?key={Uri.EscapeDataString(productKey)}&source={Uri.EscapeDataString(source)}";
}

/// <summary>Gives the address of the third-party acknowledgements page of one application version.</summary>
public sealed class AcknowledgementsUrlHelper(string applicationName, string version)
{
    public string AcknowledgementsUrl() =>
        $"https://www.vendor.example/acknowledgements/{Uri.EscapeDataString(applicationName.ToLowerInvariant())}/{Uri.EscapeDataString(version)}";
}
