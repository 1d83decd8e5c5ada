/*
 * Drives the fish trap prefabs through the player's own build path and the engine loop, then
 * checks placement rules, catching, hover text, wave motion, wetness, container range and map
 * pins. Most tests begin with World, which starts a new game and adds an Ocean strip, and then use
 * Build, which selects the prefab, moves the ghost and places it. Settings are changed through
 * Host.Set, and disposing the returned value at the end of a using block or test puts the old
 * value back. Time passes only through EngineLoop.Run or Frame, so the catch counts below follow
 * from the seconds run and the seconds-per-fish setting.
 */
using System.Linq;
using FenneFen.Producers;
using UnityEngine;
using Xunit;

namespace FenneFen.Tests;

public class FishTrapTests
{
    /// <summary>
    /// Prefab names of the small, large and ocean traps, passed to Build and used as InlineData.
    /// </summary>
    const string Small = "mm_prirario_fishtrap", Large = "mm_prirario_fishtrap_large", Ocean = "mm_prirario_fishtrap_ocean";
    /// <summary>
    /// Exact refusal texts, compared both with the last HUD message and with the status line of the
    /// hover text.
    /// </summary>
    const string Shallow = "Must be placed in shallow water.", Deep = "Must be placed on deep water in the Ocean.";
    /// <summary>
    /// 15.707963 is 5π, so x * 0.1 is π/2; a trap placed at this x rises and falls by the full wave
    /// height, which the wave checks at the end of the ocean test rely on.
    /// </summary>
    const float X5Pi = 15.707963f; // sin(x * 0.1) = 1 for the plain wave

    static Player P => Player.m_localPlayer;

    /// <summary>Starts a world with water at 30, Meadows at ground 32 and an Ocean strip (x 10..60) at ground 10.</summary>
    static void World()
    {
        Host.StartGame();
        ZoneSystem.instance.m_worldMap.Add(new ZoneSystem.WorldArea { m_minX = 10, m_maxX = 60, m_minZ = -50, m_maxZ = 50, m_biome = Heightmap.Biome.Ocean, m_groundHeight = 10 });
    }

    /// <summary>Builds a piece as the player does: selects it, moves its ghost, then places it.</summary>
    static GameObject Build(string prefab, Vector3 at)
    {
        Piece piece = ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>();
        P.SetSelectedPiece(piece);
        P.m_placementGhost.transform.position = at;
        P.UpdatePlacementGhost(false);
        // Counting traps before placing lets the next assertion prove that a refused placement
        // spawned nothing.
        int before = Traps().Length;
        bool placed = P.TryPlacePiece(piece);
        // One frame lets the newly placed piece start and get a valid ZNetView, so the following
        // count includes it.
        EngineLoop.Frame();
        // Exactly one more trap if TryPlacePiece succeeded and none if it failed; a placement that
        // reports failure but still leaves a trap fails here.
        Assert.Equal(placed ? before + 1 : before, Traps().Length);
        return placed ? Traps().Last().gameObject : null;
    }

    /// <summary>
    /// Leaves out any FishTrap whose ZNetView is not valid, so only traps that are live network
    /// objects are counted.
    /// </summary>
    static FishTrap[] Traps() =>
        Object.FindObjectsByType<FishTrap>(FindObjectsSortMode.None).Where(t => t.GetComponent<ZNetView>().IsValid()).ToArray();

    static Inventory Inv(GameObject trap) => trap.GetComponent<Container>().GetInventory();
    static string Hover(GameObject trap) => trap.GetComponent<Container>().GetHoverText();
    static string Status(GameObject trap) => Hover(trap).Split('\n')[^2].RemoveRichTextTags();
    /// <summary>
    /// Null when no message has been shown, which several assertions use to prove no message
    /// appeared.
    /// </summary>
    static string LastMessage => MessageHud.instance.m_shownMessages.LastOrDefault();
    /// <summary>
    /// Any item whose drop prefab name does not contain "Bait" counts as a catch, so FishingBait,
    /// FishingBaitOcean and SerpentBait are left out while SerpentMeat is counted.
    /// </summary>
    static string[] Caught(GameObject trap) =>
        Inv(trap).GetAllItems().Where(i => !i.m_dropPrefab.name.Contains("Bait")).Select(i => i.m_dropPrefab.name).ToArray();

