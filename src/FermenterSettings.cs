/*
 * Hooks a single fermenter prefab into an availability toggle and a configured fermentation
 * duration. The SlowUpdate prefix either lets vanilla run or, while disabled, skips it and freezes
 * progress by pinning the ZDO start time to a recorded elapsed value. It then drives the visuals
 * and the done indicator itself. When the toggle comes back on, the prefix clears the pause marker
 * before vanilla runs. Vanilla then measures elapsed time from the start time last written, so
 * fermentation resumes where it stopped. RefreshAll pushes the duration and availability to the
 * prefab and to loaded instances, and refuses adding while disabled.
 */
using System;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FenneFen
{
    /// <summary>
    /// Makes the prirario fermenter respect the "fermenter" availability toggle and the fermentation
    /// duration config.
    /// </summary>
    internal static class FermenterSettings
    {
        /// <summary>
        /// ZDO key holding the frozen fermentation seconds; a value below zero, including the -1
        /// read default, means no pause is recorded.
        /// </summary>
        private static readonly int ZdoPausedTimeHash = StringExtensionMethods.GetStableHashCode("mm_fermenter_pausedtime");
        private const string ItemCraftedChildName = "item_crafted";
        private const string TokenDisabled = "$msg_prirario_station_disabled";

        private static bool Enabled { get { return MainConfig.fermenterEnabled.Value; } }

        private static bool IsPrirarioFermenter(Fermenter fermenter)
        {
            return fermenter != null && Utils.GetPrefabName(fermenter.gameObject) == "mm_prirario_fermenter";
        }

        /// <summary>
        /// Returning true runs vanilla SlowUpdate and false skips it; other fermenters always pass
        /// through untouched.
        /// </summary>
        internal static bool OnSlowUpdatePrefix(Fermenter fermenter)
        {
            if (!IsPrirarioFermenter(fermenter))
            {
                return true;
            }

            if (fermenter.m_nview == null || !fermenter.m_nview.IsValid())
            {
                return true; // let vanilla handle its own null-check
            }

            // Clearing before vanilla runs means the next disable records a fresh value; e.g.
            // paused at 300 s, the start time is now minus 300 s, so vanilla continues from 300 s.
            if (Enabled)
            {
                ClearPause(fermenter);
                return true;
            }

            // Vanilla is skipped on this path, so the visuals and indicator it would refresh are
            // handled here instead.
            HoldPause(fermenter);
            ApplyDisabledVisuals(fermenter);
            UpdateItemCrafted(fermenter);
            return false;
        }

        /// <summary>
        /// Only after vanilla ran, because the disabled path already refreshed the indicator inside
        /// the prefix.
        /// </summary>
        internal static void OnSlowUpdatePostfix(Fermenter fermenter, bool ranVanilla)
        {
            if (ranVanilla && IsPrirarioFermenter(fermenter) && fermenter.m_nview != null && fermenter.m_nview.IsValid())
            {
                UpdateItemCrafted(fermenter);
            }
        }

        /// <summary>
        /// Returning false skips vanilla AddItem, and the ref result becomes the refusal the game
        /// receives.
        /// </summary>
        internal static bool OnAddItem(Fermenter fermenter, Humanoid user, ref bool result)
        {
            if (Enabled || !IsPrirarioFermenter(fermenter))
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

        /// <summary>
        /// Pushes the current configuration values to every prirario fermenter.
        /// </summary>
        public static void RefreshAll()
        {
            // The prefab is updated first so newly built copies carry the values, then the build
            // menu is refreshed to reflect the toggle.
            GameObject prefab = PrefabManager.Instance.GetPrefab("mm_prirario_fermenter");
            ApplyEnabled(prefab);
            ApplyDuration(prefab != null ? prefab.GetComponent<Fermenter>() : null);

            Player.m_localPlayer?.UpdateAvailablePiecesList();

            Fermenter[] fermenters = UnityEngine.Object.FindObjectsByType<Fermenter>(FindObjectsSortMode.None);
            for (int i = 0; i < fermenters.Length; i++)
            {
                Fermenter fermenter = fermenters[i];
                if (!IsPrirarioFermenter(fermenter) || fermenter.m_nview == null || !fermenter.m_nview.IsValid())
                {
                    continue;
                }
                ApplyDuration(fermenter);
                if (!Enabled)
                {
                    ApplyDisabledVisuals(fermenter);
                }
                UpdateItemCrafted(fermenter);
            }
        }

        public static void ApplyDuration(Fermenter fermenter)
        {
            if (fermenter != null)
            {
                // Floor of one second; a configured 0 or negative duration becomes 1.
                fermenter.m_fermentationDuration = Mathf.Max(1f, MainConfig.fermenterDuration.Value);
            }
        }

        public static void ApplyEnabled(GameObject prefab)
        {
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null)
            {
                piece.m_enabled = Enabled;
            }
        }

        /// <summary>
        /// Only the owner writes the ZDO, and only while fermenting. The first call records the
        /// elapsed time once; every later call sets the start time to now minus it, e.g. recorded
        /// 120 s gives start = now - 120 s on each update, so progress stays at 120 s.
        /// </summary>
        private static void HoldPause(Fermenter fermenter)
        {
            if (!fermenter.m_nview.IsOwner() || fermenter.GetStatus() != Fermenter.Status.Fermenting)
            {
                return;
            }

            ZDO zdo = fermenter.m_nview.GetZDO();
            float pausedSeconds = zdo.GetFloat(ZdoPausedTimeHash, -1f);
            if (pausedSeconds < 0f)
            {
                // Clamped at zero so a negative elapsed time is never stored, which would read as
                // no pause recorded.
                pausedSeconds = (float)Math.Max(0d, fermenter.GetFermentationTime());
                zdo.Set(ZdoPausedTimeHash, pausedSeconds);
            }

            zdo.Set(ZDOVars.s_startTime, (ZNet.instance.GetTime() - TimeSpan.FromSeconds(pausedSeconds)).Ticks);
        }

        private static void ClearPause(Fermenter fermenter)
        {
            if (!fermenter.m_nview.IsOwner())
            {
                return;
            }

            ZDO zdo = fermenter.m_nview.GetZDO();
            // Written only when a pause is recorded, so an enabled fermenter does not rewrite its
            // ZDO every update.
            if (zdo.GetFloat(ZdoPausedTimeHash, -1f) >= 0f)
            {
                zdo.Set(ZdoPausedTimeHash, -1f);
            }
        }

        private static void ApplyDisabledVisuals(Fermenter fermenter)
        {
            Fermenter.Status status = fermenter.GetStatus();
            // Fermenting effects stay hidden because nothing progresses; the ready object shows
            // only when Ready and the top whenever it is not Empty.
            SetActive(fermenter.m_fermentingObject, false);
            SetActive(fermenter.m_readyObject, status == Fermenter.Status.Ready);
            SetActive(fermenter.m_topObject, status != Fermenter.Status.Empty);
        }

        private static void SetActive(GameObject go, bool active)
        {
            if (go != null && go.activeSelf != active)
            {
                go.SetActive(active);
            }
        }

        // Optional "fermented output" indicator child, shown when the icon option is on and the fermenter is ready
        private static void UpdateItemCrafted(Fermenter fermenter)
        {
            // Transform.Find with a plain name looks only at direct children, so a deeper
            // indicator is not found.
            Transform child = fermenter.transform.Find(ItemCraftedChildName);
            if (child == null)
            {
                return;
            }

            bool show = MainConfig.fermenterShowIcon.Value && fermenter.GetStatus() == Fermenter.Status.Ready;
            if (child.gameObject.activeSelf != show)
            {
                child.gameObject.SetActive(show);
            }
        }
    }
}
