/*
 * Reaches Valheim game members that may be missing, renamed or private by looking them up through
 * reflection, so callers get a value or a silent no-op instead of an exception. Most methods first
 * check their argument or the game singleton for null. They then try a direct call or a list of
 * candidate member names in a fixed order and use the first match. Empty lists, null, zero or
 * Unity's Time.time are returned when nothing matches. No state is kept between calls, so every
 * lookup is repeated on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace WeltaFen
{
    internal static class ValheimCompat
    {
        /// <summary>
        /// Public and non-public flags together let private game fields and methods resolve as well
        /// as public ones.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private const BindingFlags AnyStatic = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        internal static bool Exists(UnityEngine.Object obj)
        {
            // Because obj is typed as UnityEngine.Object, Unity's overloaded != is used, so a
            // destroyed object also counts as not existing.
            return obj != null;
        }

        /// <summary>
        /// Each candidate name is tried as a field and then as a property, in the listed order, and
        /// the first value convertible to double wins. With no EnvMan or no usable member, Unity's
        /// Time.time is returned instead.
        /// </summary>
        internal static double TotalSeconds()
        {
            object envMan = EnvMan.instance;
            if (envMan != null)
            {
                var type = envMan.GetType();
                foreach (var name in new[] { "m_totalSeconds", "m_totalTime", "m_time" })
                {
                    var field = type.GetField(name, AnyInstance);
                    if (field != null && TryToDouble(field.GetValue(envMan), out var value))
                    {
                        return value;
                    }

                    var property = type.GetProperty(name, AnyInstance);
                    if (property != null && TryToDouble(property.GetValue(envMan, null), out value))
                    {
                        return value;
                    }
                }
            }

            return Time.time;
        }

        private static bool TryToDouble(object value, out double result)
        {
            try
            {
                if (value != null)
                {
                    result = Convert.ToDouble(value);
                    return true;
                }
            }
            catch
            {
            }

            result = 0d;
            return false;
        }

        /// <summary>
        /// A value from ZRoutedRpc.GetServerPeerID counts only if it comes back as a boxed long.
        /// Otherwise the server peer's m_uid from ZNet is used, and 0 when ZNet or its server peer
        /// is absent.
        /// </summary>
        internal static long GetServerPeerID()
        {
            var routedRpc = ZRoutedRpc.instance;
            if (routedRpc != null)
            {
                var method = routedRpc.GetType().GetMethod("GetServerPeerID", AnyInstance);
                if (method != null && method.Invoke(routedRpc, null) is long serverPeerId)
                {
                    return serverPeerId;
                }
            }

            return ZNet.instance?.GetServerPeer()?.m_uid ?? 0L;
        }

        internal static ZNetPeer GetPeer(ZRpc rpc)
        {
            if (ZNet.instance == null || rpc == null)
            {
                return null;
            }

            // Returns the first peer whose m_rpc equals the given rpc, or null when none matches.
            foreach (var peer in GetPeers())
            {
                if (peer != null && peer.m_rpc == rpc)
                {
                    return peer;
                }
            }

            return null;
        }

        /// <summary>
        /// Never returns null: without ZNet, and when every lookup fails, an empty list is
        /// returned.
        /// </summary>
        internal static List<ZNetPeer> GetPeers()
        {
            if (ZNet.instance == null)
            {
                return new List<ZNetPeer>();
            }

            try
            {
                var peers = ZNet.instance.GetPeers();
                if (peers != null)
                {
                    return peers;
                }
            }
            catch
            {
            }

            // Used only when the direct GetPeers call throws or returns null, with ZNet's m_peers
            // preferred over ZRoutedRpc's.
            var field = typeof(ZNet).GetField("m_peers", AnyInstance) ?? typeof(ZRoutedRpc).GetField("m_peers", AnyInstance);
            // The instance must belong to the type that declared the field, or GetValue would read
            // from the wrong object.
            var owner = field?.DeclaringType == typeof(ZRoutedRpc) ? (object)ZRoutedRpc.instance : ZNet.instance;
            return field?.GetValue(owner) as List<ZNetPeer> ?? new List<ZNetPeer>();
        }

        internal static Inventory GetInventory(Humanoid humanoid)
        {
            if (humanoid == null)
            {
                return null;
            }

            try
            {
                return humanoid.GetInventory();
            }
            catch
            {
                // Falls back to the private m_inventory field only when the direct call throws.
                return typeof(Humanoid).GetField("m_inventory", AnyInstance)?.GetValue(humanoid) as Inventory;
            }
        }

        internal static Inventory GetInventory(InventoryGrid grid)
        {
            if (grid == null)
            {
                return null;
            }

            // The lookup uses the runtime type, so methods declared on a subclass of the grid are
            // found too.
            var method = grid.GetType().GetMethod("GetInventory", AnyInstance);
            if (method != null)
            {
                return method.Invoke(grid, null) as Inventory;
            }

            return grid.GetType().GetField("m_inventory", AnyInstance)?.GetValue(grid) as Inventory;
        }

        internal static void SaveItemDrop(ItemDrop itemDrop)
        {
            if (itemDrop == null)
            {
                return;
            }

            // Nothing happens when no Save method is found.
            itemDrop.GetType()
                .GetMethod("Save", AnyInstance)
                ?.Invoke(itemDrop, null);
        }

        internal static void SetTooltipShowTimer(UITooltip tooltip, float value)
        {
            if (tooltip == null)
            {
                return;
            }

            // Writes value directly to m_showTimer if that field exists, and otherwise does
            // nothing.
            tooltip.GetType()
                .GetField("m_showTimer", AnyInstance)
                ?.SetValue(tooltip, value);
        }

        internal static void ReloadSyncedList(SyncedList list)
        {
            if (list == null)
            {
                return;
            }

            // Only parameterless methods qualify, and only the first match in this order is
            // invoked.
            foreach (var name in new[] { "CheckLoad", "Reload", "Load" })
            {
                var method = list.GetType().GetMethod(name, AnyInstance);
                if (method != null && method.GetParameters().Length == 0)
                {
                    method.Invoke(list, null);
                    return;
                }
            }
        }

        internal static List<string> GetSyncedListEntries(SyncedList list)
        {
            if (list == null)
            {
                return new List<string>();
            }

            // GetList is tried first, and ToList gives the caller a new list to change freely.
            var getList = list.GetType().GetMethod("GetList", AnyInstance);
            if (getList?.Invoke(list, null) is IEnumerable<string> entries)
            {
                return entries.ToList();
            }

            // Each name is checked as a field and then as a property. The first that yields
            // strings is used.
            foreach (var name in new[] { "m_list", "list", "List", "Values" })
            {
                var field = list.GetType().GetField(name, AnyInstance);
                if (field?.GetValue(list) is IEnumerable<string> fieldEntries)
                {
                    return fieldEntries.ToList();
                }

                var property = list.GetType().GetProperty(name, AnyInstance);
                if (property?.GetValue(list, null) is IEnumerable<string> propertyEntries)
                {
                    return propertyEntries.ToList();
                }
            }

            return new List<string>();
        }

        internal static void SetZNetConnectionStatus(int status)
        {
            var field = typeof(ZNet).GetField("m_connectionStatus", AnyStatic);
            if (field == null)
            {
                return;
            }

            // An enum field receives the enum value whose underlying number is status, for example
            // 2 maps to the member with value 2. Any other field type gets the boxed int.
            var value = field.FieldType.IsEnum
                ? Enum.ToObject(field.FieldType, status)
                : (object)status;
            field.SetValue(null, value);
        }
    }
}
