namespace FenneFen;

using HarmonyLib;
using System;
using FenneFen.Producers;
using UnityEngine;

//########################## Game ###########################
/// <summary>
/// Harmony patches against vanilla game classes, one nested class per patched method,
/// each forwarding to the mod's handlers.
/// </summary>
internal static class GamePatches
{
    /// <summary>
    /// Registers the portal prefab once the game has awoken.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Awake")]
    private static class Game_Awake_Patch
    {
        private static void Postfix(Game __instance)
        {
            AddPrefabs.RegisterPortalPrefab(__instance);
        }
    }

    /// <summary>
    /// Lets each producer set itself up once ObjectDB has awoken.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class ObjectDB_Awake_Patch
    {
        private static void Postfix()
        {
            BeeHive.OnObjectDBAwake();
            BirdHouse.OnObjectDBAwake();
            CompostBin.OnObjectDBAwake();
            FishTrap.OnObjectDBAwake();
        }
    }

    /// <summary>
    /// Notifies the producers once Localization has set up a language.
    /// </summary>
    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    private static class Localization_SetupLanguage_Patch
    {
        private static void Postfix()
        {
            BeeHive.OnLanguageChanged();
            BirdHouse.OnLanguageChanged();
            CompostBin.OnLanguageChanged();
            FishTrap.OnLanguageChanged();
        }
    }

