using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FenneFen
{
    /// <summary>
    /// Lets a Prirario Smelter consume loose ore and fuel dropped on the ground within a radius of its
    /// input area (the fuel switch and the ore switch) without a conveyor connection.
    ///
    /// Implemented as a postfix on <c>Smelter.UpdateSmelter</c>, so the items loaded from the ground are
    /// processed exactly like conveyed ones.
    /// 
    /// ZDO/RPC ownership rules are adhered to. Items are only consumed by their owner, and the load goes
    /// through the vanilla <c>RPC_AddOre</c>/<c>RPC_AddFuel</c> RPCs, so state stays network-synced.
    /// Exits quickly unless the option is enabled and the smelter is available.
    /// </summary>
    internal static class SmelterGroundFeed
    {
        /// <summary>
        /// A shared buffer for OverlapSphereNonAlloc. Any colliders beyond 128 per sphere are
        /// silently ignored.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[128];
        /// <summary>
        /// Reused across calls and cleared before and after each feed, so it is never left holding
        /// references between frames.
        /// </summary>
        private static readonly List<ItemDrop> Drops = new List<ItemDrop>();
        private static int s_itemMask;

        internal static void OnUpdateSmelter(Smelter smelter)
        {
            // Ground feeding is also off while the smelter/kiln toggle is off, so disabled
            // stations never pull items.
            if (!MainConfig.smelterPullFromGround.Value || !MainConfig.smelterKilnEnabled.Value)
            {
                return;
            }
            // Only the smelter's owner pulls items, so two clients cannot both feed from the same
            // drop.
            if (smelter == null || smelter.m_nview == null || !smelter.m_nview.IsValid() || !smelter.m_nview.IsOwner())
            {
                return;
            }
            if (Utils.GetPrefabName(smelter.gameObject) != "mm_prirario_smelter_new")
            {
                return; // only our smelter
            }

            // Fuel is needed when at least one more unit fits. For example, with max 10, fuel 9
            // still counts as needing fuel.
            bool needFuel = smelter.m_fuelItem != null && smelter.GetFuel() <= smelter.m_maxFuel - 1;
            bool needOre = smelter.GetQueueSize() < smelter.m_maxOre;
            if (!needFuel && !needOre)
            {
                return;
            }

            FindDrops(smelter);

            string fuelName = smelter.m_fuelItem != null ? smelter.m_fuelItem.m_itemData.m_shared.m_name : null;

            // At most one fuel and one ore are loaded per update. Each need is cleared after a
            // single item.
            foreach (var drop in Drops)
            {
                if (!needFuel && !needOre)
                {
                    break;
                }

                // Fuel matches by shared item name, and ore matches by prefab name through
                // IsItemAllowed. An item that fits both is fed as fuel.
                bool feedFuel = needFuel && drop.m_itemData.m_shared.m_name == fuelName;
                string oreName = Utils.GetPrefabName(drop.gameObject);
                bool feedOre = !feedFuel && needOre && smelter.IsItemAllowed(oreName);
                if (!feedFuel && !feedOre)
                {
                    continue;
                }

                if (!drop.m_nview.IsOwner())
                {
                    // The request takes effect later, so this drop is skipped now and retried on a
                    // later update.
                    drop.RequestOwn(); // our turn next UpdateSmelter once we own it
                    continue;
                }

                // The cheated flag is read before ConsumeOne, because that call may destroy the
                // drop.
                bool cheated = drop.m_itemData.m_cheated;
                ConsumeOne(drop);
                if (feedFuel)
                {
                    smelter.m_nview.InvokeRPC("RPC_AddFuel");
                    needFuel = false;
                }
                else
                {
                    smelter.m_nview.InvokeRPC("RPC_AddOre", oreName, cheated);
                    needOre = false;
                }
            }

            // Clearing here drops references to items that may have just been destroyed.
            Drops.Clear();
        }

        // The feed zones are spheres around the ore and fuel switches, sized by the radius option.
        private static void FindDrops(Smelter smelter)
        {
            Drops.Clear();
            if (s_itemMask == 0)
            {
                s_itemMask = LayerMask.GetMask("item");
            }
            // Negative radius config is clamped to 0.
            float radius = Mathf.Max(0f, MainConfig.smelterPullRadius.Value);
            // Falls back to the smelter's own position when there is no ore switch. The fuel
            // sphere is only searched when a wood switch exists.
            AddDropsNear(smelter.m_addOreSwitch != null ? smelter.m_addOreSwitch.transform.position : smelter.transform.position, radius);
            if (smelter.m_addWoodSwitch != null)
            {
                AddDropsNear(smelter.m_addWoodSwitch.transform.position, radius);
            }
        }

        private static void AddDropsNear(Vector3 center, float radius)
        {
            // The mask is resolved lazily, so LayerMask.GetMask is called only once.
            int count = Physics.OverlapSphereNonAlloc(center, radius, Hits, s_itemMask);
            for (int i = 0; i < count; i++)
            {
                Collider col = Hits[i];
                ItemDrop drop = col.attachedRigidbody != null
                    ? col.attachedRigidbody.GetComponent<ItemDrop>()
                    : col.GetComponentInParent<ItemDrop>();
                if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid())
                {
                    continue;
                }
                // Contains removes duplicates, because a drop inside both spheres or with several
                // colliders would otherwise be counted twice.
                if (drop.m_itemData == null || drop.m_itemData.m_shared == null || Drops.Contains(drop))
                {
                    continue;
                }
                Drops.Add(drop);
            }
        }

        private static void ConsumeOne(ItemDrop drop)
        {
            // A stack of 1 or less removes the whole networked object instead of setting the stack
            // to 0.
            if (drop.m_itemData.m_stack <= 1)
            {
                drop.m_nview.Destroy();
                return;
            }
            drop.SetStack(drop.m_itemData.m_stack - 1);
        }
    }
}
