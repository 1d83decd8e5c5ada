/*
 * Declares the mod's settings as shared static BepInEx config entries and binds all of them in one
 * pass when InitConfigs is called with the plugin's ConfigFile. Each entry is bound through
 * Jotunn's BindConfigInOrder extension under a section and key, with a default value and a
 * description; many calls also set a sync flag, and some set a BepInEx value range. Many entries
 * get a SettingChanged handler that calls a static refresh method on a producer or settings class,
 * which passes a changed value on to existing objects. The remaining entries get no handler here
 * and are only read through their fields. Every field except compostConsumables is null until
 * InitConfigs has run, so code that reads them must run after it.
 */
using BepInEx.Configuration;
using System;
using Jotunn.Configs;
using Jotunn.Extensions;
using BepInEx;
using UnityEngine;
using FenneFen.Producers;

namespace FenneFen
{
    /// <summary>
    /// Static holder with one shared ConfigEntry per setting, reachable from anywhere in the mod
    /// without an instance. An entry's Value reflects the current setting, so code that keeps the
    /// entry sees later changes made through the config file or a config manager.
    /// </summary>
    class MainConfig
    {
        /// <summary>
        /// Bound with synced set to false. Every entry whose description calls it a local setting
        /// is bound the same way, and no handler is attached to this one.
        /// </summary>
        public static ConfigEntry<bool> modEnabled;

        public static ConfigEntry<bool> fishtrapShowPins;

        public static ConfigEntry<bool> serpentBaitEnabled;

        public static ConfigEntry<bool> smelterKilnEnabled;

        public static ConfigEntry<bool> windmillEnabled;

        public static ConfigEntry<bool> frostKilnEnabled;

        public static ConfigEntry<bool> cookingStationEnabled;

        public static ConfigEntry<bool> meadCauldronEnabled;

        public static ConfigEntry<bool> portalsEnabled;

        public static ConfigEntry<bool> portalAllowAllItems;

        public static ConfigEntry<bool> wisplureCollectWisps;

        /// <summary>
        /// The compost, beehive, birdhouse and fish trap timing and per-cycle amounts below get no
        /// SettingChanged handler in InitConfigs. Nothing in this class pushes their new values to
        /// existing objects.
        /// </summary>
        public static ConfigEntry<float> compostSecPerCycle;

        public static ConfigEntry<int> compostConsumablePerCycle;

        /// <summary>
        /// Starts as an empty array rather than null, so a loop over it before InitConfigs runs
        /// sees zero entries. InitConfigs replaces it with one entry per CompostBin.Baits element,
        /// in the same order.
        /// </summary>
        public static ConfigEntry<string>[] compostConsumables = new ConfigEntry<string>[0];

        public static ConfigEntry<int> compostMaxBait;

        public static ConfigEntry<bool> compostShowIcon;

        /// <summary>
        /// The field says Batch, but the config keys bound to the beehive and birdhouse fields say
        /// Cycle. The section and key strings, not the field names, are what the config file
        /// stores.
        /// </summary>
        public static ConfigEntry<float> beehiveSecPerBatch;

        public static ConfigEntry<int> beehiveHoneyPerBatch;

        public static ConfigEntry<int> beehiveConsumablePerBatch;

        public static ConfigEntry<int> beehiveMaxHoney;

        public static ConfigEntry<string> beehiveConsumables;

        public static ConfigEntry<bool> beehiveSoundEnabled;

        public static ConfigEntry<float> beehiveSoundVolume;

        public static ConfigEntry<bool> beehiveShowIcon;

        public static ConfigEntry<float> birdhouseSecPerBatch;

        public static ConfigEntry<int> birdhouseFeathersPerBatch;

        public static ConfigEntry<int> birdhouseConsumablePerBatch;

        public static ConfigEntry<int> birdhouseMaxFeathers;

        public static ConfigEntry<string> birdhouseConsumables;

        public static ConfigEntry<bool> birdhouseSoundEnabled;

        public static ConfigEntry<float> birdhouseSoundVolume;

        public static ConfigEntry<bool> birdhouseShowIcon;

        public static ConfigEntry<float> fishtrapSecPerFish;

        public static ConfigEntry<int> fishtrapMaxFish;

        /// <summary>
        /// Held in the range 0 to 1 by the AcceptableValueRange given at binding. The large and
        /// ocean trap chances are held the same way.
        /// </summary>
        public static ConfigEntry<float> fishtrapQualityChance;

        public static ConfigEntry<bool> fishtrapShowIcon;

        public static ConfigEntry<float> fishtrapLargeSecPerFish;

        public static ConfigEntry<int> fishtrapLargeMaxFish;

        public static ConfigEntry<float> fishtrapLargeQualityChance;

        public static ConfigEntry<bool> fishtrapLargeShowIcon;

        public static ConfigEntry<float> fishtrapOceanSecPerFish;

        public static ConfigEntry<int> fishtrapOceanMaxFish;

        public static ConfigEntry<float> fishtrapOceanQualityChance;

