/*
 * Defines the grant result statuses and a fixed reward policy: two tier names, a tier check that
 * accepts exactly those names, and automatic delivery switched off.
 */
using System;

namespace WeltaFen;

public enum EvtavelSupportGrantStatus
{
    Success,
    AlreadyProcessed,
    Queued,
    InvalidSteamId,
    InvalidTransactionId,
    InvalidAmount,
    UnknownPackage,
    Unavailable,
    Failed
}

internal static class ReleasePolicy
{
    internal static readonly string[] RewardTiers = { "Daily", "Premium" };

    /// <summary>
    /// Comparison is ordinal, so "daily" or " Daily" is rejected and null returns false.
    /// </summary>
    internal static bool SupportsTier(string tier)
    {
        return string.Equals(tier, "Daily", StringComparison.Ordinal) ||
               string.Equals(tier, "Premium", StringComparison.Ordinal);
    }

    internal static bool AutomaticDeliveryEnabled => false;
}