    [Fact]
    public void TrapsArePlacedOnlyWhereTheyStandRight()
    {
        World();
        Assert.NotNull(Build(Small, new Vector3(0, 29, 0)));
        Assert.NotNull(Build(Large, new Vector3(-10, 29, 0)));
        // y 27 is three metres below the water at 30 and y 32 is above it; both must be refused
        // with the shallow-water message.
        foreach (Vector3 wrong in new[] { new Vector3(0, 27, 5), new Vector3(0, 32, 5) })
        {
            // Clearing the HUD messages makes LastMessage reflect only this attempt.
            MessageHud.instance.m_shownMessages.Clear();
            Assert.Null(Build(Small, wrong));
            Assert.Equal(Shallow, LastMessage);
            Assert.Equal(Player.PlacementStatus.Invalid, P.m_placementStatus);
            Assert.True(P.m_placementGhost.GetComponent<Piece>().IsInvalidPlacementHeightlighted());
        }
        // The ocean ghost is snapped to the water level less its floats' height (0.4).
        GameObject ocean = Build(Ocean, new Vector3(30, 5, 0));
        // 30 minus the 0.4 float height gives 29.6, whatever y the ghost was given.
        Assert.Equal(29.6f, ocean.transform.position.y, 3);
        // x -30 lies outside the Ocean strip, so the ocean trap is refused with the deep-water
        // message.
        Assert.Null(Build(Ocean, new Vector3(-30, 5, 0)));
        Assert.Equal(Deep, LastMessage);
        Assert.Empty(EngineLoop.Exceptions);
    }

    [Theory]
    [InlineData(Small, 29.5f, 32f, true)]
    [InlineData(Small, 28.5f, 32f, true)]
    [InlineData(Small, 29.6f, 32f, false)]
    [InlineData(Large, 28.4f, 32f, false)]
    [InlineData(Ocean, 0f, 26f, true)]
    [InlineData(Ocean, 0f, 26.1f, false)]
    public void DepthBounds(string prefab, float y, float ground, bool placed)
    {
        Host.StartGame();
        // No world area is added here, so every point gets the default Ocean biome and this case's
        // ground height, leaving depth as the only thing that decides; the small trap passes at
        // 29.5 and 28.5 but not 29.6, the large one fails at 28.4, and the ocean trap passes over
        // ground 26 but not over ground 26.1.
        ZoneSystem.instance.m_defaultBiome = Heightmap.Biome.Ocean;
        ZoneSystem.instance.m_defaultGroundHeight = ground;
        Assert.Equal(placed, Build(prefab, new Vector3(0, y, 0)) != null);
    }

    [Fact]
    public void OverlappingTrapIsRefusedButTouchingOneIsNot()
    {
        World();
        Build(Small, new Vector3(0, 29, 0));
        // The large trap 1.5 m from the small one's centre overlaps it, so it is refused with its
        // own message.
        Assert.Null(Build(Large, new Vector3(1.5f, 29, 0)));
        Assert.Equal("Too close to another fish trap.", LastMessage);
        // Boxes of 1.5 m side 1.5 m apart touch only: placed.
        Assert.NotNull(Build(Small, new Vector3(1.5f, 29, 0)));
    }

    [Fact]
    public void MeadowsTrapCatchesFishFromBaitAndShowsIt()
    {
        World();
        using var _ = Host.Set(MainConfig.fishtrapSecPerFish, 1.9f);
        using var __ = Host.Set(MainConfig.fishtrapQualityChance, 1f);
        GameObject trap = Build(Small, new Vector3(0, 29, 0));
        // The biome is written to the ZDO at placement; x 0 is outside the Ocean strip, so it is
        // Meadows.
        Assert.Equal((int)Heightmap.Biome.Meadows, trap.GetComponent<ZNetView>().GetZDO().GetInt("mm_fishtrap_biome"));
        Inv(trap).AddItem("FishingBait", 3, 1);
        // One frame lets the trap notice the bait and switch on its bait model before the hover is
        // read.
        EngineLoop.Frame();
        Assert.True(trap.transform.Find("enabled_bait").gameObject.activeSelf);
        Assert.False(trap.transform.Find("item_crafted").gameObject.activeSelf);
        Assert.Equal("Fish Trap - (0/100)\n<color=yellow>Perch</color>: Fishing bait\n<color=yellow>Pike</color>: Fishing bait, Mossy fishing bait\n" +
            "<color=orange>Fishing (00:02)</color>\n[<color=yellow><b>E</b></color>] Open", Hover(trap));

        // At 1.9 s per fish, 5 s gives catches at 1.9 and 3.8 s, the next one being due at 5.7;
        // each catch uses one bait, so one of the three is left.
        EngineLoop.Run(5f);
        string[] fish = Caught(trap);
        Assert.Equal(2, fish.Length);
        Assert.All(fish, f => Assert.Contains(f, new[] { "Fish1", "Fish2" }));
        Assert.All(Inv(trap).GetAllItems().Where(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Fish), i => Assert.Equal(4, i.m_quality));
        Assert.Equal(1, Inv(trap).CountItems("$item_fishingbait"));
        Assert.StartsWith("Fish Trap - (2/100)", Hover(trap));
        Assert.True(trap.transform.Find("item_crafted").gameObject.activeSelf);

        // Total time is now 8 s, past the third catch at 5.7 s; that uses the last bait, so the
        // status turns to no bait and the bait model goes off.
        EngineLoop.Run(3f);
        Assert.Equal(3, Caught(trap).Length);
        Assert.Equal("No valid bait found", Status(trap));
        Assert.False(trap.transform.Find("enabled_bait").gameObject.activeSelf);
        Assert.Empty(EngineLoop.Exceptions);
    }