        public static ConfigEntry<bool> fishtrapOceanShowIcon;

        public static ConfigEntry<int> smelterMaxOre;

        public static ConfigEntry<int> smelterMaxFuel;

        public static ConfigEntry<int> smelterFuelPerProduct;

        public static ConfigEntry<float> smelterSecPerProduct;

        public static ConfigEntry<bool> smelterSmokeEnabled;

        public static ConfigEntry<bool> smelterPullFromGround;

        public static ConfigEntry<float> smelterPullRadius;

        /// <summary>
        /// Bound under the key "Max Wood" even though the field name says ore. windmillMaxOre is
        /// likewise bound as "Max Barley".
        /// </summary>
        public static ConfigEntry<int> kilnMaxOre;

        public static ConfigEntry<float> kilnSecPerProduct;

        public static ConfigEntry<bool> kilnSmokeEnabled;

        public static ConfigEntry<int> windmillMaxOre;

        public static ConfigEntry<float> windmillSecPerProduct;

        /// <summary>
        /// Together with frostKilnFuelPerProduct this sets how many products a full load yields.
        /// With the defaults of 25 and 5, that is 25 / 5 = 5 Frozen Fuel.
        /// </summary>
        public static ConfigEntry<int> frostKilnMaxFuel;

        public static ConfigEntry<int> frostKilnFuelPerProduct;

        public static ConfigEntry<float> frostKilnSecPerProduct;

        public static ConfigEntry<bool> frostKilnSmokeEnabled;

        public static ConfigEntry<bool> fermenterEnabled;

        public static ConfigEntry<float> fermenterDuration;

        public static ConfigEntry<bool> fermenterShowIcon;

        public static ConfigEntry<float> cookingStationCookTimeMultiplier;

        public static ConfigEntry<bool> cookingStationCanOvercook;

        public static ConfigEntry<bool> cookingStationAutoPop;

        public static ConfigEntry<bool> cookingStationShowIcon;

        public static ConfigEntry<float> meadCauldronSoundVolume;

        public static ConfigEntry<float> meadCauldronDiscoverRange;

        public static ConfigEntry<float> meadCauldronBuildRange;

        public static ConfigEntry<int> wisplureContainerColumns;

        public static ConfigEntry<int> wisplureContainerRows;

        public static ConfigEntry<bool> wisplureShowIcon;

        public static ConfigEntry<bool> wisplureSoundEnabled;

        public static ConfigEntry<float> wisplureSoundVolume;

        public static ConfigEntry<bool> portalShowNames;

        public static ConfigEntry<bool> portalShowPins;

        public static ConfigEntry<bool> portalSoundEnabled;

        public static ConfigEntry<float> portalSoundVolume;

        public static ConfigEntry<float> portalNameDistance;

        public static ConfigEntry<bool> portalNamesNeedSight;

        /// <summary>
        /// A BepInEx KeyboardShortcut, which holds a main Unity KeyCode and can also hold modifier
        /// keys. The two shortcut entries default to single keys.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> portalNamesToggleKey;

        public static ConfigEntry<KeyboardShortcut> portalTagBothKey;

        public static ConfigEntry<bool> portalQuickTeleport;

        public static ConfigEntry<float> portalFadeTime;

        public static ConfigEntry<float> portalLoadSafetyDelay;

