/*
 * Registers the mod's custom pieces and one item with Jotunn at load time. Each Add method loads a
 * prefab from the cwadditions bundle and wraps it in a CustomPiece with a hammer-table recipe. It
 * then swaps the prefab's effects for shared lists held in PieceAssets, adds container and
 * producer components where the asset lacks them, and hands the piece to PieceManager. Station
 * pieces also borrow data from named vanilla prefabs through the private helpers at the bottom:
 * conversions, raven prefabs, fuel and recipes, and an audio mixer group. PieceAssets.Init has to
 * run before any Add method, which LoadPieces does.
 */
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace FenneFen
{
    /// <summary>
    /// Builds and registers every FenneFen piece. Each one copies effects, recipes, guide points
    /// and sound routing from the matching stock station.
    /// </summary>
    internal class AddPrefabs
    {
        /// <summary>
        /// The same string loads the smelter from the bundle and names the station in its
        /// registered conversions, so both uses have to stay identical.
        /// </summary>
        internal const string SmelterNewPrefabName = "mm_prirario_smelter_new";

        /// <summary>
        /// Used both to load the kiln and as the Station name of the conversions copied from the
        /// vanilla charcoal kiln.
        /// </summary>
        internal const string KilnPrefabName = "mm_prirario_kiln";

        /// <summary>
        /// Only used to load the frost kiln. Its recipes are written onto its Smelter component
        /// directly, not registered as conversions under this name.
        /// </summary>
        internal const string FrostKilnPrefabName = "mm_prirario_frost_kiln";

        // The vanilla prefab whose fuel, recipe, guide point and mixer group the frost kiln reuses.
        private const string VanillaFrostKilnPrefabName = "piece_FrostKiln";

        /// <summary>
        /// Used both to load the windmill and as the Station name of its copied conversions.
        /// </summary>
        internal const string WindmillPrefabName = "mm_prirario_windmill";

        /// <summary>
        /// Used both to load the fermenter and as the Station name of its fermenter conversions.
        /// </summary>
        internal const string FermenterPrefabName = "mm_prirario_fermenter";

        /// <summary>
        /// Used both to load the cooking station and as the Station name of its cooking
        /// conversions.
        /// </summary>
        internal const string CookingStationPrefabName = "mm_prirario_cookingstation";

        /// <summary>
        /// Only used to load the cauldron, which gets no conversions.
        /// </summary>
        internal const string CauldronPrefabName = "mm_prirario_mead_cauldron";

        // The vanilla prefab whose mixer group the cauldron reuses.
        private const string VanillaMeadCauldronPrefabName = "piece_MeadCauldron";

        /// <summary>
        /// Only used to load the wisp lure. The container title and its wisp source come from other
        /// names.
        /// </summary>
        internal const string WisplurePrefabName = "mm_prirario_wisplure";

        // The vanilla prefab whose wisp prefab and guide point the wisp lure reuses.
        private const string VanillaWisplurePrefabName = "piece_wisplure";

        /// <summary>
        /// Written into m_maxConcurrentSources of every ZSFX under the wisp lure, inactive children
        /// included.
        /// </summary>
        private const int WisplureMaxConcurrentSounds = 2;

        /// <summary>
        /// RegisterPortalPrefab adds this name's stable hash to the game's portal list, so renaming
        /// the prefab changes that hash as well.
        /// </summary>
        internal const string PortalPrefabName = "mm_prirario_portal";
        /// <summary>
        /// Supplies the portal's guide-point raven and its audio mixer group.
        /// </summary>
        private const string VanillaPortalPrefabName = "portal_wood";

        /// <summary>
        /// PieceAssets must be initialised first, because every Add method reads effects and
        /// fuel from it. Each piece goes through TryAddPiece, so the pieces are registered one by
        /// one.
        /// </summary>
        public static void LoadPieces()
        {
            // Init comes first because every Add method below reads PieceAssets fields such as
            // buildWood, hitStone and fuelCoal. Before Init has filled them, those assignments
            // would copy unfilled values.
            PieceAssets.Init();
            // Serpent bait is registered as an item rather than a piece, but it is passed to
            // TryAddPiece the same way. The Add methods run in the order listed here.
            FenneFenMod.TryAddPiece(AddSerpentBait);
            FenneFenMod.TryAddPiece(AddCompostBin);
            FenneFenMod.TryAddPiece(AddBeeHive);
            FenneFenMod.TryAddPiece(AddFishTrap);
            FenneFenMod.TryAddPiece(AddFishTrapLarge);
            FenneFenMod.TryAddPiece(AddFishTrapOcean);
            FenneFenMod.TryAddPiece(AddBirdHouse);
            // From here on the station pieces also look up vanilla prefabs by name through
            // PrefabManager. They need those prefabs to exist when LoadPieces runs, or their
            // helpers fall back as noted on each.
            FenneFenMod.TryAddPiece(AddSmelterNew);
            FenneFenMod.TryAddPiece(AddKilnNew);
            FenneFenMod.TryAddPiece(AddWindmillNew);
            FenneFenMod.TryAddPiece(AddFermenterNew);
            FenneFenMod.TryAddPiece(AddCookingStationNew);
            FenneFenMod.TryAddPiece(AddMeadCauldronNew);
            FenneFenMod.TryAddPiece(AddWisplureNew);
            FenneFenMod.TryAddPiece(AddFrostKilnNew);
            FenneFenMod.TryAddPiece(AddPortalNew);
            FenneFenMod.TryAddPiece(AddStoneWall);
        }

        /// <summary>
        /// Loads the SerpentBait prefab and registers it with ItemManager. The true flag asks
        /// Jotunn to resolve mock references in the prefab. No recipe or effects are set here.
        /// </summary>
        public static void AddSerpentBait()
        {
            GameObject prefab = FenneFenMod.cwadditions.LoadAsset<GameObject>("SerpentBait");
            ItemManager.Instance.AddItem(new CustomItem(prefab, true));
        }

        public static void AddCompostBin()
        {
            GameObject prefab = FenneFenMod.cwadditions.LoadAsset<GameObject>("mm_prirario_compost_bin");
            // A workbench must be in range to build it. Recover true on both requirements means
            // the four RoundLog and one Wood are returned when it is deconstructed.
            CustomPiece piece = new CustomPiece(prefab, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "FenneFen",
                Usage = new[] { PieceUsages.Building, PieceUsages.Crafting, PieceUsages.Storage },
                Requirements = new[]
                {
                    new RequirementConfig { Item = "RoundLog", Amount = 4, Recover = true },
                    new RequirementConfig { Item = "Wood", Amount = 1, Recover = true }
                }
            });

            // Hook in vanilla wood visuals
            prefab.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            // These edits are made on the prefab after the CustomPiece was built from it. The
            // piece wraps this same GameObject, so they reach the registered piece because they
            // happen before AddPiece.
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            wnt.m_destroyedEffect = PieceAssets.breakWood;
            wnt.m_hitEffect = PieceAssets.hitWood;

            // A 5 by 2 container (10 slots) is added only when neither the root nor any child has
            // one, inactive children included. A container authored in the asset therefore keeps
            // its own size and name.
            if (prefab.GetComponentInChildren<Container>(true) == null)
            {
                var cont = prefab.AddComponent<Container>();
                cont.m_name = "$piece_mm_prirario_compost_bin";
                cont.m_width = 5;
                cont.m_height = 2;
            }

            // A missing component converts to false, so the producer is added only when the asset
            // does not already carry one, and a second copy is never stacked on.
            if (!prefab.GetComponent<FenneFen.Producers.CompostBin>())
                prefab.AddComponent<FenneFen.Producers.CompostBin>();

            // Registration comes last, so Jotunn receives the piece with every edit above already
            // applied.
            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// Follows the compost bin's steps. It differs in a QueenBee in the recipe, its own
        /// producer, and a sound name handed to ProducerVisuals.AssignSfxHash.
        /// </summary>
        public static void AddBeeHive()
        {
            GameObject prefab = FenneFenMod.cwadditions.LoadAsset<GameObject>("mm_prirario_beehive");
            CustomPiece piece = new CustomPiece(prefab, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "FenneFen",
                Usage = new[] { PieceUsages.Building, PieceUsages.Crafting, PieceUsages.Storage },
                Requirements = new[]
                {
                    new RequirementConfig { Item = "RoundLog",  Amount = 4, Recover = true },
                    new RequirementConfig { Item = "Wood",  Amount = 4, Recover = true },
                    new RequirementConfig { Item = "QueenBee",  Amount = 1, Recover = true }
                }
            });

            // Hook in vanilla wood visuals
            prefab.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            wnt.m_destroyedEffect = PieceAssets.breakWood;
            wnt.m_hitEffect = PieceAssets.hitWood;

            // Like the compost bin, a missing container becomes 5 by 2, or 10 slots.
            if (prefab.GetComponentInChildren<Container>(true) == null)
            {
                var cont = prefab.AddComponent<Container>();
                cont.m_name = "$piece_mm_prirario_beehive";
                cont.m_width = 5;
                cont.m_height = 2;
            }

            if (!prefab.GetComponent<FenneFen.Producers.BeeHive>())
                prefab.AddComponent<FenneFen.Producers.BeeHive>();

            // Runs after the container and producer exist, so AssignSfxHash is handed the finished
            // prefab.
            FenneFen.Producers.ProducerVisuals.AssignSfxHash
                (prefab, "mm_prirario_beehive_sfx");

            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// A ground-standing trap that uses the FishTrap producer and a 5 by 4 container.
        /// </summary>
        public static void AddFishTrap()
        {
            GameObject prefab = FenneFenMod.cwadditions.LoadAsset<GameObject>("mm_prirario_fishtrap");
            CustomPiece piece = new CustomPiece(prefab, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "FenneFen",
                Usage = new[] { PieceUsages.Building, PieceUsages.Crafting, PieceUsages.Storage },
                Requirements = new[]
                {
                    new RequirementConfig { Item = "RoundLog",  Amount = 2, Recover = true },
                    new RequirementConfig { Item = "Wood",  Amount = 2, Recover = true }
                }
            });

            // Hook in vanilla wood visuals
            Piece p = prefab.GetComponent<Piece>();
            p.m_placeEffect = PieceAssets.buildWood;
            // Together these flags make it a ground piece that may still stand in water. It is
            // neither restricted to water nor barred from it.
            p.m_waterPiece = false;
            p.m_noInWater = false;
            p.m_groundPiece = true;

            WearNTear wnt = prefab.GetComponent<WearNTear>();
            wnt.m_destroyedEffect = PieceAssets.breakWood;
            wnt.m_hitEffect = PieceAssets.hitWood;

            // 5 by 4 gives 20 slots when the asset brings no container of its own.
            if (prefab.GetComponentInChildren<Container>(true) == null)
            {
                var cont = prefab.AddComponent<Container>();
                cont.m_name = "$piece_mm_prirario_fishtrap";
                cont.m_width = 5;
                cont.m_height = 4;
            }

            // The same FishTrap producer type is shared with the large trap and the ocean trap.
            if (!prefab.GetComponent<FenneFen.Producers.FishTrap>())
                prefab.AddComponent<FenneFen.Producers.FishTrap>();

            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// Same placement flags, container size and producer as the small trap. It differs in
        /// recipe, and it sets its name and description in code.
        /// </summary>
        public static void AddFishTrapLarge()
        {
            GameObject prefab = FenneFenMod.cwadditions.LoadAsset<GameObject>("mm_prirario_fishtrap_large");
            CustomPiece piece = new CustomPiece(prefab, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "FenneFen",
                Usage = new[] { PieceUsages.Building, PieceUsages.Crafting, PieceUsages.Storage },
                Requirements = new[]
                {
                    new RequirementConfig { Item = "RoundLog",  Amount = 4, Recover = true },
                    new RequirementConfig { Item = "LinenThread",  Amount = 2, Recover = true }
                }
            });

            // Hook in vanilla wood visuals
            Piece p = prefab.GetComponent<Piece>();
            // The container added below, when one is added, uses this same token, so the hover
            // name and the inventory title match.
            p.m_name = "$piece_mm_prirario_fishtrap_large";
            p.m_description = "$piece_mm_prirario_fishtrap_large_desc";
            p.m_placeEffect = PieceAssets.buildWood;
            p.m_waterPiece = false;
            p.m_noInWater = false;
            p.m_groundPiece = true;

            WearNTear wnt = prefab.GetComponent<WearNTear>();
            wnt.m_destroyedEffect = PieceAssets.breakWood;
            wnt.m_hitEffect = PieceAssets.hitWood;

            if (prefab.GetComponentInChildren<Container>(true) == null)
            {
                var cont = prefab.AddComponent<Container>();
                cont.m_name = "$piece_mm_prirario_fishtrap_large";
                cont.m_width = 5;
                cont.m_height = 4;
            }

            // The producer check works as in the small trap, so an asset that already carries
            // FishTrap keeps that single instance.
            if (!prefab.GetComponent<FenneFen.Producers.FishTrap>())
                prefab.AddComponent<FenneFen.Producers.FishTrap>();

            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// A floating trap. It is placed on water, bobs through WaveBobber instead of the stock
        /// Floating, and uses the FishTrap producer.
        /// </summary>
        public static void AddFishTrapOcean()
        {
            GameObject prefab = FenneFenMod.cwadditions.LoadAsset<GameObject>("mm_prirario_fishtrap_ocean");
            // An empty CraftingStation means no station has to be in range to build it. The recipe
            // uses AskBladder and LinenThread only.
            CustomPiece piece = new CustomPiece(prefab, true, new PieceConfig
            {
                CraftingStation = "",
                PieceTable = "_HammerPieceTable",
                Category = "FenneFen",
                Usage = new[] { PieceUsages.Building, PieceUsages.Crafting, PieceUsages.Storage },
                Requirements = new[]
                {
                    new RequirementConfig { Item = "AskBladder",  Amount = 4, Recover = true },
                    new RequirementConfig { Item = "LinenThread",  Amount = 4, Recover = true }
                }
            });

            // Hook in vanilla wood visuals
            Piece p = prefab.GetComponent<Piece>();
            p.m_placeEffect = PieceAssets.buildWood;
            // m_waterPiece true requires water to place it. The ground flags are cleared so no
            // ground rule also applies.
            p.m_waterPiece = true;
            p.m_noInWater = false;
            p.m_groundPiece = false;
            p.m_groundOnly = false;

            WearNTear wnt = prefab.GetComponent<WearNTear>();
            wnt.m_destroyedEffect = PieceAssets.breakWood;
            wnt.m_hitEffect = PieceAssets.hitWood;
            // Clears WearNTear's no-support wear flag on this piece, which sits on water rather
            // than on other building pieces.
            wnt.m_noSupportWear = false;

            // Remove the old Floating and add in our own custom floating behaviour
            var floating = prefab.GetComponent<Floating>();
            // DestroyImmediate needs allowDestroyingAssets set to true because the component lives
            // on a prefab asset. Removing it before WaveBobber is added keeps the stock Floating
            // from acting on the same object.
            if (floating != null)
                GameObject.DestroyImmediate(floating, true);

            if (!prefab.GetComponent<FenneFen.Producers.WaveBobber>())
                prefab.AddComponent<FenneFen.Producers.WaveBobber>();

            // The producer check comes after the Floating swap, so the FishTrap is added to the
            // already changed prefab.
            if (!prefab.GetComponent<FenneFen.Producers.FishTrap>())
                prefab.AddComponent<FenneFen.Producers.FishTrap>();

            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// A wood piece with a 5 by 4 container, the BirdHouse producer and a sound name for
        /// ProducerVisuals.
        /// </summary>
        public static void AddBirdHouse()
        {
            GameObject prefab = FenneFenMod.cwadditions.LoadAsset<GameObject>("mm_prirario_birdhouse");
            CustomPiece piece = new CustomPiece(prefab, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "FenneFen",
                Usage = new[] { PieceUsages.Building, PieceUsages.Crafting, PieceUsages.Storage },
                Requirements = new[]
                {
                    new RequirementConfig { Item = "RoundLog",  Amount = 2, Recover = true },
                    new RequirementConfig { Item = "Wood",  Amount = 4, Recover = true }
                }
            });

            // Hook in vanilla wood visuals
            prefab.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            wnt.m_destroyedEffect = PieceAssets.breakWood;
            wnt.m_hitEffect = PieceAssets.hitWood;

            // 5 by 4, or 20 slots, when the asset has no container.
            if (prefab.GetComponentInChildren<Container>(true) == null)
            {
                var cont = prefab.AddComponent<Container>();
                cont.m_name = "$piece_mm_prirario_birdhouse";
                cont.m_width = 5;
                cont.m_height = 4;
            }

            // Add bird-control component
            if (!prefab.GetComponent<FenneFen.Producers.BirdHouse>())
                prefab.AddComponent<FenneFen.Producers.BirdHouse>();

            // Optional SFX
            FenneFen.Producers.ProducerVisuals.AssignSfxHash
                (prefab, "mm_prirario_birdhouse_sfx");

            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// The stock Smelter component gets vanilla stone visuals, coal fuel and smelting effects.
        /// Its recipes are then copied from the vanilla smelter as Jotunn conversions.
        /// </summary>
        public static void AddSmelterNew()
        {
            GameObject prefab = FenneFenMod.cwadditions.LoadAsset<GameObject>(SmelterNewPrefabName);
            CustomPiece piece = new CustomPiece(prefab, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "FenneFen",
                Usage = new[] { PieceUsages.Building, PieceUsages.Crafting },
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Stone", Amount = 20, Recover = true },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 1, Recover = true }
                }
            });

            // Hook in vanilla stone visuals
            prefab.GetComponent<Piece>().m_placeEffect = PieceAssets.buildStone;
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            wnt.m_destroyedEffect = PieceAssets.breakStone;
            wnt.m_hitEffect = PieceAssets.hitStone;

            // Hook in vanilla smelting visuals
            Smelter smelter = prefab.GetComponent<Smelter>();
            // The fuel item and the three effect lists come from PieceAssets, so this smelter
            // burns the same coal item and plays the stock smelting effects.
            smelter.m_fuelItem = PieceAssets.fuelCoal;
            smelter.m_oreAddedEffects = PieceAssets.addOreEffects;
            smelter.m_fuelAddedEffects = PieceAssets.addFuelEffects;
            smelter.m_produceEffects = PieceAssets.produceEffects;

            // Runs after fuel and effects are assigned, so anything StationSettings writes to
            // these fields overrides the values set above.
            StationSettings.Apply(smelter, StationSettings.StationKind.Smelter);

            StationSettings.ApplyEnabled(prefab);
            // Guide points borrow their raven from the vanilla prefab whose name is
            // Smelters.Smelter.
            FixGuidePoints(prefab, Smelters.Smelter);

            PieceManager.Instance.AddPiece(piece);
            // Runs after AddPiece. It registers one conversion per usable vanilla smelter recipe
            // under this piece's prefab name.
            AddVanillaConversions(SmelterNewPrefabName, Smelters.Smelter);
        }

        /// <summary>
        /// Same steps as the smelter, but with kiln effects. No fuel item or fuel-added effects are
        /// assigned here, so those fields keep what the asset or StationSettings sets.
        /// </summary>
        public static void AddKilnNew()
        {
            GameObject prefab = FenneFenMod.cwadditions.LoadAsset<GameObject>(KilnPrefabName);
            CustomPiece piece = new CustomPiece(prefab, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "FenneFen",
                Usage = new[] { PieceUsages.Building, PieceUsages.Crafting },
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Stone", Amount = 20, Recover = true },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 1, Recover = true }
                }
            });

            // Hook in vanilla stone visuals
            prefab.GetComponent<Piece>().m_placeEffect = PieceAssets.buildStone;
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            wnt.m_destroyedEffect = PieceAssets.breakStone;
            wnt.m_hitEffect = PieceAssets.hitStone;

            // Hook in vanilla kiln visuals
            Smelter smelter = prefab.GetComponent<Smelter>();
            smelter.m_oreAddedEffects = PieceAssets.kilnAddOreEffects;
            smelter.m_produceEffects = PieceAssets.kilnProduceEffects;

            StationSettings.Apply(smelter, StationSettings.StationKind.Kiln);

            StationSettings.ApplyEnabled(prefab);
            // Ravens and conversions both come from the vanilla prefab named by
            // Smelters.CharcoalKiln.
            FixGuidePoints(prefab, Smelters.CharcoalKiln);

            PieceManager.Instance.AddPiece(piece);
            AddVanillaConversions(KilnPrefabName, Smelters.CharcoalKiln);
        }

        /// <summary>
        /// A Smelter-based piece that needs an artisan station. Besides the frost kiln, it is the
        /// only Smelter-based piece here that also takes a vanilla mixer group.
        /// </summary>
        public static void AddWindmillNew()
        {
            GameObject prefab = FenneFenMod.cwadditions.LoadAsset<GameObject>(WindmillPrefabName);
            CustomPiece piece = new CustomPiece(prefab, true, new PieceConfig
            {
                CraftingStation = "piece_artisanstation",
                PieceTable = "_HammerPieceTable",
                Category = "FenneFen",
                Usage = new[] { PieceUsages.Building, PieceUsages.Crafting },
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Stone", Amount = 20, Recover = true },
                    new RequirementConfig { Item = "Wood", Amount = 30, Recover = true },
                    new RequirementConfig { Item = "IronNails", Amount = 30, Recover = true }
                }
            });

            // Hook in vanilla stone visuals
            prefab.GetComponent<Piece>().m_placeEffect = PieceAssets.buildStone;
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            wnt.m_destroyedEffect = PieceAssets.breakStone;
            wnt.m_hitEffect = PieceAssets.hitStone;

            Smelter smelter = prefab.GetComponent<Smelter>();
            smelter.m_oreAddedEffects = PieceAssets.windmillAddOreEffects;
            smelter.m_produceEffects = PieceAssets.windmillProduceEffects;

            StationSettings.Apply(smelter, StationSettings.StationKind.Windmill);

            StationSettings.ApplyEnabled(prefab);
            FixGuidePoints(prefab, Smelters.Windmill);
            // Without a group from the vanilla windmill, the helper warns that this piece's audio
            // ignores the SFX volume.
            UseVanillaMixerGroup(prefab, Smelters.Windmill);

            PieceManager.Instance.AddPiece(piece);
            // Conversions are copied from the same vanilla windmill that supplied the guide points
            // and mixer group.
            AddVanillaConversions(WindmillPrefabName, Smelters.Windmill);
        }

        /// <summary>
        /// Builds the fermenter at a forge with stock fermenter effects and a vanilla mixer group.
        /// It then copies the vanilla fermenter's conversions, including produced-item counts.
        /// </summary>
        public static void AddFermenterNew()
        {
            GameObject prefab = FenneFenMod.cwadditions.LoadAsset<GameObject>(FermenterPrefabName);
            CustomPiece piece = new CustomPiece(prefab, true, new PieceConfig
            {
                CraftingStation = "forge",
                PieceTable = "_HammerPieceTable",
                Category = "FenneFen",
                Usage = new[] { PieceUsages.Building, PieceUsages.Crafting },
                Requirements = new[]
                {
                    new RequirementConfig { Item = "FineWood", Amount = 30, Recover = true },
                    new RequirementConfig { Item = "Bronze", Amount = 5, Recover = true },
                    new RequirementConfig { Item = "Resin", Amount = 10, Recover = true }
                }
            });

            prefab.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            wnt.m_destroyedEffect = PieceAssets.breakWood;
            wnt.m_hitEffect = PieceAssets.hitWood;


            // Add, tap and spawn effects all come from PieceAssets.
            Fermenter fermenter = prefab.GetComponent<Fermenter>();
            fermenter.m_addedEffects = PieceAssets.fermenterAddEffects;
            fermenter.m_tapEffects = PieceAssets.fermenterTapEffects;
            fermenter.m_spawnEffects = PieceAssets.fermenterSpawnEffects;

            UseVanillaMixerGroup(prefab, Fermenters.Fermenter);

            FermenterSettings.ApplyEnabled(prefab);
            // ApplyEnabled takes the prefab and ApplyDuration the component. Both run after the
            // effects and mixer group are set.
            FermenterSettings.ApplyDuration(fermenter);

            PieceManager.Instance.AddPiece(piece);
            // Each vanilla fermenter recipe is re-registered under this prefab name, carrying its
            // produced-item count along with the input and output items.
            AddVanillaFermenterConversions(FermenterPrefabName, Fermenters.Fermenter);
        }

        /// <summary>
        /// A cheap cooking station with no crafting-station requirement. Its recipes come from the
        /// vanilla station, with cook times that CookingStationSettings may override.
        /// </summary>
        public static void AddCookingStationNew()
        {
            GameObject prefab = FenneFenMod.cwadditions.LoadAsset<GameObject>(CookingStationPrefabName);
            CustomPiece piece = new CustomPiece(prefab, true, new PieceConfig
            {
                CraftingStation = "",
                PieceTable = "_HammerPieceTable",
                Category = "FenneFen",
                Usage = new[] { PieceUsages.Crafting },
                Requirements = new[]
                {
                    new RequirementConfig { Item = "RoundLog", Amount = 1, Recover = true }
                }
            });

            // Hook in vanilla wood visuals
            prefab.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            wnt.m_destroyedEffect = PieceAssets.breakWood;
            wnt.m_hitEffect = PieceAssets.hitWood;

            CookingStation cs = prefab.GetComponent<CookingStation>();
            // Clears the recipes stored on the asset, so they don't remain next to the vanilla
            // ones registered at the end.
            cs.m_conversion.Clear();
            // Overcooked food turns into the same coal item the smelter uses as fuel. This is set
            // before ApplyCanOvercook runs on the component.
            cs.m_overCookedItem = PieceAssets.fuelCoal;
            CookingStationSettings.ApplyCanOvercook(cs);
            // One shared effect list serves adding, finishing and overcooking, while picking has
            // its own list.
            cs.m_addEffect = PieceAssets.cookingEffects;
            cs.m_doneEffect = PieceAssets.cookingEffects;
            cs.m_overcookedEffect = PieceAssets.cookingEffects;
            cs.m_pickEffector = PieceAssets.cookingPickEffects;

            CookingStationSettings.ApplyEnabled(prefab);

            PieceManager.Instance.AddPiece(piece);
            // Runs after AddPiece. The vanilla station's recipes are re-registered under this
            // prefab name with cook times from CookingStationSettings.
            AddVanillaCookingConversions(CookingStationPrefabName, CookingStations.CookingStation);
        }

        /// <summary>
        /// A metal piece whose behaviour comes from its CraftingStation component. It gets stock
        /// cauldron craft effects and the vanilla cauldron's mixer group, and no conversions are
        /// registered for it.
        /// </summary>
        public static void AddMeadCauldronNew()
        {
            GameObject prefab = FenneFenMod.cwadditions.LoadAsset<GameObject>(CauldronPrefabName);
            CustomPiece piece = new CustomPiece(prefab, true, new PieceConfig
            {
                CraftingStation = "forge",
                PieceTable = "_HammerPieceTable",
                Category = "FenneFen",
                Usage = new[] { PieceUsages.Crafting },
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Tin", Amount = 4, Recover = true },
                    new RequirementConfig { Item = "Copper", Amount = 6, Recover = true },
                    new RequirementConfig { Item = "Iron", Amount = 1, Recover = true }
                }
            });

            prefab.GetComponent<Piece>().m_placeEffect = PieceAssets.buildMetal;
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            wnt.m_destroyedEffect = PieceAssets.breakMetal;
            wnt.m_hitEffect = PieceAssets.hitMetal;

            CraftingStation craftingStation = prefab.GetComponent<CraftingStation>();
            // Both the in-progress and the finished craft effects are replaced before
            // MeadCauldronSettings is applied below.
            craftingStation.m_craftItemEffects = PieceAssets.cauldronCraftEffects;
            craftingStation.m_craftItemDoneEffects = PieceAssets.cauldronDoneEffects;

            UseVanillaMixerGroup(prefab, VanillaMeadCauldronPrefabName);

            MeadCauldronSettings.ApplyEnabled(prefab);
            // Receives the CraftingStation after its effects are set, so any values it writes
            // override those above.
            MeadCauldronSettings.Apply(craftingStation);

            FenneFen.Producers.ProducerVisuals.AssignSfxHash
                (prefab, "mm_prirario_mead_cauldron_sfx");

            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// A stone piece that spawns wisps through WispSpawner, collects them through WispCollector
        /// into a container, and has its sound reduced to at most two sources per ZSFX.
        /// </summary>
        public static void AddWisplureNew()
        {
            GameObject prefab = FenneFenMod.cwadditions.LoadAsset<GameObject>(WisplurePrefabName);
            CustomPiece piece = new CustomPiece(prefab, true, new PieceConfig
            {
                CraftingStation = "piece_stonecutter",
                PieceTable = "_HammerPieceTable",
                Category = "FenneFen",
                Usage = new[] { PieceUsages.Building, PieceUsages.Crafting, PieceUsages.Storage },
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Stone", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "YagluthDrop", Amount = 1, Recover = true }
                }
            });

            prefab.GetComponent<Piece>().m_placeEffect = PieceAssets.buildStone;
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            wnt.m_destroyedEffect = PieceAssets.breakStone;
            wnt.m_hitEffect = PieceAssets.hitStone;

            // reuse the vanilla wisp when the prefab has none
            WispSpawner spawner = prefab.GetComponent<WispSpawner>();
            // Only an empty m_wispPrefab is filled. Each ?. step yields null if the vanilla prefab
            // or its WispSpawner is missing, which leads to the warning below and a lure without
            // wisps.
            if (spawner.m_wispPrefab == null)
            {
                spawner.m_wispPrefab = PrefabManager.Instance
                    .GetPrefab(VanillaWisplurePrefabName)?.GetComponent<WispSpawner>()?.m_wispPrefab;
                if (spawner.m_wispPrefab == null)
                {
                    Jotunn.Logger.LogWarning("[FenneFen] Could not find the wisp prefab on piece_wisplure; "
                        + "mm_prirario_wisplure spawns no wisps.");
                }
            }

            FixGuidePoints(prefab, VanillaWisplurePrefabName);

            // The container's size is taken from WispCollector's Columns and Rows. An
            // asset-authored container keeps its own size instead.
            if (prefab.GetComponentInChildren<Container>(true) == null)
            {
                Container container = prefab.AddComponent<Container>();
                container.m_name = "$piece_wisplure";
                container.m_width = FenneFen.Producers.WispCollector.Columns;
                container.m_height = FenneFen.Producers.WispCollector.Rows;
            }

            if (!prefab.GetComponent<FenneFen.Producers.WispCollector>())
                prefab.AddComponent<FenneFen.Producers.WispCollector>();

            // If a GameObject for the name SFX is found, it is deactivated. If none is found, ?.
            // skips the call and the method carries on.
            var sfx = FenneFen.Producers.ProducerVisuals.FindChildRecursive(prefab.transform, "SFX");
            sfx?.SetActive(false);

            FenneFen.Producers.ProducerVisuals.AssignSfxHash
                (prefab, "mm_prirario_wisplure_sfx");

            // GetComponentsInChildren with true also reaches ZSFX under inactive children,
            // including the SFX child just deactivated, so each is capped at 2.
            foreach (ZSFX zone in prefab.GetComponentsInChildren<ZSFX>(true))
                zone.m_maxConcurrentSources = WisplureMaxConcurrentSounds;

            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// A stone Smelter whose fuel and recipe list are copied directly from the vanilla frost
        /// kiln. It also takes that prefab's guide points and mixer group.
        /// </summary>
        public static void AddFrostKilnNew()
        {
            GameObject prefab = FenneFenMod.cwadditions.LoadAsset<GameObject>(FrostKilnPrefabName);
            CustomPiece piece = new CustomPiece(prefab, true, new PieceConfig
            {
                CraftingStation = "piece_stonecutter",
                PieceTable = "_HammerPieceTable",
                Category = "FenneFen",
                Usage = new[] { PieceUsages.Building, PieceUsages.Crafting },
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Stone", Amount = 20, Recover = true },
                    new RequirementConfig { Item = "FrostCore", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "Ice", Amount = 5, Recover = true }
                }
            });

            prefab.GetComponent<Piece>().m_placeEffect = PieceAssets.buildStone;
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            wnt.m_destroyedEffect = PieceAssets.breakStone;
            wnt.m_hitEffect = PieceAssets.hitStone;

            Smelter smelter = prefab.GetComponent<Smelter>();
            smelter.m_oreAddedEffects = PieceAssets.frostKilnAddOreEffects;
            // Adding fuel plays the same effect list as adding ore.
            smelter.m_fuelAddedEffects = PieceAssets.frostKilnAddOreEffects;
            smelter.m_produceEffects = PieceAssets.frostKilnProduceEffects;

            // Runs before StationSettings.Apply, so the copied fuel and recipe list are already in
            // place when that call runs.
            CopyVanillaFuelOnlyRecipe(smelter, VanillaFrostKilnPrefabName);
            StationSettings.Apply(smelter, StationSettings.StationKind.FrostKiln);

            StationSettings.ApplyEnabled(prefab);
            FixGuidePoints(prefab, VanillaFrostKilnPrefabName);
            // The vanilla frost kiln also supplies the mixer group.
            UseVanillaMixerGroup(prefab, VanillaFrostKilnPrefabName);

            // No Jotunn conversions are registered here, since the recipes already live on the
            // Smelter component.
            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// A wood portal that takes the stock connected effect, the vanilla wood portal's raven and
        /// mixer group, and PortalSettings options. It also gets a PortalNameLabel component.
        /// </summary>
        public static void AddPortalNew()
        {
            GameObject prefab = FenneFenMod.cwadditions.LoadAsset<GameObject>(PortalPrefabName);
            CustomPiece piece = new CustomPiece(prefab, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "FenneFen",
                Usage = new[] { PieceUsages.Building },
                Requirements = new[]
                {
                    new RequirementConfig { Item = "GreydwarfEye", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "FineWood", Amount = 20, Recover = true },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 1, Recover = true }
                }
            });

            prefab.GetComponent<Piece>().m_placeEffect = PieceAssets.buildWood;
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            wnt.m_destroyedEffect = PieceAssets.breakWood;
            wnt.m_hitEffect = PieceAssets.hitWood;

            TeleportWorld portal = prefab.GetComponent<TeleportWorld>();
            // The stock connected effect comes from PieceAssets.
            portal.m_connected = PieceAssets.portalConnected;

            // The raven and the mixer group both come from the vanilla wood portal.
            FixGuidePoints(prefab, VanillaPortalPrefabName);
            UseVanillaMixerGroup(prefab, VanillaPortalPrefabName);
            // The three PortalSettings calls each take the prefab and run after the mixer group is
            // assigned.
            PortalSettings.ApplyEnabled(prefab);
            PortalSettings.ApplySound(prefab);
            PortalSettings.ApplyAllowAllItems(prefab);

            // Added only when the asset lacks one, so the prefab carries a single label.
            if (!prefab.GetComponent<PortalNameLabel>())
                prefab.AddComponent<PortalNameLabel>();

            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// A plain building piece with stone place, break and hit effects and no added components.
        /// </summary>
        public static void AddStoneWall()
        {
            GameObject prefab = FenneFenMod.cwadditions.LoadAsset<GameObject>("mm_prirario_stone_wall");
            CustomPiece piece = new CustomPiece(prefab, true, new PieceConfig
            {
                CraftingStation = "piece_workbench",
                PieceTable = "_HammerPieceTable",
                Category = "FenneFen",
                Usage = new[] { PieceUsages.Building },
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Stone", Amount = 4, Recover = true }
                }
            });

            // Hook in vanilla stone visuals
            prefab.GetComponent<Piece>().m_placeEffect = PieceAssets.buildStone;
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            wnt.m_destroyedEffect = PieceAssets.breakStone;
            wnt.m_hitEffect = PieceAssets.hitStone;

            PieceManager.Instance.AddPiece(piece);
        }

        internal static void RegisterPortalPrefab(Game game)
        {
            // GetStableHashCode yields the same value every run for the same name, so the stored
            // hash keeps matching this prefab's name hash. The Contains check means repeated calls
            // leave a single entry.
            int hash = PortalPrefabName.GetStableHashCode();
            if (!game.PortalPrefabHash.Contains(hash))
                game.PortalPrefabHash.Add(hash);
        }

        // Routes all of the prefab's audio through the first mixer group found on the vanilla prefab.
        private static void UseVanillaMixerGroup(GameObject prefab, string vanillaPrefabName)
        {
            // Stays null unless a vanilla AudioSource has a group. Inactive children are searched
            // too, and the first match in hierarchy order wins: if the first source has no group
            // and the second has one, the second's group is used.
            AudioMixerGroup group = null;

            GameObject vanilla = PrefabManager.Instance.GetPrefab(vanillaPrefabName);
            if (vanilla != null)
            {
                foreach (AudioSource vanillaSource in vanilla.GetComponentsInChildren<AudioSource>(true))
                {
                    if (vanillaSource.outputAudioMixerGroup != null)
                    {
                        group = vanillaSource.outputAudioMixerGroup;
                        break;
                    }
                }
            }

            // With no group, the prefab's sources keep whatever they had and only a warning is
            // logged. A missing vanilla prefab takes this same path.
            if (group == null)
            {
                Jotunn.Logger.LogWarning("[FenneFen] No audio mixer group found on " + vanillaPrefabName
                    + "; " + prefab.name + " audio ignores the SFX volume.");
                return;
            }

            // Every source under the prefab, inactive ones included, is pointed at the single
            // found group, replacing any group it had.
            foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
                source.outputAudioMixerGroup = group;
        }

        // Reuse the vanilla prefab's raven for guide points that have none,
        // and disable the point if even that is missing.
        private static void FixGuidePoints(GameObject prefab, string vanillaPrefabName)
        {
            // Only the first GuidePoint under the vanilla prefab, inactive children included, is
            // used as the source. It is null when the prefab or that guide point is missing.
            GuidePoint source = PrefabManager.Instance.GetPrefab(vanillaPrefabName)?.GetComponentInChildren<GuidePoint>(true);

            foreach (GuidePoint point in prefab.GetComponentsInChildren<GuidePoint>(true))
            {
                // A raven already set on the asset is kept. Only empty ones are filled from the
                // source.
                if (point.m_ravenPrefab == null && source != null)
                    point.m_ravenPrefab = source.m_ravenPrefab;

                // Checked after the fill, so a point that just received a raven stays enabled.
                if (point.m_ravenPrefab == null)
                    point.enabled = false;
            }
        }

        /// <summary>
        /// Takes the station name first and the vanilla prefab name second. Item names are the
        /// GameObject names of the vanilla ItemDrops: an entry from CopperOre to Copper would
        /// become FromItem CopperOre and ToItem Copper on this station.
        /// </summary>
        private static void AddVanillaConversions(string station, string vanillaPrefabName)
        {
            Smelter vanilla = PrefabManager.Instance.GetPrefab(vanillaPrefabName)?.GetComponent<Smelter>();
            // A missing prefab or Smelter logs one warning and registers nothing. The piece itself
            // was already added by the caller.
            if (vanilla == null)
            {
                Jotunn.Logger.LogWarning("[FenneFen] Could not find " + vanillaPrefabName + "; "
                    + station + " has no conversions.");
                return;
            }

            foreach (Smelter.ItemConversion conversion in vanilla.m_conversion)
            {
                // Null entries and entries missing either item are skipped, so one broken vanilla
                // recipe does not stop the others from being copied.
                if (conversion?.m_from == null || conversion.m_to == null)
                    continue;

                ItemManager.Instance.AddItemConversion(new CustomItemConversion(new SmelterConversionConfig
                {
                    Station = station,
                    FromItem = conversion.m_from.name,
                    ToItem = conversion.m_to.name
                }));
            }
        }

        // Copies the vanilla prefab's fuel item and replaces the recipes with its conversions.
        private static void CopyVanillaFuelOnlyRecipe(Smelter smelter, string vanillaPrefabName)
        {
            Smelter vanilla = PrefabManager.Instance.GetPrefab(vanillaPrefabName)?.GetComponent<Smelter>();
            // Both the Smelter and its fuel item must exist. Otherwise the piece keeps the asset's
            // own fuel and recipes, and only a warning is logged.
            if (vanilla == null || vanilla.m_fuelItem == null)
            {
                Jotunn.Logger.LogWarning("[FenneFen] Could not find " + vanillaPrefabName + "; "
                    + Utils.GetPrefabName(smelter.gameObject) + " has no fuel or recipe.");
                return;
            }

            // The fuel item is copied only after both checks pass, so the fuel and the recipe list
            // always change together.
            smelter.m_fuelItem = vanilla.m_fuelItem;
            // A fresh list is assigned rather than clearing the old one, so the asset's previous
            // list object is left as it was and the vanilla list is not shared.
            smelter.m_conversion = new List<Smelter.ItemConversion>();
            foreach (Smelter.ItemConversion conversion in vanilla.m_conversion)
            {
                // Only m_to is required here, so an entry with a null m_from is still copied,
                // whereas the conversion helpers skip it. Each kept entry becomes a new
                // ItemConversion, so later changes to this smelter's entries leave the vanilla
                // entries alone.
                if (conversion?.m_to != null)
                    smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = conversion.m_from, m_to = conversion.m_to });
            }
        }

        /// <summary>
        /// Same lookup and skip rules as AddVanillaConversions, applied to a Fermenter.
        /// ProducedItems passes through the vanilla count, so a recipe yielding six items yields
        /// six here.
        /// </summary>
        private static void AddVanillaFermenterConversions(string station, string vanillaPrefabName)
        {
            Fermenter vanilla = PrefabManager.Instance.GetPrefab(vanillaPrefabName)?.GetComponent<Fermenter>();
            if (vanilla == null)
            {
                Jotunn.Logger.LogWarning("[FenneFen] Could not find " + vanillaPrefabName + "; "
                    + station + " has no conversions.");
                return;
            }

            foreach (Fermenter.ItemConversion conversion in vanilla.m_conversion)
            {
                if (conversion?.m_from == null || conversion.m_to == null)
                    continue;

                ItemManager.Instance.AddItemConversion(new CustomItemConversion(new FermenterConversionConfig
                {
                    Station = station,
                    FromItem = conversion.m_from.name,
                    ToItem = conversion.m_to.name,
                    ProducedItems = conversion.m_producedItems
                }));
            }
        }

        /// <summary>
        /// Same lookup and skip rules as AddVanillaConversions, applied to a CookingStation. Each
        /// recipe's cook time is chosen by CookingStationSettings.
        /// </summary>
        private static void AddVanillaCookingConversions(string station, string vanillaPrefabName)
        {
            CookingStation vanilla = PrefabManager.Instance.GetPrefab(vanillaPrefabName)?.GetComponent<CookingStation>();
            if (vanilla == null)
            {
                Jotunn.Logger.LogWarning("[FenneFen] Could not find " + vanillaPrefabName + "; "
                    + station + " has no conversions.");
                return;
            }

            foreach (CookingStation.ItemConversion conversion in vanilla.m_conversion)
            {
                if (conversion?.m_from == null || conversion.m_to == null)
                    continue;

                // GetCookTime gets the input item's name and the vanilla time. For a vanilla 25
                // seconds it receives 25, and whatever it returns becomes the registered CookTime.
                ItemManager.Instance.AddItemConversion(new CustomItemConversion(new CookingConversionConfig
                {
                    Station = station,
                    FromItem = conversion.m_from.name,
                    ToItem = conversion.m_to.name,
                    CookTime = CookingStationSettings.GetCookTime(conversion.m_from.name, conversion.m_cookTime)
                }));
            }
        }
    }
}
