using FenneFen.Producers;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FenneFen
{
    /// <summary>
    /// Settings for the prirario mead cauldron: <c>CraftingStation.CheckUsable</c> respects the
    /// availability toggle, and the discover and build ranges and the sound volume come from the
    /// configuration.
    /// </summary>
    internal static class MeadCauldronSettings
    {
        private const string TokenDisabled = "$msg_prirario_station_disabled";

        private static bool Enabled { get { return MainConfig.meadCauldronEnabled.Value; } }

        private static bool IsPrirarioCauldron(CraftingStation station)
        {
            return station != null && Utils.GetPrefabName(station.gameObject) == "mm_prirario_mead_cauldron";
        }

        /// <summary>
        /// Applies config when each cauldron starts, so newly placed or loaded ones pick up current
        /// values.
        /// </summary>
        internal static void OnStart(CraftingStation station)
        {
            if (!IsPrirarioCauldron(station))
            {
                return;
            }
            Apply(station);
        }

        /// <summary>
        /// Prefix on <c>CraftingStation.CheckUsable</c>. When disabled, the station is reported as unusable.
        /// </summary>
        internal static bool CheckUsable(CraftingStation station, Player player, bool showMessage, ref bool result)
        {
            // Returning false below skips vanilla CheckUsable. The message only shows when the
            // caller asked for one.
            if (Enabled || !IsPrirarioCauldron(station))
            {
                return true;
            }

            if (showMessage && player != null)
            {
                player.Message(MessageHud.MessageType.Center, TokenDisabled);
            }
            result = false;
            return false;
        }

        /// <summary>Pushes the current configuration values to the prirario mead cauldron, prefab and all placed instances.</summary>
        public static void RefreshAll()
        {
            var prefab = PrefabManager.Instance.GetPrefab("mm_prirario_mead_cauldron");
            Apply(prefab != null ? prefab.GetComponent<CraftingStation>() : null);

            // Covers all active crafting stations, which are filtered down to the prirario
            // cauldron.
            foreach (var station in CraftingStation.m_allStations)
            {
                if (IsPrirarioCauldron(station))
                {
                    Apply(station);
                }
            }
        }

        public static void Apply(CraftingStation station)
        {
            if (station == null)
            {
                return;
            }
            // The ranges are not clamped, so config values pass through as given.
            station.m_discoverRange = MainConfig.meadCauldronDiscoverRange.Value;
            station.m_rangeBuild = MainConfig.meadCauldronBuildRange.Value;
            ProducerVisuals.SetSfxVolume(station.gameObject, MainConfig.meadCauldronSoundVolume.Value);
        }

        /// <summary>Applies the availability toggle to the prirario mead cauldron prefab, allowed and disallowed.</summary>
        public static void RefreshEnabled()
        {
            ApplyEnabled(PrefabManager.Instance.GetPrefab("mm_prirario_mead_cauldron"));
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
    }
}