    /// <summary>
    /// Lets the producers adjust a container's hover name.
    /// </summary>
    [HarmonyPatch(typeof(Container), "GetHoverName")]
    private static class Container_GetHoverName_Patch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            BeeHive.OnContainerHoverName(__instance, ref __result);
            BirdHouse.OnContainerHoverName(__instance, ref __result);
            CompostBin.OnContainerHoverName(__instance, ref __result);
            FishTrap.OnContainerHoverName(__instance, ref __result);
        }
    }

    /// <summary>
    /// Lets the producers add to a container's hover text.
    /// </summary>
    [HarmonyPatch(typeof(Container), "GetHoverText")]
    private static class Container_GetHoverText_Patch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            BeeHive.OnContainerHoverText(__instance, ref __result);
            BirdHouse.OnContainerHoverText(__instance, ref __result);
            CompostBin.OnContainerHoverText(__instance, ref __result);
            FishTrap.OnContainerHoverText(__instance, ref __result);
        }
    }

    /// <summary>
    /// Lets the fish trap adjust whether a piece counts as wet.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "IsWet")]
    private static class WearNTear_IsWet_Patch
    {
        private static void Postfix(WearNTear __instance, ref bool __result)
        {
            FishTrap.OnWearNTearIsWet(__instance, ref __result);
        }
    }

    /// <summary>
    /// Fish trap handling of the player's placement ghost.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    private static class Player_UpdatePlacementGhost_Patch
    {
        private static void Postfix(Player __instance)
        {
            FishTrap.OnUpdatePlacementGhost(__instance);
        }
    }

    /// <summary>
    /// Fish trap placement check; the handler decides whether vanilla placement runs.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    private static class Player_TryPlacePiece_Patch
    {
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            return FishTrap.OnTryPlacePiece(__instance, piece, ref __result);
        }
    }

    /// <summary>
    /// Widens the container auto-close distance by the fish trap's extra distance for the
    /// open container, restoring the original value afterwards.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    private static class InventoryGui_UpdateContainer_Patch
    {
        private static void Prefix(InventoryGui __instance, Player player, out float __state)
        {
            // The original value is stored in __state so the postfix can restore it and the extra
            // distance never adds up across frames.
            __state = __instance.m_autoCloseDistance;
            __instance.m_autoCloseDistance += FishTrap.GetExtraAutoCloseDistance(__instance.m_currentContainer, player);
        }

        private static void Postfix(InventoryGui __instance, float __state)
        {
            // Restored after every update, so the widened distance lasts only for this call.
            __instance.m_autoCloseDistance = __state;
        }
    }

    /// <summary>
    /// Per-frame driver for the fish trap and portal minimap pins.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "Update")]
    private static class Minimap_Update_Patch
    {
        private static void Postfix(Minimap __instance)
        {
            // Runs each frame the minimap updates; the pin scans spread their work across frames
            // themselves.
            FishTrapPins.Tick(__instance);
            PortalPins.Tick(__instance);
        }
    }

    /// <summary>
    /// Wisplure hover with its wisp count. The postfix keys on the collector component,
    /// so stock lures stay untouched.
    /// </summary>
    [HarmonyPatch(typeof(WispSpawner), "GetHoverText")]
    private static class WispSpawner_GetHoverText_Patch
    {
        private static void Postfix(WispSpawner __instance, ref string __result)
        {
            WispCollector.OnSpawnerHoverText(__instance, ref __result);
        }
    }

    /// <summary>
    /// Smelter settings: the prefix decides whether the vanilla update runs, the postfix
    /// runs the ground-feed pass.
    /// </summary>
    [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
    private static class Smelter_UpdateSmelter_Patch
    {
        private static bool Prefix(Smelter __instance)
        {
            // Returning false skips the vanilla update; the postfix still runs either way.
            return StationSettings.OnUpdateSmelter(__instance);
        }

        private static void Postfix(Smelter __instance)
        {
            SmelterGroundFeed.OnUpdateSmelter(__instance);
        }
    }

    /// <summary>Lets the station settings adjust whether a smelter counts as active.</summary>
    [HarmonyPatch(typeof(Smelter), "IsActive")]
    private static class Smelter_IsActive_Patch
    {
        private static void Postfix(Smelter __instance, ref bool __result)
        {
            StationSettings.OnIsActive(__instance, ref __result);
        }
    }

    /// <summary>Station settings check before ore is added to a smelter.</summary>
    [HarmonyPatch(typeof(Smelter), "OnAddOre")]
    private static class Smelter_OnAddOre_Patch
    {
        private static bool Prefix(Smelter __instance, Humanoid user, ref bool __result)
        {
            return StationSettings.AllowAdding(__instance, user, ref __result);
        }
    }

    /// <summary>Station settings check before fuel is added to a smelter.</summary>
    [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
    private static class Smelter_OnAddFuel_Patch
    {
        private static bool Prefix(Smelter __instance, Humanoid user, ref bool __result)
        {
            return StationSettings.AllowAdding(__instance, user, ref __result);
        }
    }

    /// <summary>
    /// Fermenter settings around the vanilla slow update; the prefix result is handed
    /// to the postfix.
    /// </summary>
    [HarmonyPatch(typeof(Fermenter), "SlowUpdate")]
    private static class Fermenter_SlowUpdate_Patch
    {
        private static bool Prefix(Fermenter __instance, out bool __state)
        {
            // __state hands the prefix's decision to the postfix, which needs to know whether the
            // vanilla body ran.
            __state = FermenterSettings.OnSlowUpdatePrefix(__instance);
            return __state;
        }

        private static void Postfix(Fermenter __instance, bool __state)
        {
            FermenterSettings.OnSlowUpdatePostfix(__instance, __state);
        }
    }

    /// <summary>
    /// Fermenter settings check before an item is added.
    /// </summary>
    [HarmonyPatch(typeof(Fermenter), "AddItem")]
    private static class Fermenter_AddItem_Patch
    {
        private static bool Prefix(Fermenter __instance, Humanoid user, ref bool __result)
        {
            return FermenterSettings.OnAddItem(__instance, user, ref __result);
        }
    }

    /// <summary>
    /// Cooking station settings around the vanilla cooking update.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
    private static class CookingStation_UpdateCooking_Patch
    {
        private static bool Prefix(CookingStation __instance)
        {
            return CookingStationSettings.OnUpdateCooking(__instance);
        }

        private static void Postfix(CookingStation __instance)
        {
            CookingStationSettings.OnUpdateCookingPostfix(__instance);
        }
    }

    /// <summary>
    /// Cooking station check before an item is used on it.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "OnUseItem")]
    private static class CookingStation_OnUseItem_Patch
    {
        private static bool Prefix(CookingStation __instance, Humanoid user, ref bool __result)
        {
            return CookingStationSettings.AllowAdding(__instance, user, ref __result);
        }
    }

    /// <summary>
    /// Mead cauldron settings applied when a crafting station starts.
    /// </summary>
    [HarmonyPatch(typeof(CraftingStation), "Start")]
    private static class CraftingStation_Start_Patch
    {
        private static void Postfix(CraftingStation __instance)
        {
            MeadCauldronSettings.OnStart(__instance);
        }
    }

    /// <summary>
    /// Mead cauldron check on whether a crafting station is usable.
    /// </summary>
    [HarmonyPatch(typeof(CraftingStation), "CheckUsable")]
    private static class CraftingStation_CheckUsable_Patch
    {
        private static bool Prefix(CraftingStation __instance, Player player, bool showMessage, ref bool __result)
        {
            return MeadCauldronSettings.CheckUsable(__instance, player, showMessage, ref __result);
        }
    }

    /// <summary>Lets portal tagging add to the portal's hover text.</summary>
    [HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
    private static class TeleportWorld_GetHoverText_Patch
    {
        private static void Postfix(TeleportWorld __instance, ref string __result)
        {
            PortalTagging.OnGetHoverText(__instance, ref __result);
        }
    }

    /// <summary>
    /// Portal tagging handles the interaction first and decides whether vanilla runs.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), "Interact")]
    private static class TeleportWorld_Interact_Patch
    {
        private static bool Prefix(TeleportWorld __instance, Humanoid human, bool hold, ref bool __result)
        {
            return PortalTagging.OnInteract(__instance, human, hold, ref __result);
        }
    }

    /// <summary>Portal tagging follows the portal's text changes.</summary>
    [HarmonyPatch(typeof(TeleportWorld), "SetText")]
    private static class TeleportWorld_SetText_Patch
    {
        private static void Postfix(TeleportWorld __instance, string text)
        {
            PortalTagging.OnSetText(__instance, text);
        }
    }

    /// <summary>
    /// Lets the portal settings adjust whether a target was found.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), "TargetFound")]
    private static class TeleportWorld_TargetFound_Patch
    {
        private static void Postfix(TeleportWorld __instance, ref bool __result)
        {
            PortalSettings.OnTargetFound(__instance, ref __result);
        }
    }

    /// <summary>
    /// Portal settings decide whether the teleport runs; the quick-teleport handler
    /// follows afterwards.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    private static class TeleportWorld_Teleport_Patch
    {
        // True when the player was already teleporting as the portal fired.
        private static bool Prefix(TeleportWorld __instance, Player player, out bool __state)
        {
            // This is read before the vanilla body runs, because Teleport can start a teleport and
            // change the state.
            __state = player != null && player.IsTeleporting();
            return PortalSettings.OnTeleport(__instance, player);
        }

        private static void Postfix(TeleportWorld __instance, Player player, bool __state)
        {
            PortalQuickTeleport.OnPortalTeleport(__instance, player, __state);
        }
    }

    /// <summary>
    /// Quick-teleport handling around the player's teleport update; the Finalizer
    /// clears its state should the vanilla body throw.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    private static class Player_UpdateTeleport_Patch
    {
        private static void Prefix(Player __instance, ref float dt)
        {
            PortalQuickTeleport.OnUpdateTeleportPrefix(__instance, ref dt);
        }

        private static void Postfix(Player __instance)
        {
            PortalQuickTeleport.OnUpdateTeleportPostfix(__instance);
        }

        // Harmony hands the body's exception back via __exception; returning it
        // unchanged leaves it to be reported as before.
        private static Exception Finalizer(Exception __exception)
        {
            // Runs whether or not the body threw, so the quick-teleport state is always cleared.
            PortalQuickTeleport.OnUpdateTeleportFinalizer();
            return __exception;
        }
    }

    /// <summary>
    /// Quick-teleport handling of the area-ready check.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "IsAreaReady")]
    private static class ZNetScene_IsAreaReady_Patch
    {
        private static void Postfix(ZNetScene __instance, ref bool __result)
        {
            PortalQuickTeleport.OnIsAreaReady(__instance, ref __result);
        }
    }

    /// <summary>Quick-teleport handling of the fade duration.</summary>
    [HarmonyPatch(typeof(Hud), "GetFadeDuration")]
    private static class Hud_GetFadeDuration_Patch
    {
        private static void Postfix(Player player, ref float __result)
        {
            PortalQuickTeleport.OnGetFadeDuration(player, ref __result);
        }
    }
}