    [Fact]
    public void ClockGoesIdleWithoutBaitAndBanksNoWaitingTime()
    {
        World();
        using var _ = Host.Set(MainConfig.fishtrapSecPerFish, 1.9f);
        using var __ = Host.Set(MainConfig.fishtrapQualityChance, 0f);
        GameObject trap = Build(Small, new Vector3(0, 29, 0));
        // Ten seconds without bait leave the start time at -1, meaning no catch clock is running.
        EngineLoop.Run(10f);
        Assert.Equal(-1L, trap.GetComponent<ZNetView>().GetZDO().GetLong("mm_fishtrap_starttime".GetStableHashCode()));
        Inv(trap).AddItem("FishingBait", 1, 1);
        // The catch comes 1.9 s after the bait arrives and not at once, so the 10 s spent idle
        // were not kept; 1.5 s is too soon and 3.5 s in total is enough.
        EngineLoop.Run(1.5f);
        Assert.Empty(Caught(trap));
        EngineLoop.Run(2f);
        Assert.Single(Caught(trap));
        // Single also proves the bait was used up, and a quality chance of 0 leaves the fish at
        // quality 1.
        Assert.Equal(1, Inv(trap).GetAllItems().Single().m_quality);
    }

    [Fact]
    public void FullTrapKeepsItsBaitAndHoverShowsTheFirstBlockingCause()
    {
        World();
        using var _ = Host.Set(MainConfig.fishtrapSecPerFish, 1.9f);
        using var __ = Host.Set(MainConfig.fishtrapMaxFish, 1);
        GameObject trap = Build(Small, new Vector3(0, 29, 0));
        Inv(trap).AddItem("FishingBait", 3, 1);
        // Six seconds would allow three catches at 1.9 s each, but the one-fish limit stops at
        // one, and the two unused baits stay in the trap.
        EngineLoop.Run(6f);
        Assert.Single(Caught(trap));
        Assert.Equal(2, Inv(trap).CountItems("$item_fishingbait"));
        Assert.Equal("Inventory full", Status(trap));
        Inv(trap).RemoveItem("$item_fishingbait", 2);
        // With bait removed the status still reads full, so fullness is reported ahead of missing
        // bait.
        Assert.Equal("Inventory full", Status(trap));
        trap.transform.position = new Vector3(0, 31, 0);
        // Lifting the trap to y 31, above the water at 30, makes the water check win over
        // fullness.
        Assert.Equal(Shallow, Status(trap));

        ZoneSystem.instance.m_defaultBiome = Heightmap.Biome.None;
        GameObject nowhere = Build(Small, new Vector3(-10, 29, 0));
        Assert.Equal("No fish compatible with this biome", Status(nowhere));
    }