        /// <summary>
        /// Binds every entry in a fixed sequence and attaches handlers as it goes. Each handler
        /// subscription must come after its entry is bound, because the field is null until then
        /// and subscribing to it earlier would throw. CompostBin.Baits is read during this call,
        /// and its length at that moment fixes how many compost consumable entries exist.
        /// </summary>
        public static void InitConfigs(ConfigFile config)
        {
            // No SettingChanged handler is attached to this entry, unlike the feature toggles that
            // follow it.
            modEnabled = config.BindConfigInOrder("General Settings", "Enable Plugin", true,
                "Enable the FenneFen plugin.\n(Restart required. It is read before connecting to a server, so it is a local setting).\n",
                synced: false);

            // Local and without a handler; the fish trap map pins only see this value where the
            // field is read.
            fishtrapShowPins = config.BindConfigInOrder("General Settings", "Show Fish Trap Map Pins", true,
                "Show a map pin for every fish trap you know about. Local setting.", synced: false);

            // Synced, but no handler is attached, so nothing here refreshes existing traps or bins
            // when it changes.
            serpentBaitEnabled = config.BindConfigInOrder("General Settings", "Enable Serpent Bait", true,
                "Allow the Compost Bin to make Serpent Bait from Rotten Meat, and the Ocean Fish Trap to catch Serpent Meat with it.",
                synced: true);

            smelterKilnEnabled = config.BindConfigInOrder("General Settings", "Enable Smelter And Kiln", true,
                "Enable the HD Smelter and HD Charcoal Kiln. When off they are hidden from the build menu, and placed ones stop working and cannot be filled (they can still be emptied).",
                synced: true);
            // The lambda discards both event arguments. It calls the same
            // StationSettings.RefreshEnabled that the windmill and frost kiln toggles call, so the
            // three station toggles share one refresh path.
            smelterKilnEnabled.SettingChanged += (_, _) => { StationSettings.RefreshEnabled(); };

            windmillEnabled = config.BindConfigInOrder("General Settings", "Enable Windmill", true,
                "Enable the HD Windmill. When off it is hidden from the build menu, and placed ones stop grinding and cannot be filled (they can still be emptied).",
                synced: true);
            windmillEnabled.SettingChanged += (_, _) => { StationSettings.RefreshEnabled(); };

            frostKilnEnabled = config.BindConfigInOrder("General Settings", "Enable Frost Kiln", true,
                "Enable the HD Frost Kiln. When off it is hidden from the build menu, and placed ones stop working and cannot be filled (they can still be emptied).",
                synced: true);
            // The last of the three toggles wired to StationSettings.RefreshEnabled. The numeric
            // and smoke settings for these stations are wired separately, further down, to
            // StationSettings.RefreshAll.
            frostKilnEnabled.SettingChanged += (_, _) => { StationSettings.RefreshEnabled(); };

            fermenterEnabled = config.BindConfigInOrder("General Settings", "Enable Fermenter", true,
                "Enable the HD Fermenter. When off it is hidden from the build menu, and placed ones pause fermenting and cannot be filled (a finished brew can still be tapped).",
                synced: true);
            // The fermenter has no separate enable refresh. This toggle, the duration and the
            // output icon all call FermenterSettings.RefreshAll.
            fermenterEnabled.SettingChanged += (_, _) => { FermenterSettings.RefreshAll(); };

            cookingStationEnabled = config.BindConfigInOrder("General Settings", "Enable Cooking Station", true,
                "Enable the HD Cooking Station. When off it is hidden from the build menu, and placed ones stop cooking and cannot be filled (cooked food can still be taken off).",
                synced: true);
            // Calls CookingStationSettings.RefreshEnabled. The cook time and overcook settings
            // below use RefreshAll instead, and the auto-drop and icon settings use
            // RefreshAllItemCrafted.
            cookingStationEnabled.SettingChanged += (_, _) => { CookingStationSettings.RefreshEnabled(); };

            meadCauldronEnabled = config.BindConfigInOrder("General Settings", "Enable Mead Ketill", true,
                "Enable the HD Mead Ketill. When off it is hidden from the build menu, and placed ones cannot be used to craft. Vanilla mead ketills are not affected.",
                synced: true);
            meadCauldronEnabled.SettingChanged += (_, _) => { MeadCauldronSettings.RefreshEnabled(); };

            portalsEnabled = config.BindConfigInOrder("General Settings", "Enable Portals", true,
                "Enable the Prirario portal. When off it is hidden from the build menu, and placed ones go dark and stop teleporting (they keep their tag and link). Vanilla portals are not affected.",
                synced: true);
            // Both portal toggles in this section call PortalSettings.RefreshAll, as do the portal
            // sound settings later on.
            portalsEnabled.SettingChanged += (_, _) => { PortalSettings.RefreshAll(); };

            portalAllowAllItems = config.BindConfigInOrder("General Settings", "Portal Allows All Items", false,
                "Let players take any item, including ore and metals, through the Prirario portal. Vanilla portals are not affected.",
                synced: true);
            portalAllowAllItems.SettingChanged += (_, _) => { PortalSettings.RefreshAll(); };

            // Synced, but no handler is attached here, unlike the wisp fountain size, icon and
            // sound entries.
            wisplureCollectWisps = config.BindConfigInOrder("General Settings", "Wisp Fountain Collects Wisps", true,
                "Let the Prirario wisp fountain gather the wisps it lures into its container. When off, wisps hover around it to be picked by hand as in vanilla, and its container can still be emptied. Vanilla wisp fountains are not affected.",
                synced: true);

            // These two calls omit the synced argument, so they take the extension's default for
            // it. The same holds for the other timing and per-cycle amount entries bound without
            // it.
            compostSecPerCycle = config.BindConfigInOrder("Compost Bin", "Seconds Per Cycle", 300f,
                "Seconds required to complete one production cycle.");
            compostConsumablePerCycle = config.BindConfigInOrder("Compost Bin", "Consumable Per Cycle", 1,
                "Amount of the consumable item consumed per production cycle.");
            // One cap for the combined count of every bait type, not a cap per type.
            compostMaxBait = config.BindConfigInOrder("Compost Bin", "Max Bait", 250,
                "Maximum bait (all types combined) stored inside the compost bin container.",
                synced: true);
            // Replaces the empty starting array with one sized to the bait list. Slot i always
            // pairs with CompostBin.Baits[i]. With three baits, for example, slots 0 to 2 are
            // filled and the loop ends at i == 3.
            compostConsumables = new ConfigEntry<string>[CompostBin.Baits.Length];
            for (int i = 0; i < CompostBin.Baits.Length; i++)
            {
                CompostBin.BaitDefinition bait = CompostBin.Baits[i];
                // The key is built from the bait's ConfigLabel plus " Consumable". Two baits with
                // the same label would produce the same key in the same section, so the labels
                // need to differ to get separate entries.
                compostConsumables[i] = config.BindConfigInOrder("Compost Bin", bait.ConfigLabel + " Consumable",
                    bait.DefaultConsumable,
                    "Prefab name of the consumable item that produces " + bait.ConfigLabel + ". Accepts 1 item.");
            }
            // Local setting. Its handler calls CompostBin.RefreshAllItemCrafted so icons on bins
            // already placed update when the setting changes.
            compostShowIcon = config.BindConfigInOrder("Compost Bin", "Show Output Icon", true,
                "Show the rotating icon above the compost bin while it holds output. Local setting.",
                synced: false);
            compostShowIcon.SettingChanged += (_, _) => { CompostBin.RefreshAllItemCrafted(); };

            beehiveSecPerBatch = config.BindConfigInOrder("Beehive", "Seconds Per Cycle", 600f,
                "Seconds required to complete one production cycle.");
            beehiveHoneyPerBatch = config.BindConfigInOrder("Beehive", "Honey Per Cycle", 1,
                "Honey produced per production cycle.");
            beehiveConsumablePerBatch = config.BindConfigInOrder("Beehive", "Consumable Per Cycle", 1,
                "Amount of valid consumable items consumed per production cycle.");
            beehiveMaxHoney = config.BindConfigInOrder("Beehive", "Max Honey", 250,
                "Maximum honey stored inside the beehive container.",
                synced: true);
            // One comma-separated string holds the whole list; it is not stored as separate
            // entries like the compost consumables. It is synced, while the per-cycle amounts
            // above it are bound without a sync argument.
            beehiveConsumables = config.BindConfigInOrder("Beehive", "Consumable Prefabs", "Dandelion",
                "Prefab names of valid consumable items for the beehive, separated by commas. Supports up to 10 items.",
                synced: true);
            beehiveSoundEnabled = config.BindConfigInOrder("Beehive", "Enable Sound", true,
                "Play the buzzing sound while the beehive is working. Local setting.",
                synced: false);
            // The on/off switch and the volume below both call BeeHive.RefreshAllSfx, so either
            // change updates the sound of hives already placed.
            beehiveSoundEnabled.SettingChanged += (_, _) => { BeeHive.RefreshAllSfx(); };
            // The AcceptableValueRange makes BepInEx clamp the value to 0..1; for example, an
            // entered 1.5 is stored as 1. The other sound volume entries use the same range.
            beehiveSoundVolume = config.BindConfigInOrder("Beehive", "Sound Volume", 1f,
                "Volume of the beehive's buzzing, from 0 (silent) to 1 (full). Follows the game's sound effects volume too. Local setting.",
                synced: false, acceptableValues: new AcceptableValueRange<float>(0f, 1f));
            beehiveSoundVolume.SettingChanged += (_, _) => { BeeHive.RefreshAllSfx(); };
            beehiveShowIcon = config.BindConfigInOrder("Beehive", "Show Output Icon", true,
                "Show the rotating icon above the beehive while it holds output. Local setting.",
                synced: false);
            // The icon uses a different refresh, RefreshAllItemCrafted, from the sound, which uses
            // RefreshAllSfx.
            beehiveShowIcon.SettingChanged += (_, _) => { BeeHive.RefreshAllItemCrafted(); };

            // The birdhouse is bound with the same pattern as the beehive: unsynced-default timing
            // and amounts, a synced cap and consumable list, then local sound and icon entries.
            birdhouseSecPerBatch = config.BindConfigInOrder("Birdhouse", "Seconds Per Cycle", 300f,
                "Seconds required to complete one production cycle.");
            birdhouseFeathersPerBatch = config.BindConfigInOrder("Birdhouse", "Feathers Per Cycle", 5,
                "Feathers produced per production cycle.");
            birdhouseConsumablePerBatch = config.BindConfigInOrder("Birdhouse", "Consumable Per Cycle", 1,
                "Amount of valid consumable items consumed per production cycle.");
            birdhouseMaxFeathers = config.BindConfigInOrder("Birdhouse", "Max Feathers", 250,
                "Maximum feathers stored inside the birdhouse container.",
                synced: true);
            birdhouseConsumables = config.BindConfigInOrder("Birdhouse", "Consumable Prefabs", "TurnipSeeds,CarrotSeeds,OnionSeeds",
                "Prefab names of valid consumable items for the birdhouse, separated by commas. Supports up to 10 items.",
                synced: true);
            birdhouseSoundEnabled = config.BindConfigInOrder("Birdhouse", "Enable Sound", true,
                "Play the bird sound while the birdhouse is working. Local setting.",
                synced: false);
            // BirdHouse.RefreshAllSfx is called for both the sound switch and the volume, as with
            // the beehive.
            birdhouseSoundEnabled.SettingChanged += (_, _) => { BirdHouse.RefreshAllSfx(); };
            birdhouseSoundVolume = config.BindConfigInOrder("Birdhouse", "Sound Volume", 1f,
                "Volume of the birdhouse's bird sound, from 0 (silent) to 1 (full). Follows the game's sound effects volume too. Local setting.",
                synced: false, acceptableValues: new AcceptableValueRange<float>(0f, 1f));
            birdhouseSoundVolume.SettingChanged += (_, _) => { BirdHouse.RefreshAllSfx(); };
            birdhouseShowIcon = config.BindConfigInOrder("Birdhouse", "Show Output Icon", true,
                "Show the rotating icon above the birdhouse while it holds output. Local setting.",
                synced: false);
            birdhouseShowIcon.SettingChanged += (_, _) => { BirdHouse.RefreshAllItemCrafted(); };

            // The three fish trap sections differ only in their section name and default caps:
            // 100, 150 and 200 fish.
            fishtrapSecPerFish = config.BindConfigInOrder("Fish Trap", "Seconds Per Fish", 600f,
                "Seconds required to catch one fish.");
            fishtrapMaxFish = config.BindConfigInOrder("Fish Trap", "Max Fish", 100,
                "Maximum fish stored inside the trap container.",
                synced: true);
            // Clamped to 0..1 by BepInEx; for example, -0.2 is stored as 0 and 1.5 as 1.
            fishtrapQualityChance = config.BindConfigInOrder("Fish Trap", "Chance To Increase Quality", 0.2f,
                "Chance to increase fish quality by one step per roll. Range: 0.0 to 1.0.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 1f));
            fishtrapShowIcon = config.BindConfigInOrder("Fish Trap", "Show Output Icon", true,
                "Show the rotating icon above the fish trap while it holds output. Local setting.",
                synced: false);
            // The small, large and ocean trap icon entries all call the same
            // FishTrap.RefreshAllItemCrafted. A change to any one of them runs the refresh for all
            // three.
            fishtrapShowIcon.SettingChanged += (_, _) => { FishTrap.RefreshAllItemCrafted(); };

            fishtrapLargeSecPerFish = config.BindConfigInOrder("Large Fish Trap", "Seconds Per Fish", 600f,
                "Seconds required to catch one fish.");
            fishtrapLargeMaxFish = config.BindConfigInOrder("Large Fish Trap", "Max Fish", 150,
                "Maximum fish stored inside the trap container.",
                synced: true);
            fishtrapLargeQualityChance = config.BindConfigInOrder("Large Fish Trap", "Chance To Increase Quality", 0.2f,
                "Chance to increase fish quality by one step per roll. Range: 0.0 to 1.0.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 1f));
            fishtrapLargeShowIcon = config.BindConfigInOrder("Large Fish Trap", "Show Output Icon", true,
                "Show the rotating icon above the large fish trap while it holds output. Local setting.",
                synced: false);
            fishtrapLargeShowIcon.SettingChanged += (_, _) => { FishTrap.RefreshAllItemCrafted(); };

            fishtrapOceanSecPerFish = config.BindConfigInOrder("Ocean Fish Trap", "Seconds Per Fish", 600f,
                "Seconds required to catch one fish.");
            fishtrapOceanMaxFish = config.BindConfigInOrder("Ocean Fish Trap", "Max Fish", 200,
                "Maximum fish stored inside the trap container.",
                synced: true);
            fishtrapOceanQualityChance = config.BindConfigInOrder("Ocean Fish Trap", "Chance To Increase Quality", 0.2f,
                "Chance to increase fish quality by one step per roll. Range: 0.0 to 1.0.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 1f));
            fishtrapOceanShowIcon = config.BindConfigInOrder("Ocean Fish Trap", "Show Output Icon", true,
                "Show the rotating icon above the ocean fish trap while it holds output. Local setting.",
                synced: false);
            fishtrapOceanShowIcon.SettingChanged += (_, _) => { FishTrap.RefreshAllItemCrafted(); };

            // With the defaults, a full load of 20 coal at 2 per bar covers 20 / 2 = 10 bars,
            // which matches the 10-ore cap. At 30 s per bar, that full load takes 10 × 30 = 300 s.
            smelterMaxOre = config.BindConfigInOrder("HD Smelter", "Max Ore", 10,
                "Maximum ore the smelter can hold.");
            smelterMaxFuel = config.BindConfigInOrder("HD Smelter", "Max Fuel", 20,
                "Maximum coal the smelter can hold.");
            smelterFuelPerProduct = config.BindConfigInOrder("HD Smelter", "Fuel Per Product", 2,
                "Coal used for each bar produced.");
            smelterSecPerProduct = config.BindConfigInOrder("HD Smelter", "Seconds Per Product", 30f,
                "Seconds needed to produce one bar.");
            // Local setting. Its handler is attached in the StationSettings.RefreshAll block
            // below, not here.
            smelterSmokeEnabled = config.BindConfigInOrder("HD Smelter", "Enable Smoke", true,
                "Show the smoke rising from the smelter while it works. Visual only: a blocked chimney still stops it. Local setting.",
                synced: false);
            // No handler is attached to either pull setting, so a change is only seen where the
            // fields are read.
            smelterPullFromGround = config.BindConfigInOrder("HD Smelter", "Pull Items From Ground", true,
                "Let the smelter take coal and ore lying on the ground near its coal and ore inputs, one of each per second while it has room.",
                synced: true);
            // BepInEx clamps this to 0.5..10 metres; for example, 12 is stored as 10 and 0 as 0.5.
            smelterPullRadius = config.BindConfigInOrder("HD Smelter", "Pull Radius", 4f,
                "How far from the smelter's coal and ore inputs, in metres, ground items are pulled in from.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0.5f, 10f));

            // The kiln has only a wood cap, a time and a smoke switch here, with no fuel entries
            // of its own.
            kilnMaxOre = config.BindConfigInOrder("HD Charcoal Kiln", "Max Wood", 25,
                "Maximum wood the kiln can hold.");
            kilnSecPerProduct = config.BindConfigInOrder("HD Charcoal Kiln", "Seconds Per Product", 15f,
                "Seconds needed to produce one coal.");
            kilnSmokeEnabled = config.BindConfigInOrder("HD Charcoal Kiln", "Enable Smoke", true,
                "Show the smoke rising from the kiln while it works. Visual only: a blocked chimney still stops it. Local setting.",
                synced: false);

            // The key says barley while the field name says ore. Only the key string is written to
            // the config file.
            windmillMaxOre = config.BindConfigInOrder("HD Windmill", "Max Barley", 50,
                "Maximum barley the windmill can hold.");
            windmillSecPerProduct = config.BindConfigInOrder("HD Windmill", "Seconds Per Product", 10f,
                "Seconds needed to grind one barley flour at full wind.");

            // At the defaults, one full load of 25 ice at 5 per product gives 5 Frozen Fuel,
            // taking 5 × 30 = 150 s.
            frostKilnMaxFuel = config.BindConfigInOrder("HD Frost Kiln", "Max Ice", 25,
                "Maximum ice the frost kiln can hold.");
            frostKilnFuelPerProduct = config.BindConfigInOrder("HD Frost Kiln", "Ice Per Product", 5,
                "Ice used for each Frozen Fuel produced.");
            frostKilnSecPerProduct = config.BindConfigInOrder("HD Frost Kiln", "Seconds Per Product", 30f,
                "Seconds needed to produce one Frozen Fuel.");
            frostKilnSmokeEnabled = config.BindConfigInOrder("HD Frost Kiln", "Enable Smoke", true,
                "Show the smoke rising from the frost kiln while it works. Visual only: a blocked chimney still stops it. Local setting.",
                synced: false);

            // All of these handlers are attached together, after the last station entry is bound,
            // so none of the fields is still null when its subscription runs. Every one of them
            // calls StationSettings.RefreshAll, whichever station or value changed.
            smelterMaxOre.SettingChanged += (_, _) => { StationSettings.RefreshAll(); };
            smelterMaxFuel.SettingChanged += (_, _) => { StationSettings.RefreshAll(); };
            smelterFuelPerProduct.SettingChanged += (_, _) => { StationSettings.RefreshAll(); };
            smelterSecPerProduct.SettingChanged += (_, _) => { StationSettings.RefreshAll(); };
            kilnMaxOre.SettingChanged += (_, _) => { StationSettings.RefreshAll(); };
            kilnSecPerProduct.SettingChanged += (_, _) => { StationSettings.RefreshAll(); };
            smelterSmokeEnabled.SettingChanged += (_, _) => { StationSettings.RefreshAll(); };
            kilnSmokeEnabled.SettingChanged += (_, _) => { StationSettings.RefreshAll(); };
            windmillMaxOre.SettingChanged += (_, _) => { StationSettings.RefreshAll(); };
            windmillSecPerProduct.SettingChanged += (_, _) => { StationSettings.RefreshAll(); };
            frostKilnMaxFuel.SettingChanged += (_, _) => { StationSettings.RefreshAll(); };
            frostKilnFuelPerProduct.SettingChanged += (_, _) => { StationSettings.RefreshAll(); };
            frostKilnSecPerProduct.SettingChanged += (_, _) => { StationSettings.RefreshAll(); };
            frostKilnSmokeEnabled.SettingChanged += (_, _) => { StationSettings.RefreshAll(); };

            // The description says this applies to brews already fermenting, which is why the
            // entry refreshes through FermenterSettings.RefreshAll when changed.
            fermenterDuration = config.BindConfigInOrder("HD Fermenter", "Fermentation Duration", 2400f,
                "Seconds a brew takes to ferment (vanilla is 2400, 40 minutes). Applies to brews already fermenting.");
            fermenterDuration.SettingChanged += (_, _) => { FermenterSettings.RefreshAll(); };
            fermenterShowIcon = config.BindConfigInOrder("HD Fermenter", "Show Output Icon", true,
                "Show the icon above the fermenter while it is ready to tap. Local setting.",
                synced: false);
            // Local setting, yet it uses the same FermenterSettings.RefreshAll as the synced
            // duration and toggle.
            fermenterShowIcon.SettingChanged += (_, _) => { FermenterSettings.RefreshAll(); };

            // BepInEx clamps this to 0.1..10; for example, 0.05 is stored as 0.1 and 20 as 10.
            cookingStationCookTimeMultiplier = config.BindConfigInOrder("HD Cooking Station", "Cook Time Multiplier", 1f,
                "Multiplies the vanilla cook time of every recipe (0.5 cooks twice as fast, 2 takes twice as long). Food burns once it has been on for twice its cook time. Applies to food already cooking, so lowering it can finish or burn that food straight away.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0.1f, 10f));
            cookingStationCookTimeMultiplier.SettingChanged += (_, _) => { CookingStationSettings.RefreshAll(); };
            cookingStationCanOvercook = config.BindConfigInOrder("HD Cooking Station", "Can Overcook Items", true,
                "Let food burn into coal when it is left on the cooking station too long, as in vanilla. When off, cooked food stays cooked until it is taken off.",
                synced: true);
            // Calls CookingStationSettings.RefreshAll, as the multiplier does.
            cookingStationCanOvercook.SettingChanged += (_, _) => { CookingStationSettings.RefreshAll(); };
            cookingStationAutoPop = config.BindConfigInOrder("HD Cooking Station", "Auto Drop Cooked Food", false,
                "Drop food off the cooking station onto the ground as soon as it is cooked, so it can't burn. It does not raise your Cooking skill, as taking it by hand does. The output icon is not shown while this is on.",
                synced: true);
            // Calls RefreshAllItemCrafted rather than RefreshAll, the same call as the icon entry
            // below. The description ties whether the icon shows to both of these settings.
            cookingStationAutoPop.SettingChanged += (_, _) => { CookingStationSettings.RefreshAllItemCrafted(); };
            cookingStationShowIcon = config.BindConfigInOrder("HD Cooking Station", "Show Output Icon", true,
                "Show the icon above the cooking station while it holds cooked or burnt food to take off. Not shown while Auto Drop Cooked Food is on. Local setting.",
                synced: false);
            cookingStationShowIcon.SettingChanged += (_, _) => { CookingStationSettings.RefreshAllItemCrafted(); };

            // The volume, discover range and build range all call MeadCauldronSettings.RefreshAll,
            // which is a different call from the RefreshEnabled used by the toggle.
            meadCauldronSoundVolume = config.BindConfigInOrder("HD Mead Ketill", "Sound Volume", 1f,
                "Volume of the mead ketill's bubbling, from 0 (silent) to 1 (full). Follows the game's sound effects volume too. Local setting.",
                synced: false, acceptableValues: new AcceptableValueRange<float>(0f, 1f));
            meadCauldronSoundVolume.SettingChanged += (_, _) => { MeadCauldronSettings.RefreshAll(); };
            // Clamped to 1..50 metres; for example, 0.5 is stored as 1.
            meadCauldronDiscoverRange = config.BindConfigInOrder("HD Mead Ketill", "Discover Range", 4f,
                "Metres you need to be from the mead ketill for its recipes to be discovered.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(1f, 50f));
            meadCauldronDiscoverRange.SettingChanged += (_, _) => { MeadCauldronSettings.RefreshAll(); };
            // Clamped to 1..100 metres; for example, 150 is stored as 100.
            meadCauldronBuildRange = config.BindConfigInOrder("HD Mead Ketill", "Build Range", 20f,
                "Radius in metres around the mead ketill in which pieces that need it as their crafting station can be built.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(1f, 100f));
            meadCauldronBuildRange.SettingChanged += (_, _) => { MeadCauldronSettings.RefreshAll(); };

            // The upper bound comes from WispCollector.MaxColumns, so the range follows that
            // constant. The columns and rows entries both call WispCollector.RefreshAllSizes.
            wisplureContainerColumns = config.BindConfigInOrder("Wisp Fountain", "Container Columns", 5,
                "Width of the wisp fountain's storage. Empty it before lowering this, as items in removed columns can be lost.",
                synced: true,
                acceptableValues: new AcceptableValueRange<int>(1, WispCollector.MaxColumns));
            wisplureContainerColumns.SettingChanged += (_, _) => { WispCollector.RefreshAllSizes(); };
            // Bounded by WispCollector.MaxRows in the same way as the columns entry.
            wisplureContainerRows = config.BindConfigInOrder("Wisp Fountain", "Container Rows", 2,
                "Height of the wisp fountain's storage.",
                synced: true,
                acceptableValues: new AcceptableValueRange<int>(1, WispCollector.MaxRows));
            wisplureContainerRows.SettingChanged += (_, _) => { WispCollector.RefreshAllSizes(); };
            wisplureShowIcon = config.BindConfigInOrder("Wisp Fountain", "Show Output Icon", true,
                "Show the icon above the wisp fountain while it holds collected wisps. Local setting.",
                synced: false);
            // The icon, the sound switch and the volume all call WispCollector.RefreshAllVisuals.
            wisplureShowIcon.SettingChanged += (_, _) => { WispCollector.RefreshAllVisuals(); };
            wisplureSoundEnabled = config.BindConfigInOrder("Wisp Fountain", "Enable Sound", true,
                "Play the wisp fountain's sound while it holds collected wisps. Local setting.",
                synced: false);
            wisplureSoundEnabled.SettingChanged += (_, _) => { WispCollector.RefreshAllVisuals(); };
            wisplureSoundVolume = config.BindConfigInOrder("Wisp Fountain", "Sound Volume", 1f,
                "Volume of the wisp fountain's sound, from 0 (silent) to 1 (full). Follows the game's sound effects volume too. Local setting.",
                synced: false, acceptableValues: new AcceptableValueRange<float>(0f, 1f));
            wisplureSoundVolume.SettingChanged += (_, _) => { WispCollector.RefreshAllVisuals(); };

            // No handler is attached to the portal name and pin entries, or to the distance, sight
            // and key entries after them, so those values take effect only where the fields are
            // read.
            portalShowNames = config.BindConfigInOrder("Portal", "Show Portal Names", true,
                "Show each Prirario portal's tag as text above it. Vanilla portals are not affected. Local setting.",
                synced: false);
            portalShowPins = config.BindConfigInOrder("Portal", "Show Portal Map Pins", true,
                "Show a map pin, labelled with the portal's tag, for every Prirario portal you know about. Vanilla portals are not affected. Local setting.",
                synced: false);
            // Both portal sound entries call PortalSettings.RefreshAll, the same refresh used by
            // the portal toggles in General Settings.
            portalSoundEnabled = config.BindConfigInOrder("Portal", "Enable Portal Sound", true,
                "Play the hum of a connected Prirario portal. Local setting.",
                synced: false);
            portalSoundEnabled.SettingChanged += (_, _) => { PortalSettings.RefreshAll(); };
            portalSoundVolume = config.BindConfigInOrder("Portal", "Portal Sound Volume", 1f,
                "Volume of a connected Prirario portal's hum, from 0 (silent) to 1 (full). Follows the game's sound effects volume too. Local setting.",
                synced: false, acceptableValues: new AcceptableValueRange<float>(0f, 1f));
            portalSoundVolume.SettingChanged += (_, _) => { PortalSettings.RefreshAll(); };
            // Clamped to 0..200 metres. 0 is inside the range, so the special value in the
            // description can be stored.
            portalNameDistance = config.BindConfigInOrder("Portal", "Portal Name Distance", 30f,
                "Hide portal names farther than this many metres away. 0 = always show. Local setting.",
                synced: false, acceptableValues: new AcceptableValueRange<float>(0f, 200f));
            portalNamesNeedSight = config.BindConfigInOrder("Portal", "Portal Names Need Line Of Sight", true,
                "Hide a portal's name when a wall or other solid object is between you and the portal. Local setting.",
                synced: false);
            // The default is a KeyboardShortcut built from the Unity PageUp key code with no
            // modifiers.
            portalNamesToggleKey = config.BindConfigInOrder("Portal", "Portal Names Toggle Key", new KeyboardShortcut(KeyCode.PageUp),
                "Key to show or hide portal names in game. Set to None to disable the hotkey. Local setting.",
                synced: false);
            portalTagBothKey = config.BindConfigInOrder("Portal", "Tag Both Portals Key", new KeyboardShortcut(KeyCode.LeftAlt),
                "Hold this key and press Use on a connected Prirario portal to rename it and the portal it links to. Set to None to turn this off. Local setting.",
                synced: false);
            // The only synced fast teleport entry. The fade time and safety delay below are local,
            // so each player sets those for themselves.
            portalQuickTeleport = config.BindConfigInOrder("Portal", "Fast Teleport", true,
                "Speed up teleporting through a Prirario portal: a short fade, and you arrive as soon as the destination has loaded instead of after the vanilla 8 seconds. Vanilla portals are not affected. Has no effect while QuickTeleport is installed, as that already speeds up every portal.",
                synced: true);
            // Clamped to 0..1 s; for example, 2 is stored as 1.
            portalFadeTime = config.BindConfigInOrder("Portal", "Fast Teleport Fade Time", 0.25f,
                "Seconds the screen takes to fade out and back in during a fast teleport. Local setting.",
                synced: false, acceptableValues: new AcceptableValueRange<float>(0f, 1f));
            // Clamped to 0..5 s; for example, 8 is stored as 5. This is the last entry bound.
            portalLoadSafetyDelay = config.BindConfigInOrder("Portal", "Fast Teleport Safety Delay", 0.5f,
                "Extra seconds to wait once the destination has loaded, so buildings there are in place before you arrive. Raise it if you arrive before a base has appeared. Local setting.",
                synced: false, acceptableValues: new AcceptableValueRange<float>(0f, 5f));
        }
    }
}
