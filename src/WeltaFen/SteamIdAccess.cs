/*
 * Decides SteamID64-based admin and premium access by reading line-based ID files whose paths come
 * from EvtavelPaths. The two built-in IDs pass both the admin and the premium checks. The Epic and
 * Legendary checks here return false and empty lists. Every check rereads its file. Invalid lines
 * are logged once per path and value for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace WeltaFen;

internal static class SteamIdAccess
{
    public const string BuiltInPrimary = "76561190000000001";
    public const string BuiltInSecondary = "76561190000000002";

    private static readonly HashSet<string> BuiltIns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { BuiltInPrimary, BuiltInSecondary };
    /// <summary>
    /// Holds "path:value" pairs already reported, so each invalid entry is logged only once rather
    /// than on every access check.
    /// </summary>
    private static readonly HashSet<string> LoggedInvalid = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Requires exactly 17 ASCII digits after trimming: surrounding spaces are tolerated, while 16
    /// digits or a leading sign fail.
    /// </summary>
    public static bool IsValidSteamId64(string value)
    {
        return !string.IsNullOrWhiteSpace(value) && Regex.IsMatch(value.Trim(), "^[0-9]{17}$");
    }

    public static bool IsBuiltIn(string steamId)
    {
        return !string.IsNullOrWhiteSpace(steamId) && BuiltIns.Contains(steamId.Trim());
    }

    public static bool HasAdmin(string steamId)
    {
        return HasAccess(steamId, EvtavelPaths.AdminUsersPath, true);
    }

    public static bool HasPremium(string steamId)
    {
        return IsBuiltIn(steamId) || IsInAccessFile(steamId, EvtavelPaths.PremiumUsersPath);
    }

    public static bool HasEpic(string steamId)
    {
        return false;
    }

    public static bool HasLegendary(string steamId)
    {
        return false;
    }

    public static List<string> AdminUsers()
    {
        return AuthorizedUsers(EvtavelPaths.AdminUsersPath, true);
    }

    public static List<string> PremiumUsers()
    {
        return AuthorizedUsers(EvtavelPaths.PremiumUsersPath, false);
    }

    public static List<string> EpicUsers()
    {
        return new List<string>();
    }

    public static List<string> LegendaryUsers()
    {
        return new List<string>();
    }

    private static bool IsInAccessFile(string steamId, string path)
    {
        steamId = (steamId ?? "").Trim();
        if (!IsValidSteamId64(steamId)) return false;
        return AuthorizedUsers(path, false)
            .Contains(steamId, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With includeBuiltIns set, a built-in ID returns true before the file is read.
    /// </summary>
    private static bool HasAccess(string steamId, string path, bool includeBuiltIns)
    {
        steamId = (steamId ?? "").Trim();
        if (!IsValidSteamId64(steamId))
            return false;
        if (includeBuiltIns && IsBuiltIn(steamId))
            return true;

        return AuthorizedUsers(path, includeBuiltIns).Contains(steamId, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Skips blank lines and lines starting with '#', and removes duplicate valid IDs. If reading
    /// fails, the error is logged and whatever was collected is returned. With includeBuiltIns set,
    /// that always includes both built-in IDs.
    /// </summary>
    private static List<string> AuthorizedUsers(string path, bool includeBuiltIns)
    {
        HashSet<string> users = includeBuiltIns
            ? new HashSet<string>(BuiltIns, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            EvtavelPaths.EnsureTextFile(path, "# One SteamID64 per line." + Environment.NewLine);
            if (File.Exists(path))
            {
                foreach (string raw in File.ReadAllLines(path))
                {
                    string value = (raw ?? "").Trim();
                    if (value.Length == 0 || value.StartsWith("#")) continue;
                    if (IsValidSteamId64(value)) users.Add(value);
                    else if (LoggedInvalid.Add(path + ":" + value))
                        LogsModule.Log("Skipped invalid SteamID64 entry in " + path + ": " + value);
                }
            }
        }
        catch (Exception exception)
        {
            LogsModule.Log("Failed to read SteamID64 access file " + path + ": " + exception.Message);
        }
        // Sorted with the default string comparer; for equal-length digit strings this matches
        // numeric order.
        return users.OrderBy(x => x).ToList();
    }
}
