/*
 * Drives the plug-in's four Smelter-based HD stations in the running host. It covers settings
 * pushed onto placed stations and their prefabs, the clamping of out-of-range values, and the
 * enable toggles that drop stations from the build list and block new input. It also covers the HD
 * smelter taking ore and coal that lie near its inputs. Helpers place stations, drop or give
 * items, and count what lies on the ground or is carried. Stations are fed through OnAddOre and
 * OnAddFuel as the local player, and time moves with EngineLoop.Run. Settings change through
 * Host.Set in a using, so each value is restored when its scope ends.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace FenneFen.Tests;

public class StationTests
{
    private const string HdSmelter = "mm_prirario_smelter_new", HdKiln = "mm_prirario_kiln",
        HdWindmill = "mm_prirario_windmill", HdFrostKiln = "mm_prirario_frost_kiln";

    private static readonly Vector3 At = new(100f, 0f, 0f);

    private static Player Me => Player.m_localPlayer;

    private static Smelter Place(string prefab, Vector3 position) => Host.Place(prefab, position).GetComponent<Smelter>();

    private static Smelter Prefab(string prefab) => ZNetScene.instance.GetPrefab(prefab).GetComponent<Smelter>();

    private static ItemDrop Drop(string item, int stack, Vector3 position) =>
        ItemDrop.DropItem(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData, stack, position, Quaternion.identity);

    /// <summary>
    /// Matches on prefab name across the whole scene, so counts include stacks dropped by any
    /// station or step.
    /// </summary>
    private static ItemDrop[] Dropped(string item) => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
        .Where(d => Utils.GetPrefabName(d.gameObject) == item).ToArray();

    private static int OnGround(string item) => Dropped(item).Sum(d => d.m_itemData.m_stack);

    private static void Give(string item, int amount) => Me.GetInventory().AddItem(item, amount, 1);

    private static int Carried(string sharedName) => Me.GetInventory().CountItems(sharedName);

    /// <summary>
    /// Calls the handlers once per item for the local player. The carried counts in the tests show
    /// each call takes at most one item from the inventory.
    /// </summary>
    private static void Fill(Smelter station, int ore, int fuel)
    {
        for (int i = 0; i < ore; i++) station.OnAddOre(null, Me, null);
        for (int i = 0; i < fuel; i++) station.OnAddFuel(null, Me, null);
    }

    private static bool InBuildList(string prefab) => Me.GetBuildPieces().Any(p => p.name == prefab);

    [Fact]
    public void SettingsRetunePlacedStationsWhichThenProduceAtThatPace()
    {
        Host.StartGame();
        Smelter smelter = Place(HdSmelter, At);
        Smelter kiln = Place(HdKiln, new Vector3(0f, 0f, 100f));
        Smelter mill = Place(HdWindmill, new Vector3(-100f, 0f, 0f));
        Smelter frost = Place(HdFrostKiln, new Vector3(0f, 0f, -100f));
        // Settings change after placing, so the checks below show that both placed stations and
        // prefabs take the new values.
        using var a = Host.Set(MainConfig.smelterSecPerProduct, 2.5f);
        using var b = Host.Set(MainConfig.smelterMaxOre, 4);
        using var c = Host.Set(MainConfig.kilnSecPerProduct, 2.5f);
        using var d = Host.Set(MainConfig.windmillSecPerProduct, 2.5f);
        using var e = Host.Set(MainConfig.smelterSmokeEnabled, false);
        using var f = Host.Set(MainConfig.frostKilnFuelPerProduct, 2);
        using var g = Host.Set(MainConfig.frostKilnSecPerProduct, 5f);
        using var h = Host.Set(MainConfig.frostKilnMaxFuel, 5);

        Assert.Equal(4, Prefab(HdSmelter).m_maxOre);
        Assert.Equal(4, smelter.m_maxOre);
        Assert.Equal(2.5f, mill.m_secPerProduct);
        // Turning smoke off reaches only the smelter, both placed and prefab; the kiln keeps its
        // smoke.
        Assert.False(smelter.m_smokeSpawner.gameObject.activeSelf);
        Assert.False(Prefab(HdSmelter).m_smokeSpawner.gameObject.activeSelf);
        Assert.True(kiln.m_smokeSpawner.gameObject.activeSelf);

        Give("CopperOre", 5); Give("Coal", 10); Give("Wood", 3); Give("Barley", 3); Give("Ice", 6);
        // Five ore against a capacity of 4 shows "It's full" and leaves one ore carried. Six Ice
        // against a max fuel of 5 leaves one Ice carried.
        Fill(smelter, 5, 10);
        Fill(kiln, 3, 0);
        Fill(mill, 3, 0);
        Fill(frost, 0, 6);
        Assert.Contains("It's full", MessageHud.instance.m_shownMessages);
        Assert.Equal(1, Carried("$item_copperore"));
        Assert.Equal(1, Carried("$item_ice"));
        EngineLoop.Run(8.5f); // seven seconds of work: two products of 2.5 s each

        // After 7 s at 2.5 s per bar, two bars are done and 4 − 2 = 2 ore still wait. Fuel falls
        // from 10 to 6, so 4 coal went into the two bars.
        Assert.Equal(2, smelter.GetProcessedQueueSize());
        Assert.Equal(2, smelter.GetQueueSize());
        Assert.Equal(6f, smelter.GetFuel());
        Assert.Equal(2, kiln.GetProcessedQueueSize());
        Assert.Equal(2, mill.GetProcessedQueueSize());
        // Emptying drops the processed products on the ground, where OnGround counts them.
        Assert.True(smelter.OnEmpty(null, Me, false));
        kiln.OnEmpty(null, Me, false);
        mill.OnEmpty(null, Me, false);
        Assert.Equal(2, OnGround("Copper"));
        Assert.Equal(2, OnGround("Coal"));
        Assert.Equal(2, OnGround("BarleyFlour"));

        // The frost kiln makes FrostCore from Ice alone: one each 5 s for 2 Ice, dropped at its output.
        Assert.Equal(1, OnGround("FrostCore"));
        // Five Ice at 2 per product: one FrostCore came in the first 7 s, and 3 Ice remain.
        Assert.True(frost.IsActive());
        EngineLoop.Run(13f);
        // The 3 Ice left give one more FrostCore and leave 1 Ice, too little for a third, so the
        // kiln goes idle.
        Assert.Equal((2, 1f), (OnGround("FrostCore"), frost.GetFuel()));
        Assert.False(frost.IsActive());
        Assert.All(Dropped("FrostCore"), i => Assert.True(Vector3.Distance(i.transform.position, frost.m_outputPoint.position) < 0.5f));
    }

    [Fact]
    public void ValuesAreClampedAndReachOnlyTheirOwnStation()
    {
        Host.StartGame();
        Smelter smelter = Place(HdSmelter, At);
        Smelter frost = Place(HdFrostKiln, new Vector3(0f, 0f, 100f));
        using var a = Host.Set(MainConfig.smelterSecPerProduct, 0f);
        using var b = Host.Set(MainConfig.smelterFuelPerProduct, 0);
        using var c = Host.Set(MainConfig.smelterMaxOre, -3);
        using var d = Host.Set(MainConfig.smelterMaxFuel, 0);
        using var e = Host.Set(MainConfig.frostKilnMaxFuel, 0);
        using var f = Host.Set(MainConfig.kilnMaxOre, 7);
        using var g = Host.Set(MainConfig.windmillMaxOre, 9);

        // A pace of 0 rises to 0.1 s, and fuel per product 0, max ore −3 and max fuel 0 each rise
        // to 1. The placed smelter and its prefab match.
        foreach (Smelter s in new[] { smelter, Prefab(HdSmelter) })
        {
            Assert.Equal(0.1f, s.m_secPerProduct);
            Assert.Equal(1, s.m_fuelPerProduct);
            Assert.Equal(1, s.m_maxOre);
            Assert.Equal(1, s.m_maxFuel);
        }
        // A frost kiln max fuel of 0 also rises to 1.
        Assert.Equal(1, frost.m_maxFuel);
        Assert.Equal(10, frost.m_maxOre); // the frost kiln has no ore capacity setting
        // The kiln and windmill ore settings reach only their own prefabs. The windmill keeps its
        // 10 s pace despite the smelter's 0.
        Assert.Equal(7, Prefab(HdKiln).m_maxOre);
        Assert.Equal(9, Prefab(HdWindmill).m_maxOre);
        Assert.Equal(10f, Prefab(HdWindmill).m_secPerProduct);
    }

    [Fact]
    public void TurnedOffStationStopsRefusesNewItemsCanBeEmptiedAndResumes()
    {
        Host.StartGame();
        using var pace = Host.Set(MainConfig.smelterSecPerProduct, 2.5f);
        Smelter smelter = Place(HdSmelter, At);
        Give("CopperOre", 5); Give("Coal", 10);
        // Four ore and eight coal are loaded, leaving one ore and two coal carried.
        Fill(smelter, 4, 8);
        EngineLoop.Run(4.5f); // three seconds: one bar, half a second towards the next
        Assert.Equal(1, smelter.GetProcessedQueueSize());

        // While off, the station leaves the build list and does no work over 10 s. Its smoke
        // spawner is disabled, and it refuses new items with a message but takes nothing from the
        // player.
        using (Host.Set(MainConfig.smelterKilnEnabled, false))
        {
            Assert.False(InBuildList(HdSmelter));
            EngineLoop.Run(10f);
            Assert.Equal(1, smelter.GetProcessedQueueSize());
            Assert.Equal(3, smelter.GetQueueSize());
            Assert.False(smelter.IsActive());
            Assert.False(smelter.m_smokeSpawner.enabled);

            Assert.False(smelter.OnAddOre(null, Me, null));
            Assert.False(smelter.OnAddFuel(null, Me, null));
            Assert.Equal("This station is disabled.", MessageHud.instance.m_shownMessages.Last());
            Assert.Equal(1, Carried("$item_copperore"));
            Assert.Equal(2, Carried("$item_coal"));
            Assert.Equal(6f, smelter.GetFuel());

            // A turned-off station can still be emptied. The one finished bar lands on the ground.
            Assert.True(smelter.OnEmpty(null, Me, false));
            Assert.Equal(1, OnGround("Copper"));
        }

        Assert.True(InBuildList(HdSmelter));
        Assert.True(smelter.IsActive());
        EngineLoop.Run(3f); // the half second kept plus three: one more bar, not a burst for the time it was off
        // The bar emptied earlier is gone, so the count of 1 is the new bar, and waiting ore falls
        // from 3 to 2.
        Assert.Equal(1, smelter.GetProcessedQueueSize());
        Assert.Equal(2, smelter.GetQueueSize());
    }

    /// <summary>
    /// Each enable setting paired with the HD stations it hides. The smelter toggle covers both the
    /// smelter and the kiln.
    /// </summary>
    public static TheoryData<string, string[]> Toggles => new()
    {
        { "smelterKilnEnabled", new[] { HdSmelter, HdKiln } },
        { "windmillEnabled", new[] { HdWindmill } },
        { "frostKilnEnabled", new[] { HdFrostKiln } },
    };

    [Theory]
    [MemberData(nameof(Toggles))]
    public void EachToggleTurnsOffItsOwnStations(string toggle, string[] turnedOff)
    {
        Host.StartGame();
        // Reads the entry by field name, so one theory checks every toggle.
        var entry = (ConfigEntry<bool>)typeof(MainConfig).GetField(toggle).GetValue(null);
        Smelter vanilla = Place("smelter", At);
        Give("CopperOre", 1);
        using (Host.Set(entry, false))
        {
            foreach (string station in new[] { HdSmelter, HdKiln, HdWindmill, HdFrostKiln })
                Assert.Equal(!turnedOff.Contains(station), InBuildList(station));
            Assert.True(vanilla.OnAddOre(null, Me, null)); // the game's own smelter is never blocked
        }
        // Once the toggle is restored, all four stations are back in the build list.
        Assert.True(new[] { HdSmelter, HdKiln, HdWindmill, HdFrostKiln }.All(InBuildList));
    }

    [Fact]
    public void SmelterLoadsOneCoalAndOneOreLyingNearItsInputsEachUpdate()
    {
        Host.StartGame();
        Smelter smelter = Place(HdSmelter, At); // ore input at (-1, 1, 1), coal input at (1, 1, 1)
        Drop("Coal", 2, At + new Vector3(4f, 1f, 1f));       // 3 m from the coal input, 5 m from the ore input
        Drop("Coal", 1, At + new Vector3(4f, 1f, 2f));
        Drop("CopperOre", 1, At + new Vector3(-4f, 1f, 1f)); // 3 m from the ore input
        Drop("CopperOre", 1, At + new Vector3(-4f, 1f, 2f));
        ItemDrop far = Drop("TinOre", 2, At + new Vector3(-7f, 1f, 1f)); // 6 m away

        // About one second loads one coal and one ore. The two-coal stack is taken one item at a
        // time, so three coal on the ground become two.
        EngineLoop.Run(1.05f);
        Assert.Equal((1f, 1), (smelter.GetFuel(), smelter.GetQueueSize()));
        Assert.Equal((2, 1), (OnGround("Coal"), OnGround("CopperOre")));

        // Two more seconds load the rest within reach: 3 fuel and 2 ore. The tin ore 6 m away
        // stays whole.
        EngineLoop.Run(2f);
        Assert.Equal((3f, 2), (smelter.GetFuel(), smelter.GetQueueSize()));
        Assert.Equal((0, 0), (OnGround("Coal"), OnGround("CopperOre")));
        Assert.Equal(2, far.m_itemData.m_stack);

        // A 7 m radius reaches the tin ore, and one of its two is loaded.
        using (Host.Set(MainConfig.smelterPullRadius, 7f))
        {
            EngineLoop.Run(1f);
            Assert.Equal(3, smelter.GetQueueSize());
            Assert.Equal(1, far.m_itemData.m_stack);
        }
    }

    [Fact]
    public void NothingIsPulledByOtherSmeltersFullOnesOrWithPullingOff()
    {
        Host.StartGame();
        // A game smelter with coal 2 m away must take none, because only the HD smelter pulls.
        Smelter vanilla = Place("smelter", new Vector3(0f, 0f, 100f));
        Drop("Coal", 5, new Vector3(1f, 1f, 102f));
        // Capacity 1 is set before placing. The two RPCs then fill the smelter to one ore and one
        // fuel.
        using var ore = Host.Set(MainConfig.smelterMaxOre, 1);
        using var fuel = Host.Set(MainConfig.smelterMaxFuel, 1);
        Smelter smelter = Place(HdSmelter, At);
        smelter.m_nview.InvokeRPC("RPC_AddOre", "CopperOre", false);
        smelter.m_nview.InvokeRPC("RPC_AddFuel");
        Drop("Coal", 5, At + new Vector3(1f, 1f, 2f));
        Drop("CopperOre", 5, At + new Vector3(-1f, 1f, 2f));

        // Full, so nothing is pulled and all ten coal stay on the ground.
        EngineLoop.Run(1.5f);
        Assert.Equal(0f, vanilla.GetFuel());
        Assert.Equal((1f, 1), (smelter.GetFuel(), smelter.GetQueueSize()));
        Assert.Equal(10, OnGround("Coal"));

        // With room for 3, neither pulling off nor the station off loads anything.
        using (Host.Set(MainConfig.smelterMaxFuel, 3))
        using (Host.Set(MainConfig.smelterMaxOre, 3))
        {
            using (Host.Set(MainConfig.smelterPullFromGround, false))
            {
                EngineLoop.Run(2f);
                Assert.Equal((1f, 1), (smelter.GetFuel(), smelter.GetQueueSize()));
            }
            using (Host.Set(MainConfig.smelterKilnEnabled, false))
            {
                EngineLoop.Run(2f);
                Assert.Equal((1f, 1), (smelter.GetFuel(), smelter.GetQueueSize()));
            }
            // With both restored, one second loads one coal and one ore, and five ore become four.
            EngineLoop.Run(1f);
            Assert.Equal((2f, 2), (smelter.GetFuel(), smelter.GetQueueSize()));
            Assert.Equal(4, OnGround("CopperOre"));
        }
    }
}
