/*
 * Builds EffectList objects from vanilla prefab names through the Jotunn prefab cache and keeps
 * them, together with three fuel ItemDrop components, in static fields for other code to assign to
 * pieces. Init fills every field in one pass and must be called once those vanilla prefabs can be
 * found in the cache; until then the fields are null. Later calls return at once because of the
 * guard flag. Effects can also be called directly to build a list that is not stored here. Entries
 * that share a prefab name still get separate EffectList instances.
 */
using Jotunn.Managers;
using UnityEngine;

namespace FenneFen
{
    // Sound and visual effect lists and fuel items reused from vanilla prefabs.
    // Resolved once.
    internal static class PieceAssets
    {
        public static EffectList buildWood, breakWood, hitWood;
        public static EffectList buildStone, breakStone, hitStone;
        public static EffectList buildMetal, breakMetal, hitMetal;
        public static EffectList breakGlass;
        public static EffectList doorOpen, doorClose, gateOpen, gateClose;
        public static EffectList chestOpen, chestClose;
        public static EffectList bridgeOC, towerOC, elevator, elevatorLong;
        public static EffectList m_activateSFX, m_deactivateSFX, placeWorkbench;

        // Crafting stations
        public static EffectList addEffects, harvestEffects, spawnEffects;
        public static EffectList addFuelEffects, addOreEffects, produceEffects;
        public static EffectList kilnAddOreEffects, kilnProduceEffects;
        public static EffectList frostKilnAddOreEffects, frostKilnProduceEffects;
        public static EffectList windmillAddOreEffects, windmillProduceEffects;
        public static EffectList fermenterAddEffects, fermenterTapEffects, fermenterSpawnEffects;

        // Cooking stations
        public static EffectList cookingEffects, cookingPickEffects;
        public static EffectList cauldronCraftEffects, cauldronDoneEffects;

        // Portals
        public static EffectList portalConnected;

        public static ItemDrop fuelCoal, fuelResin, fuelIce;

        /// <summary>
        /// Set only at the end of Init, so if a lookup throws partway through, the next call starts
        /// again from the first field.
        /// </summary>
        private static bool s_built;

        public static void Init()
        {
            if (s_built) return;
            buildWood = Effects("sfx_build_hammer_wood");
            breakWood = Effects("sfx_wood_break");
            hitWood = Effects("sfx_wood_hit");
            buildStone = Effects("sfx_build_hammer_stone");
            breakStone = Effects("sfx_rock_destroyed");
            hitStone = Effects("sfx_rock_hit");
            buildMetal = Effects("sfx_build_hammer_metal");
            // breakMetal and hitMetal use the same prefab but are separate list objects.
            breakMetal = Effects("sfx_metal_blocked");
            hitMetal = Effects("sfx_metal_blocked");
            breakGlass = Effects("sfx_break_glass_mm");
            doorOpen = Effects("sfx_door_open");
            doorClose = Effects("sfx_door_close");
            gateOpen = Effects("sfx_open_gate_mm");
            gateClose = Effects("sfx_close_gate_mm");
            chestOpen = Effects("sfx_chest_open");
            chestClose = Effects("sfx_chest_close");
            bridgeOC = Effects("sfx_open_bridge_mm");
            towerOC = Effects("sfx_tower_bridge_mm");
            elevator = Effects("sfx_elevator_mm");
            elevatorLong = Effects("sfx_elevator_long_mm");
            m_activateSFX = Effects("fx_guardstone_activate");
            m_deactivateSFX = Effects("fx_guardstone_deactivate");
            placeWorkbench = Effects("vfx_Place_workbench");

            // Same visual as fermenterAddEffects but without the sound.
            addEffects = Effects("vfx_fermenter_add");
            harvestEffects = Effects("sfx_pickable_pick");
            spawnEffects = Effects("vfx_lootspawn", "sfx_lootspawn");
            addFuelEffects = Effects("vfx_walltorch_addFuel", "sfx_FireAddFuel");
            addOreEffects = Effects("vfx_smelter_addore", "sfx_smelter_add");
            produceEffects = Effects("vfx_smelter_produce", "sfx_smelter_produce");
            kilnAddOreEffects = Effects("vfx_kiln_addore", "sfx_kiln_addore");
            kilnProduceEffects = Effects("vfx_kiln_produce", "sfx_kiln_produce");
            frostKilnAddOreEffects = Effects("vfx_frostkiln_addore", "sfx_kiln_addore");
            frostKilnProduceEffects = Effects("vfx_frostkiln_produce", "sfx_kiln_produce");
            windmillAddOreEffects = Effects("vfx_mill_add", "sfx_mill_add");
            windmillProduceEffects = Effects("vfx_mill_produce", "sfx_mill_produce");
            fermenterAddEffects = Effects("vfx_fermenter_add", "sfx_fermenter_add");
            fermenterTapEffects = Effects("vfx_fermenter_tap", "sfx_fermenter_tap");
            // Same two prefabs as spawnEffects, built as its own list.
            fermenterSpawnEffects = Effects("vfx_lootspawn", "sfx_lootspawn");

            cookingEffects = Effects("vfx_cooking_station_transform", "sfx_cooking_station_done");
            cookingPickEffects = Effects("vfx_cooking_station_transform", "sfx_cooking_station_take");
            cauldronCraftEffects = Effects("sfx_gui_craftitem_cauldron");
            cauldronDoneEffects = Effects("sfx_gui_craftitem_cauldron_end");
            portalConnected = Effects("fx_portal_connected");

            // Each lookup takes the ItemDrop component from the cached item prefab.
            fuelCoal = PrefabManager.Cache.GetPrefab<GameObject>("Coal").GetComponent<ItemDrop>();
            fuelResin = PrefabManager.Cache.GetPrefab<GameObject>("Resin").GetComponent<ItemDrop>();
            fuelIce = PrefabManager.Cache.GetPrefab<GameObject>("Ice").GetComponent<ItemDrop>();

            s_built = true;
        }

        /// <summary>
        /// Makes one EffectData per name, in the order given, with only m_prefab set; the other
        /// fields keep their defaults. Effects("vfx_kiln_addore", "sfx_kiln_addore") gives a
        /// two-entry list, and no arguments give an empty list.
        /// </summary>
        public static EffectList Effects(params string[] prefabNames)
        {
            var data = new EffectList.EffectData[prefabNames.Length];
            for (int i = 0; i < prefabNames.Length; i++)
            {
                data[i] = new EffectList.EffectData
                {
                    m_prefab = PrefabManager.Cache.GetPrefab<GameObject>(prefabNames[i])
                };
            }
            return new EffectList { m_effectPrefabs = data };
        }
    }
}
