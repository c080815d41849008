using System.Collections.Generic;

namespace WeltaFen;

/// <summary>
/// What the rewards window shows of one reward tier: its texts, access, the 28 raw reward lines
/// and the player's progress on them.
/// </summary>
internal sealed class EvtavelRewardTierView
{
    public EvtavelUiRewardTier Tier;
    public string Title = "";
    public string Description = "";
    public bool HasAccess;
    public string LockedMessage = "";
    public List<string> RawEntries = new List<string>();
    public int CurrentTaken;
    public bool Available;
    public int RemainingSeconds;
}
