using System;
using System.Collections.Generic;
using FenneFen.Producers;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FenneFen
{
    /// <summary>
    /// Prirario Cooking Station support for the "cookingStationEnabled" toggle.
    ///
    /// While the toggle is off, <c>CookingStation.UpdateCooking</c> returns early (skipping all cooking
    /// logic) and only keeps the clock and visuals updated, and new items are refused.
    ///
    /// Auto-pop is done with the game API after the vanilla <c>UpdateCooking</c> so vanilla stays untouched.
    /// </summary>
    internal static class CookingStationSettings
    {
        private const string ItemCraftedChildName = "item_crafted";
        private const string TokenDisabled = "$msg_prirario_station_disabled";

        // Scaling the current cookTime would compound across re-applies, so the vanilla baseline is kept
        // separately and the same configuration always yields the same result.
        // key: item prefab name, value: the vanilla cookTime reported for it
        private static readonly Dictionary<string, float> BaseCookTimes =
            new Dictionary<string, float>(StringComparer.Ordinal);

        private static bool Enabled { get { return MainConfig.cookingStationEnabled.Value; } }

        private static bool IsPrirarioStation(CookingStation station)
        {
            return station != null && Utils.GetPrefabName(station.gameObject) == "mm_prirario_cookingstation";
        }

        private static bool IsDisabledStation(CookingStation station)
        {
            return !Enabled && IsPrirarioStation(station);
        }

        /// <summary>
        /// Prefix for <c>CookingStation.UpdateCooking</c>. Keeps the disabled station visuals updated
        /// while blocking its cooking from continuing, returning false to skip vanilla.
        /// </summary>
        internal static bool OnUpdateCooking(CookingStation station)
        {
            if (!IsDisabledStation(station))
            {
                return true;
            }

            var nview = station.m_nview;
            if (nview == null || !nview.IsValid())
            {
                // An invalid view still skips vanilla while disabled.
                return false;
            }
            if (nview.IsOwner())
            {
                station.GetDeltaTime(); // keep the clock advancing so re-enabling resumes cleanly
            }
            // Passing false refreshes slot visuals without the fire or cooking effects.
            station.UpdateVisual(false);
            return false;
        }

        // postfix on UpdateCooking (normal and disabled paths) to auto-pop and drive the optional "done item" indicator child
        internal static void OnUpdateCookingPostfix(CookingStation station)
        {
            // Runs after vanilla on both paths. When disabled, AutoPop exits early on the toggle
            // check.
            if (IsPrirarioStation(station))
            {
                AutoPop(station);
                UpdateItemCrafted(station);
            }
        }

        /// <summary>
        /// Auto-pops finished slots: the item is spawned in front of its slot and the slot is cleared
        /// for everybody.
        /// </summary>
        private static void AutoPop(CookingStation station)
        {
            // Requires a local player and ObjectDB because SpawnItem instantiates item prefabs. On
            // a dedicated server this never pops.
            if (!MainConfig.cookingStationAutoPop.Value || !Enabled || Player.m_localPlayer == null || ObjectDB.instance == null)
            {
                return;
            }
            var nview = station.m_nview;
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }

            for (int slot = 0; slot < station.m_slots.Length; slot++)
            {
                station.GetSlot(slot, out string itemName, out _, out CookingStation.Status status, out bool overCooked);
                // Skips empty slots and unknown item names, so SpawnItem never gets a missing
                // prefab.
                if (status != CookingStation.Status.Done || string.IsNullOrEmpty(itemName) || ObjectDB.instance.GetItemPrefab(itemName) == null)
                {
                    continue;
                }

                // The item spawns one unit forward of its slot, so it lands in front of the
                // station.
                station.SpawnItem(itemName, slot, station.m_slots[slot].position + station.transform.forward, overCooked);
                // The slot is cleared only after spawning, so a finished item is not lost. The RPC
                // then clears the slot visual on every client.
                station.SetSlot(slot, "", 0f, CookingStation.Status.NotDone, false);
                nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, "");
            }
        }

        internal static bool AllowAdding(CookingStation station, Humanoid user, ref bool result)
        {
            if (!IsDisabledStation(station))
            {
                return true;
            }
            if (user != null)
            {
                user.Message(MessageHud.MessageType.Center, TokenDisabled);
            }
            result = false;
            return false;
        }

        /// <summary>Updates the "done item" indicator child of the already-placed cooking stations.</summary>
        public static void RefreshAllItemCrafted()
        {
            var stations = UnityEngine.Object.FindObjectsByType<CookingStation>(FindObjectsSortMode.None);
            for (int i = 0; i < stations.Length; i++)
            {
                if (IsPrirarioStation(stations[i]))
                {
                    UpdateItemCrafted(stations[i]);
                }
            }
        }

        /// <summary>Pushes the current configuration to the prirario station prefab and every already-placed one.</summary>
        public static void RefreshAll()
        {
            var prefab = PrefabManager.Instance.GetPrefab("mm_prirario_cookingstation");
            var prefabStation = prefab != null ? prefab.GetComponent<CookingStation>() : null;
            ApplyCanOvercook(prefabStation);
            ApplyCookTime(prefabStation);

            var placed = UnityEngine.Object.FindObjectsByType<CookingStation>(FindObjectsSortMode.None);
            for (int i = 0; i < placed.Length; i++)
            {
                if (IsPrirarioStation(placed[i]))
                {
                    ApplyCanOvercook(placed[i]);
                    ApplyCookTime(placed[i]);
                }
            }
        }

        // Records the vanilla cookTime of a conversion and returns it scaled by the multiplier.
        internal static float GetCookTime(string fromItem, float vanillaCookTime)
        {
            // The latest vanilla value overwrites the stored baseline, so repeated calls never
            // compound the multiplier.
            BaseCookTimes[fromItem] = vanillaCookTime;
            return Scale(vanillaCookTime);
        }

        private static float Scale(float cookTime)
        {
            // Clamped to 0.1 s. For example, a base of 25 s with a multiplier of 0.5 gives 12.5 s,
            // and a multiplier of 0 gives 0.1 s.
            return Mathf.Max(0.1f, cookTime * MainConfig.cookingStationCookTimeMultiplier.Value);
        }

        // Re-scaled onto the recorded baseline values so the result never depends on the
        // current one (no drift). Idempotent.
        private static void ApplyCookTime(CookingStation station)
        {
            if (station == null || station.m_conversion == null)
            {
                return;
            }

            for (int i = 0; i < station.m_conversion.Count; i++)
            {
                var conversion = station.m_conversion[i];
                if (conversion != null && conversion.m_from != null
                    && BaseCookTimes.TryGetValue(conversion.m_from.name, out float baseCookTime))
                {
                    // Keyed by the m_from object name, which must equal the fromItem name passed
                    // to GetCookTime for this to find a match.
                    conversion.m_cookTime = Scale(baseCookTime);
                }
            }
        }

        // whether items left on the station can overcook
        public static void ApplyCanOvercook(CookingStation station)
        {
            if (station == null)
            {
                return;
            }
            station.m_canOvercookItems = MainConfig.cookingStationCanOvercook.Value;
        }

        /// <summary>Applies the availability toggle to the prirario cooking station prefab, allowed and disallowed.</summary>
        public static void RefreshEnabled()
        {
            ApplyEnabled(PrefabManager.Instance.GetPrefab("mm_prirario_cookingstation"));
            Player.m_localPlayer?.UpdateAvailablePiecesList();
        }

        public static void ApplyEnabled(GameObject prefab)
        {
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null)
            {
                piece.m_enabled = Enabled;
            }
        }

        // optional "done item" indicator, shown while the icon option is on, auto-pop is not active and an item is done
        private static void UpdateItemCrafted(CookingStation station)
        {
            var nview = station.m_nview;
            if (nview == null || !nview.IsValid())
            {
                return;
            }
            GameObject child = ProducerVisuals.FindChildRecursive(station.transform, ItemCraftedChildName);
            if (child == null)
            {
                return;
            }

            // The indicator is redundant when auto-pop already removes done items.
            bool autoPopActive = MainConfig.cookingStationAutoPop.Value && Enabled;
            bool show = MainConfig.cookingStationShowIcon.Value && !autoPopActive && station.HaveDoneItem();
            if (child.activeSelf != show)
            {
                child.SetActive(show);
            }
        }
    }
}
