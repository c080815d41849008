/*
 * Loads and saves reward data from files, and gates external grant calls. Redeem codes come from a
 * JSON file, with a fallback to an older readable file when the fresh one holds no codes. Daily
 * rewards come from one comma-separated text file per tier, made of a header line and then 28 day
 * lines. These are loaded lazily into a per-tier cache, and each save writes the file and then
 * reloads it. Grant calls return an Unavailable result when automatic delivery is off, and
 * otherwise pass to the grant store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using fastJSON;
using static WeltaFen.RedeemSystem;
namespace WeltaFen {
/// <summary>
/// State is kept in static properties, so callers read CurrentData, LastError and SourcePath only
/// after Load has run.
/// </summary>
internal static class EvtavelRedeemDataService {
  public static RedeemCodesData CurrentData { get; private set; } = new RedeemCodesData();
  public static string LastError { get; private set; } = "";
  public static string SourcePath { get; private set; } = "";
  /// <summary>
  /// Any exception while reading replaces CurrentData with empty data and sets LastError, so the
  /// log lines below still run.
  /// </summary>
  public static void Load() {
    LastError = "";
    SourcePath = EvtavelPaths.RedeemCodesPath;
    try {
      EvtavelPaths.EnsureFreshStructure();
      CurrentData = ReadCodes(EvtavelPaths.RedeemCodesPath);
      // The fallback runs only when the fresh file gives no codes and its text has fastJSON type
      // metadata for an anonymous type but no "Codes" key. The legacy file is used only if it has
      // at least one code, and SourcePath then points at it.
      if ((CurrentData.Codes == null || CurrentData.Codes.Count == 0) && LooksLikeAnonymousFastJson(EvtavelPaths.RedeemCodesPath)) { var legacy = Path.Combine(EvtavelPaths.Root, "Redeem", "RedeemCodes.json"); if (File.Exists(legacy)) { var old = ReadCodes(legacy); if (old.Codes != null && old.Codes.Count > 0) { CurrentData = old; SourcePath = legacy; LogsModule.Log("[Rewards] Redeem fresh file contains no Codes data, using legacy readable file: " + legacy); } } }
    } catch (Exception ex) {
      CurrentData = new RedeemCodesData();
      LastError = "Redeem Codes configuration error.";
      LogsModule.Log("[Rewards UI ERROR] Page=Redeem Section=Load Reason=" + ex);
    }
    // Makes sure Codes is not null on the catch path as well, so the count below and callers can
    // use it directly.
    if (CurrentData.Codes == null) CurrentData.Codes = new List<RedeemCode>();
    LogsModule.Log("[Rewards] Redeem Loaded: " + CurrentData.Codes.Count);
    LogsModule.Log("[Rewards] Redeem Path: " + SourcePath);
  }
  private static RedeemCodesData ReadCodes(string path) {
    // A missing path or file gives empty data instead of an error. Malformed JSON still throws and
    // reaches the catch in Load.
    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return new RedeemCodesData();
    var raw = File.ReadAllText(path); var data = string.IsNullOrWhiteSpace(raw) ? new RedeemCodesData() : (fastJSON.JSON.ToObject<RedeemCodesData>(raw) ?? new RedeemCodesData());
    if (data.Codes == null) data.Codes = new List<RedeemCode>();
    return data;
  }
  /// <summary>
  /// This is a text check only, and any read failure returns false, which skips the legacy
  /// fallback.
  /// </summary>
  private static bool LooksLikeAnonymousFastJson(string path) { try { if (!File.Exists(path)) return false; var raw = File.ReadAllText(path); return raw.Contains("$types") && raw.Contains("<>f__AnonymousType") && !raw.Contains("\"Codes\""); } catch { return false; } }
}
internal static class EvtavelDailyDataService {
  /// <summary>
  /// ToCsv always writes four fields and adds DisplayName only when it is not blank, for example
  /// Prefab Wood, Amount 5, Quality 0, Variant -1 gives "Wood,5,1,0".
  /// </summary>
  internal sealed class RewardLine { public int Day; public string Prefab = ""; public string DisplayName = ""; public int Amount; public int Quality = 1; public int Variant; public bool IsValid; public string Error = ""; public string Raw = ""; public string ToCsv() => Prefab + "," + Amount + "," + Math.Max(1, Quality) + "," + Math.Max(0, Variant) + (string.IsNullOrWhiteSpace(DisplayName) ? "" : "," + DisplayName); }
  internal sealed class DailyData { public string Name = "Daily"; public int Cooldown = 86400; public List<RewardLine> Rewards = new List<RewardLine>(); public int ValidCount; public int InvalidCount; public string LastError = ""; public string SourcePath = ""; }
  /// <summary>
  /// Each tier is filled by Load, and Save removes and reloads its entry.
  /// </summary>
  private static readonly Dictionary<EvtavelUiRewardTier, DailyData> cache = new Dictionary<EvtavelUiRewardTier, DailyData>();
  /// <summary>
  /// Only the first access reads the file, so later edits on disk are not seen until Load or Save
  /// is called.
  /// </summary>
  public static DailyData Get(EvtavelUiRewardTier tier) { if (!cache.ContainsKey(tier)) Load(tier); return cache[tier]; }
  public static void Load(EvtavelUiRewardTier tier) {
    var data = new DailyData { Name = tier.ToString(), SourcePath = PathFor(tier) };
    try {
      var path = PathFor(tier); LogsModule.Log("[Rewards] Loaded config: " + path);
      // A missing file is not an exception, and the padding below still fills all 28 days as
      // invalid.
      if (!File.Exists(path)) { data.LastError = "Missing config file."; LogsModule.Log("[Rewards] Parse error path=" + path + " reason=missing file expected format: Category,86400 then 28 lines Prefab,Amount[,Quality][,Variant][,DisplayName]"); }
      else {
        var lines = File.ReadAllLines(path);
        var real = new List<Tuple<int, string>>();
        // Keeps the 1-based file line numbers for error logs. Text after '#' is dropped, and blank
        // lines are skipped.
        for (int i = 0; i < lines.Length; i++) { var v = StripComment(lines[i]).Trim(); if (v.Length > 0) real.Add(Tuple.Create(i + 1, v)); }
        // The first remaining line is the header, holding the name and the cooldown in seconds. A
        // negative or non-numeric cooldown keeps the default of 86400.
        if (real.Count > 0) { var header = Tokenize(real[0].Item2); if (header.Length > 0 && !string.IsNullOrWhiteSpace(header[0])) data.Name = header[0].Trim(); if (header.Length > 1 && int.TryParse(header[1].Trim(), out int cd) && cd >= 0) data.Cooldown = cd; }
        int day = 1;
        // The next lines become days 1 to 28 in order, and any extra lines are ignored. An invalid
        // line still takes up its day.
        foreach (var entry in real.Skip(1).Take(28)) { var parsed = Parse(entry.Item2, day, entry.Item1, path); data.Rewards.Add(parsed); if (parsed.IsValid) data.ValidCount++; else data.InvalidCount++; day++; }
      }
    } catch (Exception ex) { data.LastError = ex.Message; LogsModule.Log("[Rewards UI ERROR] Page=AdminDaily Section=Load Reason=" + ex); }
    // Rewards always ends with 28 entries. For example, a header plus 20 reward lines gets days 21
    // to 28 as invalid placeholders.
    while (data.Rewards.Count < 28) { int d = data.Rewards.Count + 1; data.Rewards.Add(new RewardLine { Day = d, Prefab = "", Amount = 0, Quality = 1, Variant = 0, IsValid = false, Error = "Missing reward line", Raw = "" }); data.InvalidCount++; }
    cache[tier] = data;
    LogsModule.Log("[Rewards] " + tier + " Entries: " + data.Rewards.Count);
    LogsModule.Log("[Rewards] " + tier + " Valid: " + data.ValidCount);
    LogsModule.Log("[Rewards] " + tier + " Invalid: " + data.InvalidCount);
  }
  public static void Save(EvtavelUiRewardTier tier) {
    // Writes whatever the cached DailyData holds, including invalid lines. A placeholder becomes
    // ",0,1,0" and is rejected again on reload. Comments from the original file are not kept.
    var data = Get(tier); var lines = new List<string> { data.Name + "," + data.Cooldown }; lines.AddRange(data.Rewards.Take(28).Select(r => r.ToCsv())); File.WriteAllLines(PathFor(tier), lines); cache.Remove(tier); Load(tier);
  }
  public static string PathFor(EvtavelUiRewardTier tier) { if (tier == EvtavelUiRewardTier.Premium) return EvtavelPaths.PremiumConfigPath; if (tier == EvtavelUiRewardTier.Epic) return EvtavelPaths.EpicConfigPath; if (tier == EvtavelUiRewardTier.Legendary) return EvtavelPaths.LegendaryConfigPath; return EvtavelPaths.DailyConfigPath; }
  public static RewardLine Parse(string raw) { return Parse(raw, 0, 0, ""); }
  /// <summary>
  /// Checks run in order and stop at the first failure, which logs and returns with IsValid false.
  /// </summary>
  public static RewardLine Parse(string raw, int day, int lineNumber, string path) {
    var result = new RewardLine { Day = day, Raw = raw ?? "", Quality = 1, Variant = 0 };
    var t = Tokenize(raw); if (t.Length < 2) { result.Error = "expected at least Prefab,Amount"; LogParseError(path, lineNumber, raw, result.Error, t.Length); return result; }
    result.Prefab = (t[0] ?? "").Trim(); if (string.IsNullOrWhiteSpace(result.Prefab)) { result.Error = "empty prefab"; LogParseError(path, lineNumber, raw, result.Error, t.Length); return result; }
    if (!int.TryParse((t[1] ?? "").Trim(), out result.Amount) || result.Amount <= 0) { result.Error = "invalid amount"; LogParseError(path, lineNumber, raw, result.Error, t.Length); return result; }
    // A blank third field keeps quality 1. A bad value resets it to 1 before returning.
    if (t.Length > 2 && !string.IsNullOrWhiteSpace(t[2]) && (!int.TryParse(t[2].Trim(), out result.Quality) || result.Quality <= 0)) { result.Error = "invalid quality"; LogParseError(path, lineNumber, raw, result.Error, t.Length); result.Quality = 1; return result; }
    if (t.Length > 3 && !string.IsNullOrWhiteSpace(t[3]) && (!int.TryParse(t[3].Trim(), out result.Variant) || result.Variant < 0)) { result.Error = "invalid variant"; LogParseError(path, lineNumber, raw, result.Error, t.Length); result.Variant = 0; return result; }
    // Fields from the fifth on are joined again because Tokenize trimmed them, so
    // "Sword,1,3,0,Iron, Big" gives DisplayName "Iron,Big".
    if (t.Length > 4) result.DisplayName = string.Join(",", t.Skip(4)).Trim();
    result.Quality = Math.Max(1, result.Quality); result.Variant = Math.Max(0, result.Variant); result.IsValid = true; return result;
  }
  private static string StripComment(string raw) { if (raw == null) return ""; var i = raw.IndexOf('#'); return i >= 0 ? raw.Substring(0, i) : raw; }
  /// <summary>
  /// Strips comments itself, so a direct call to Parse also ignores text after '#'.
  /// </summary>
  private static string[] Tokenize(string raw) { return StripComment(raw).Split(',').Select(x => (x ?? "").Trim()).ToArray(); }
  private static void LogParseError(string path, int lineNumber, string raw, string reason, int receivedFields) { LogsModule.Log("[Rewards] Parse error path=" + path + " line=" + lineNumber + " raw='" + raw + "' reason=" + reason + " expected=Prefab,Amount[,Quality][,Variant][,DisplayName] receivedFields=" + receivedFields); }
}
public sealed class EvtavelSupportGrantResult {
  public EvtavelSupportGrantStatus Status { get; internal set; }
  public string TransactionId { get; internal set; }
  public string Message { get; internal set; }
  /// <summary>
  /// Queued and AlreadyProcessed count as success along with Success, so a repeated transaction id
  /// is not reported as failure.
  /// </summary>
  public bool Succeeded { get { return Status == EvtavelSupportGrantStatus.Success || Status == EvtavelSupportGrantStatus.AlreadyProcessed || Status == EvtavelSupportGrantStatus.Queued; } }
}
public static class EvtavelSupportApi {
  /// <summary>
  /// The release policy is checked on every call before the store is reached.
  /// </summary>
  public static EvtavelSupportGrantResult GrantTokens(string steamId64, int amount, string transactionId) {
    if (!ReleasePolicy.AutomaticDeliveryEnabled) return Disabled(transactionId);
    return EvtavelSupportGrantStore.GrantTokens(steamId64, amount, transactionId); }
  public static EvtavelSupportGrantResult GrantPackage(string steamId64, string configuredPackageName, string transactionId) {
    if (!ReleasePolicy.AutomaticDeliveryEnabled) return Disabled(transactionId);
    return EvtavelSupportGrantStore.GrantPackage(steamId64, configuredPackageName, transactionId); }
  /// <summary>
  /// A null transaction id is stored as an empty string.
  /// </summary>
  private static EvtavelSupportGrantResult Disabled(string id) { return new EvtavelSupportGrantResult { Status = EvtavelSupportGrantStatus.Unavailable, TransactionId = id ?? "", Message = "Automatic delivery is disabled in this release." }; }
}
}
