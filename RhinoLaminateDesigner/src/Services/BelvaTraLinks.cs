namespace RhinoLaminateDesigner.Services;

/// <summary>
/// Account and store web addresses used when licences are renewed or bought.
/// </summary>
public static class BelvaTraLinks
{
    /// <summary>
    /// Customer account page where an existing subscription can be renewed.
    /// </summary>
    public const string RenewLicenceUrl = "https://licensing.example/account#/subscriptions";
    /// <summary>
    /// Public store page used for first-time BelvaTra licence sales.
    /// </summary>
    public const string PurchaseLicenceUrl = "https://licensing.example/belvatra";
}