    [Fact]
    public void OceanTrapCatchesOceanFishAndSerpentMeatAndRidesTheWaves()
    {
        World();
        using var _ = Host.Set(MainConfig.fishtrapOceanSecPerFish, 1.9f);
        GameObject trap = Build(Ocean, new Vector3(X5Pi, 0, 0));
        Inv(trap).AddItem("SerpentBait", 1, 1);
        Inv(trap).AddItem("FishingBait", 1, 1);
        // While serpent bait is off, neither SerpentBait nor the Meadows FishingBait counts as
        // valid bait for an ocean trap.
        using (Host.Set(MainConfig.serpentBaitEnabled, false))
        {
            Assert.Equal("No valid bait found", Status(trap));
            EngineLoop.Run(3f);
            Assert.Empty(Caught(trap));
        }
        Inv(trap).AddItem("FishingBaitOcean", 2, 1);
        // Eight seconds at 1.9 s each would allow four catches, but only three valid baits exist:
        // two ocean baits give two ocean fish and the serpent bait gives SerpentMeat, while the
        // plain FishingBait is never used.
        EngineLoop.Run(8f);
        string[] caught = Caught(trap);
        Assert.Equal(3, caught.Length);
        Assert.Equal(2, caught.Count(f => new[] { "Fish3", "Fish8", "Fish12" }.Contains(f)));
        Assert.Contains("SerpentMeat", caught);
        Assert.Equal(1, Inv(trap).CountItems("$item_fishingbait"));
        Assert.Contains("<color=yellow>Serpent meat</color>: Serpent Bait", Hover(trap));

        // Waves: the plain wave is height * sin(x * 0.1) here, capped at 3 m either way.
        ZoneSystem.instance.m_waveSpeed = 0f;
        // From the resting height 29.6, a wave of 1 gives 30.6, 5 is capped at 3 for 32.6, -5 is
        // capped at -3 for 26.6, and 0 returns to 29.6.
        foreach ((float wave, float y) in new[] { (1f, 30.6f), (5f, 32.6f), (-5f, 26.6f), (0f, 29.6f) })
        {
            ZoneSystem.instance.m_waveHeight = wave;
            EngineLoop.Frame();
            Assert.Equal(y, trap.transform.position.y, 3);
        }
    }

    [Fact]
    public void TrapInWaterIsNeverWet()
    {
        World();
        GameObject trap = Build(Small, new Vector3(0, 29, 0));
        // A workbench placed in the same water shows that the water itself makes pieces wet, so
        // the trap's dry result comes from the trap.
        GameObject bench = Host.Place("piece_workbench", new Vector3(5, 29, 0));
        Assert.False(trap.GetComponent<WearNTear>().IsWet());
        Assert.True(bench.GetComponent<WearNTear>().IsWet());
    }

    [Theory]
    [InlineData(5.2f, true)]
    [InlineData(6f, false)]
    public void OpenOceanTrapStaysOpenNearItsEdge(float distance, bool open)
    {
        World();
        GameObject trap = Build(Ocean, new Vector3(30, 0, 0));
        // The player stands on the x axis, this many metres from the trap's position.
        P.transform.position = trap.transform.position + new Vector3(distance, 0, 0);
        trap.GetComponent<Container>().Interact(P, false, false);
        EngineLoop.Frame();
        Assert.Equal(open, InventoryGui.instance.IsContainerOpen());
        // Whether or not it opened, the auto-close distance stays at 4.
        Assert.Equal(4f, InventoryGui.instance.m_autoCloseDistance);
    }

    [Fact]
    public void EachTrapGetsAMapPinUntilItIsGoneOrPinsAreOff()
    {
        World();
        GameObject small = Build(Small, new Vector3(0, 29, 0));
        Build(Large, new Vector3(-10, 29, 0));
        Build(Ocean, new Vector3(30, 0, 0));
        // Pins are compared as sorted strings of name and position, so the order of the pin list
        // does not matter; the ocean pin sits at the snapped height of 29.6.
        EngineLoop.Run(4f);
        Assert.Equal(new[] { "Fish Trap (0.0, 29.0, 0.0)", "Large Fish Trap (-10.0, 29.0, 0.0)", "Ocean Fish Trap (30.0, 29.6, 0.0)" },
            Minimap.instance.m_pins.Select(p => $"{p.m_name} ({p.m_pos.x:0.0}, {p.m_pos.y:0.0}, {p.m_pos.z:0.0})").OrderBy(s => s));
        ZNetScene.instance.Destroy(small);
        EngineLoop.Run(4f);
        // Destroying the small trap removes only its pin.
        Assert.Equal(new[] { "Large Fish Trap", "Ocean Fish Trap" }, Minimap.instance.m_pins.Select(p => p.m_name).OrderBy(s => s));
        using (Host.Set(MainConfig.fishtrapShowPins, false))
        {
            // With pins turned off, four seconds later no trap pin is left.
            EngineLoop.Run(4f);
            Assert.Empty(Minimap.instance.m_pins);
        }
    }
}
