using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FenneFen
{
    /// <summary>
    /// Each prirario crafting station can be turned off (availability toggle) and have its timing and
    /// capacities tuned from the configuration.
    ///
    /// While a station's toggle is off:
    /// <c>Smelter.UpdateSmelter</c> returns early instead of progressing, <c>Smelter.IsActive</c> reports
    /// the station as inactive, and <c>Smelter.OnAddOre</c> and <c>Smelter.OnAddFuel</c> refuse new items.
    /// </summary>
    internal static class StationSettings
    {
        /// <summary>
        /// The four kinds of prirario station that share the Smelter component. Smelter is also the
        /// fallback kind, used by TryGetKind on a miss and by the default branches of IsEnabled and
        /// Apply.
        /// </summary>
        internal enum StationKind
        {
            Smelter,
            Kiln,
            Windmill,
            FrostKiln
        }

        // The prirario crafting stations, all sharing the Smelter component. Keyed by prefab name so it
        // stays in step with the prefab definitions.
        private static readonly (string PrefabName, StationKind Kind)[] Stations =
        {
            ("mm_prirario_smelter_new", StationKind.Smelter),
            ("mm_prirario_kiln", StationKind.Kiln),
            ("mm_prirario_windmill", StationKind.Windmill),
            ("mm_prirario_frost_kiln", StationKind.FrostKiln)
        };

        /// <summary>
        /// Localization token. It must match the "msg_prirario_station_disabled" key added in
        /// LocalisedText, written with a leading '$'.
        /// </summary>
        private const string TokenDisabled = "$msg_prirario_station_disabled";

        /// <summary>
        /// Matches by prefab name, so "(Clone)" instances and the prefab itself resolve to the same
        /// kind. On a miss it returns false and sets kind to Smelter, which callers must ignore.
        /// </summary>
        private static bool TryGetKind(GameObject go, out StationKind kind)
        {
            string name = Utils.GetPrefabName(go);
            for (int i = 0; i < Stations.Length; i++)
            {
                if (name == Stations[i].PrefabName)
                {
                    kind = Stations[i].Kind;
                    return true;
                }
            }
            kind = StationKind.Smelter;
            return false;
        }

        /// <summary>
        /// Smelter and Kiln share one toggle. The default branch also catches any kind that has no
        /// case of its own.
        /// </summary>
        private static bool IsEnabled(StationKind kind)
        {
            switch (kind)
            {
                case StationKind.Kiln: return MainConfig.smelterKilnEnabled.Value;
                case StationKind.Windmill: return MainConfig.windmillEnabled.Value;
                case StationKind.FrostKiln: return MainConfig.frostKilnEnabled.Value;
                // A plain Smelter lands here and reads the same smelter/kiln toggle as Kiln.
                default: return MainConfig.smelterKilnEnabled.Value;
            }
        }

        /// <summary>
        /// Non-prirario smelters and null always count as enabled, so vanilla stations are never
        /// blocked.
        /// </summary>
        private static bool IsDisabledStation(Smelter smelter)
        {
            return smelter != null
                && TryGetKind(smelter.gameObject, out StationKind kind)
                && !IsEnabled(kind);
        }

        /// <summary>
        /// Prefix for <c>Smelter.UpdateSmelter</c>. Disabled stations skip the vanilla processing and just
        /// refresh the (frozen) visual state, returning false to skip vanilla.
        /// </summary>
        internal static bool OnUpdateSmelter(Smelter smelter)
        {
            if (!IsDisabledStation(smelter))
            {
                return true;
            }

            // An invalid or destroyed view still returns false, so vanilla never runs on a
            // disabled station.
            var nview = smelter.m_nview;
            if (nview == null || !nview.IsValid())
            {
                return false;
            }
            smelter.UpdateState();
            if (nview.IsOwner())
            {
                // Only the owner writes the station's time, so GetDeltaTime is called here just on
                // the owner, as vanilla does.
                smelter.GetDeltaTime(); // keep the clock advancing so re-enabling resumes cleanly
            }
            return false;
        }

        /// <summary>
        /// Postfix for <c>Smelter.IsActive</c>. Disabled stations report inactive.
        /// </summary>
        internal static void OnIsActive(Smelter smelter, ref bool result)
        {
            // Only narrows an already-true result. It never turns an inactive station active.
            if (result && IsDisabledStation(smelter))
            {
                result = false;
            }
        }

        /// <summary>Prefix for <c>Smelter.OnAddOre</c> and <c>Smelter.OnAddFuel</c>. Refuses new items while a station is disabled.</summary>
        internal static bool AllowAdding(Smelter smelter, Humanoid user, ref bool result)
        {
            // Returning false below skips vanilla OnAddOre or OnAddFuel. The ref result then becomes the
            // answer the game receives.
            if (!IsDisabledStation(smelter))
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

        /// <summary>Pushes the current configuration values to every prirario crafting station.</summary>
        public static void RefreshAll()
        {
            // Prefabs come first, so stations placed after this call also get the new values.
            for (int i = 0; i < Stations.Length; i++)
            {
                var prefab = PrefabManager.Instance.GetPrefab(Stations[i].PrefabName);
                Apply(prefab != null ? prefab.GetComponent<Smelter>() : null, Stations[i].Kind);
            }

            // already-placed crafting stations keep baked-in values, retune them live
            Smelter[] placed = Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None);
            for (int i = 0; i < placed.Length; i++)
            {
                if (TryGetKind(placed[i].gameObject, out StationKind kind))
                {
                    Apply(placed[i], kind);
                }
            }
        }

        /// <summary>Applies the availability toggles to the registered crafting stations, allowed and disallowed.</summary>
        public static void RefreshEnabled()
        {
            for (int i = 0; i < Stations.Length; i++)
            {
                // Setting Piece.m_enabled on the prefab shows or hides the station in the build
                // menu. Existing pieces stay in place.
                ApplyEnabled(PrefabManager.Instance.GetPrefab(Stations[i].PrefabName));
            }
            // Rebuilds the local player's piece list so the toggle takes effect without a relog.
            // On a dedicated server there is no local player, and this line does nothing.
            Player.m_localPlayer?.UpdateAvailablePiecesList();
        }

        public static void ApplyEnabled(GameObject prefab)
        {
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null && TryGetKind(prefab, out StationKind kind))
            {
                piece.m_enabled = IsEnabled(kind);
            }
        }

        /// <summary>
        /// Each value is clamped so bad config cannot stall production. A value of 0 becomes 1 item
        /// or 1 fuel, and time becomes 0.1 s per product. Kiln and Windmill leave fuel settings
        /// untouched, and FrostKiln leaves ore capacity untouched.
        /// </summary>
        public static void Apply(Smelter smelter, StationKind kind)
        {
            if (smelter == null)
            {
                return;
            }

            switch (kind)
            {
                case StationKind.Kiln:
                    smelter.m_maxOre = Mathf.Max(1, MainConfig.kilnMaxOre.Value);
                    smelter.m_secPerProduct = Mathf.Max(0.1f, MainConfig.kilnSecPerProduct.Value);
                    SetSmoke(smelter, MainConfig.kilnSmokeEnabled.Value);
                    break;
                case StationKind.Windmill:
                    smelter.m_maxOre = Mathf.Max(1, MainConfig.windmillMaxOre.Value);
                    smelter.m_secPerProduct = Mathf.Max(0.1f, MainConfig.windmillSecPerProduct.Value);
                    break;
                case StationKind.FrostKiln:
                    smelter.m_maxFuel = Mathf.Max(1, MainConfig.frostKilnMaxFuel.Value);
                    smelter.m_fuelPerProduct = Mathf.Max(1, MainConfig.frostKilnFuelPerProduct.Value);
                    smelter.m_secPerProduct = Mathf.Max(0.1f, MainConfig.frostKilnSecPerProduct.Value);
                    SetSmoke(smelter, MainConfig.frostKilnSmokeEnabled.Value);
                    break;
                default:
                    smelter.m_maxOre = Mathf.Max(1, MainConfig.smelterMaxOre.Value);
                    smelter.m_maxFuel = Mathf.Max(1, MainConfig.smelterMaxFuel.Value);
                    smelter.m_fuelPerProduct = Mathf.Max(1, MainConfig.smelterFuelPerProduct.Value);
                    smelter.m_secPerProduct = Mathf.Max(0.1f, MainConfig.smelterSecPerProduct.Value);
                    SetSmoke(smelter, MainConfig.smelterSmokeEnabled.Value);
                    break;
            }
        }

        // Keeps the smoke spawner in step with the toggle.
        private static void SetSmoke(Smelter smelter, bool enabled)
        {
            // Calling SetActive only when the state differs avoids redundant activation callbacks.
            if (smelter.m_smokeSpawner != null && smelter.m_smokeSpawner.gameObject.activeSelf != enabled)
            {
                smelter.m_smokeSpawner.gameObject.SetActive(enabled);
            }
        }
    }
}
