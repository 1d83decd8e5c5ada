using System.Linq;
using BepInEx.Configuration;
using FenneFen.Producers;
using UnityEngine;
using Xunit;

namespace FenneFen.Tests;

public class ProducerTests
{
    private sealed record Kind(string Prefab, ConfigEntry<float> Sec, ConfigEntry<int> Max, string Food, string Product, int PerCycle, string Working);

    private static Kind Of(string kind) => kind switch
    {
        "bin" => new(CompostBin.PrefabName, MainConfig.compostSecPerCycle, MainConfig.compostMaxBait, "RawMeat", "$item_fishingbait", 10, "Producing bait"),
        "hive" => new(BeeHive.PrefabName, MainConfig.beehiveSecPerBatch, MainConfig.beehiveMaxHoney, "Dandelion", "$item_honey", 1, "Producing honey"),
        _ => new(BirdHouse.PrefabName, MainConfig.birdhouseSecPerBatch, MainConfig.birdhouseMaxFeathers, "TurnipSeeds", "$item_feathers", 5, "Producing feathers"),
    };

    private static Inventory Inv(GameObject go) => go.GetComponent<Container>().GetInventory();
    private static string Hover(GameObject go) => go.GetComponent<Container>().GetHoverText();
    private static string Status(GameObject go) => Hover(go).Split('\n')[^2];
    private static bool Shown(GameObject go, string child) =>
        go.GetComponentsInChildren<Transform>(true).First(t => t.name == child).gameObject.activeSelf;

    /// <summary>Runs frames until the product count changes (at most a few seconds).</summary>
    private static void UntilMade(Inventory inv, string product)
    {
        int before = inv.CountItems(product);
        for (int i = 0; i < 50 && inv.CountItems(product) == before; i++) EngineLoop.Frame(0.1f);
    }

    private static void Away(double seconds) => ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + seconds);

    [Fact]
    public void CompostBinTurnsMeatIntoBaitAsCyclesComeDue()
    {
        Host.StartGame();
        using var sec = Host.Set(MainConfig.compostSecPerCycle, 10f);
        GameObject bin = Host.Place(CompostBin.PrefabName, Vector3.zero);
        Inventory inv = Inv(bin);
        inv.AddItem("RawMeat", 3, 1);
        inv.AddItem("DeerMeat", 2, 1);
        EngineLoop.Run(5f);

        string lines = string.Join("\n", new[]
        {
            ("Fishing bait", "Boar meat"), ("Mossy fishing bait", "Deer meat"), ("Sticky fishing bait", "Entrails"),
            ("Cold fishing bait", "Wolf meat"), ("Stingy fishing bait", "Lox meat"), ("Heavy fishing bait", "Serpent meat"),
            ("Misty fishing bait", "Hare meat"), ("Hot fishing bait", "Asksvin tail"), ("Frosty fishing bait", "Seal blubber"),
            ("Serpent Bait", "Rotten meat"),
        }.Select(l => $"<color=yellow>{l.Item1}</color>: 1x {l.Item2}"));
        string open = "\n[<color=yellow><b>E</b></color>] Open";
        Assert.Equal("Compost Bin - (0/250)\n" + lines + "\n<color=orange>Producing bait (00:05)</color>" + open, Hover(bin));
        Assert.True(Shown(bin, "enabled_bin"));
        Assert.False(Shown(bin, "item_crafted"));

        EngineLoop.Run(7f);
        Assert.Equal(10, inv.CountItems("$item_fishingbait"));
        Assert.Equal(2, inv.CountItems("$item_boar_meat"));
        Assert.Equal(2, inv.CountItems("$item_deer_meat"));
        Assert.True(Shown(bin, "item_crafted"));

        EngineLoop.Run(50f);
        Assert.Equal(30, inv.CountItems("$item_fishingbait"));
        Assert.Equal(20, inv.CountItems("$item_fishingbait_forest"));
        Assert.Equal(2, inv.NrOfItems());
        Assert.Equal("Compost Bin - (50/250)\n" + lines + "\n<color=red>No consumable item</color>" + open, Hover(bin));

        using (Host.Set(MainConfig.compostShowIcon, false))
            Assert.False(Shown(bin, "item_crafted"));
        Assert.True(Shown(bin, "item_crafted"));
        Assert.Empty(EngineLoop.Exceptions);
    }

    [Fact]
    public void BeehiveTurnsDandelionsIntoHoneyUpToMaxHoney()
    {
        Host.StartGame();
        using var sec = Host.Set(MainConfig.beehiveSecPerBatch, 10f);
        using var max = Host.Set(MainConfig.beehiveMaxHoney, 2);
        GameObject hive = Host.Place(BeeHive.PrefabName, Vector3.zero);
        Inventory inv = Inv(hive);
        inv.AddItem("Dandelion", 4, 1);
        EngineLoop.Run(5f);
        string head = "Beehive - ({0}/2)\n<color=yellow>Honey</color>: 1x Dandelion\n";
        Assert.Equal(string.Format(head, 0) + "<color=orange>Producing honey (00:05)</color>\n[<color=yellow><b>E</b></color>] Open", Hover(hive));

        EngineLoop.Run(30f);
        Assert.Equal(2, inv.CountItems("$item_honey"));
        Assert.Equal(2, inv.CountItems("$item_dandelion"));
        Assert.Equal(string.Format(head, 2) + "<color=red>Inventory full</color>\n[<color=yellow><b>E</b></color>] Open", Hover(hive));
        Assert.Empty(EngineLoop.Exceptions);
    }

    [Fact]
    public void BirdhouseTurnsEachSeedIntoFiveFeathers()
    {
        Host.StartGame();
        using var sec = Host.Set(MainConfig.birdhouseSecPerBatch, 10f);
        GameObject house = Host.Place(BirdHouse.PrefabName, Vector3.zero);
        Inventory inv = Inv(house);
        foreach (string seed in new[] { "TurnipSeeds", "CarrotSeeds", "OnionSeeds" }) inv.AddItem(seed, 1, 1);
        EngineLoop.Run(5f);
        Assert.Equal("Birdhouse - (0/250)\n<color=yellow>Feathers</color>: 1x Turnip seeds, Carrot seeds, Onion seeds\n"
            + "<color=orange>Producing feathers (00:05)</color>\n[<color=yellow><b>E</b></color>] Open", Hover(house));

        EngineLoop.Run(30f);
        Assert.Equal(15, inv.CountItems("$item_feathers"));
        Assert.Equal(1, inv.NrOfItems());
        Assert.Equal("<color=red>No consumable item</color>", Status(house));
        Assert.Empty(EngineLoop.Exceptions);
    }
}
