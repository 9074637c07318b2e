/*
 * Licensing settings with defaults: the Keygen provider, empty account, product and policy ids,
 * and 14 days each for the trial and for offline grace.
 */
namespace RhinoLaminateDesigner.Models;

public sealed class LicensingConfig
{
    public string Provider { get; set; } = "Keygen";
    public string KeygenAccountId { get; set; } = string.Empty;
    public string KeygenProductId { get; set; } = string.Empty;
    public string KeygenPolicyId { get; set; } = string.Empty;
    public int TrialDays { get; set; } = 14;
    public int OfflineGraceDays { get; set; } = 14;
}
