/*
 * Tags inventory items with the current world's UID in their custom data through Harmony hooks on
 * crafting, pickup and drop, and Scan reads those tags back to sort what the local player carries.
 * StampIfMissing, DropMark and Scan all share the same key. The hooks and Scan only act through
 * Active, so nothing is tagged or counted on a dedicated server, without a local player, or with
 * the check turned off.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LagWatch
{
    // Marks every item with the world it was crafted or picked up in, using the item's custom data.
    // An existing mark is never overwritten; dropping an unmarked item marks it as unverified.
    internal static class ItemOrigin
    {
        internal const string Key = "LagWatch.world";
        const string Dropped = "?";
        const int MaxNames = 3;

        /// <summary>
        /// Requires the config toggle, a network instance that is not a dedicated server, and a
        /// local player; Scan and every hook return early when this is false.
        /// </summary>
        static bool Active => Plugin.ItemCheckEnabled.Value && ZNet.instance != null
                              && !ZNet.instance.IsDedicated() && Player.m_localPlayer != null;

        /// <summary>
        /// Decimal string of the world UID; Scan compares stored tags to it by plain string
        /// equality.
        /// </summary>
        internal static string WorldId => ZNet.instance.GetWorldUID().ToString();

        internal static void StampIfMissing(ItemDrop.ItemData item)
        {
            if (item == null) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            // Any existing value, a world id or the dropped marker, is kept, so the first tag
            // wins: an unmarked item dropped and picked up again keeps "?".
            if (!item.m_customData.ContainsKey(Key)) item.m_customData[Key] = WorldId;
        }

        // Counts carried items by category; names only lists foreign-item names (capped) so the admin can see them.
        internal static bool Scan(out int foreign, out int unverified, out string names)
        {
            foreign = unverified = 0;
            names = "";
            // When inactive the out values stay at zero and an empty string, and false tells the
            // caller no scan ran.
            if (!Active) return false;
            string me = WorldId;
            var n = new List<string>();
            foreach (ItemDrop.ItemData it in Player.m_localPlayer.GetInventory().GetAllItems())
            {
                string v = null;
                // A null dictionary, a missing key or the dropped marker all count as unverified;
                // short-circuiting means v is only compared after a successful lookup.
                if (it.m_customData == null || !it.m_customData.TryGetValue(Key, out v) || v == Dropped)
                    unverified++; // dropped, or never passed through our stamping
                else if (v == me)
                    continue;     // this world
                else
                {
                    foreign++;    // another world's id
                    // Keeps the first three foreign names in inventory order, localized for
                    // display, while foreign still counts every such item.
                    if (n.Count < MaxNames) n.Add(Localization.instance.Localize(it.m_shared.m_name));
                }
            }
            names = string.Join(", ", n);
            return true;
        }

        /// <summary>
        /// Binds to one AddItem overload by its exact parameter types; a Postfix sees the created
        /// item as __result.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "AddItem", typeof(string), typeof(int), typeof(int), typeof(int),
            typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool))]
        static class CraftStamp
        {
            static void Postfix(Inventory __instance, long crafterID, ItemDrop.ItemData __result)
            {
                if (!Active || __result == null) return;
                // Only items added to the local player's own inventory with that player as crafter
                // are tagged.
                if (__instance != Player.m_localPlayer.GetInventory() || crafterID != Player.m_localPlayer.GetPlayerID()) return;
                StampIfMissing(__result);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        static class PickupStamp
        {
            /// <summary>
            /// Runs as a Prefix, so the tag is on the item data before the pickup moves it into the
            /// inventory.
            /// </summary>
            static void Prefix(Humanoid __instance, GameObject go)
            {
                if (!Active || __instance != Player.m_localPlayer || go == null) return;
                var drop = go.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null) return;
                StampIfMissing(drop.m_itemData);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "DropItem")]
        static class DropMark
        {
            static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (!Active || __instance != Player.m_localPlayer || item == null) return;
                if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                // Only unmarked items get the marker; an item already tagged with a world keeps
                // that id after being dropped.
                if (!item.m_customData.ContainsKey(Key)) item.m_customData[Key] = Dropped;
            }
        }
    }
}
