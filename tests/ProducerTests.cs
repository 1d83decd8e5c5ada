/*
 * Checks the compost bin, beehive and birdhouse: containers that use up one listed food item per
 * cycle and add product to the same inventory. Kind bundles each producer's prefab, settings,
 * food, product, amount per cycle and status word, so each theory runs the same body for all
 * three. Tests place a producer, fill its inventory, then move time on with EngineLoop.Run or jump
 * the network clock with Away. They then read the product counts, the hover text and which child
 * objects are active. The status is the hover text's second-to-last line.
 */
using System.Linq;
using BepInEx.Configuration;
using FenneFen.Producers;
using UnityEngine;
using Xunit;

namespace FenneFen.Tests;

public class ProducerTests
{
    /// <summary>
    /// PerCycle is how many products one cycle adds: 10 bait, 1 honey or 5 feathers. Max is the
    /// product limit set in the settings.
    /// </summary>
    private sealed record Kind(string Prefab, ConfigEntry<float> Sec, ConfigEntry<int> Max, string Food, string Product, int PerCycle, string Working);

    /// <summary>
    /// The default arm covers "bird" and any other value.
    /// </summary>
    private static Kind Of(string kind) => kind switch
    {
        "bin" => new(CompostBin.PrefabName, MainConfig.compostSecPerCycle, MainConfig.compostMaxBait, "RawMeat", "FishingBait", 10, "Producing bait"),
        "hive" => new(BeeHive.PrefabName, MainConfig.beehiveSecPerBatch, MainConfig.beehiveMaxHoney, "Dandelion", "Honey", 1, "Producing honey"),
        _ => new(BirdHouse.PrefabName, MainConfig.birdhouseSecPerBatch, MainConfig.birdhouseMaxFeathers, "TurnipSeeds", "Feathers", 5, "Producing feathers"),
    };

    private static Inventory Inv(GameObject go) => go.GetComponent<Container>().GetInventory();
    private static string Hover(GameObject go) => go.GetComponent<Container>().GetHoverText();
    /// <summary>
    /// The hover text ends with the status line followed by the Open line, so [^2] picks out the
    /// status.
    /// </summary>
    private static string Status(GameObject go) => Hover(go).Split('\n')[^2];
    /// <summary>
    /// Inactive children are included, so a hidden child is still found and reports false instead
    /// of being missed.
    /// </summary>
    private static bool Shown(GameObject go, string child) =>
        go.GetComponentsInChildren<Transform>(true).First(t => t.name == child).gameObject.activeSelf;

    /// <summary>Runs frames until the product count changes (at most a few seconds).</summary>
    private static void UntilMade(Inventory inv, string product)
    {
        int before = Count(inv, product);
        // This runs at most 50 frames of 0.1 s, about 5 s. If nothing is made it returns quietly
        // and leaves the failure to the test's assertions.
        for (int i = 0; i < 50 && Count(inv, product) == before; i++) EngineLoop.Frame(0.1f);
    }

    private static int Count(Inventory inv, string prefab) =>
        inv.GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    /// <summary>
    /// Only the network clock moves and no frames run, so the producer's next tick sees the whole
    /// gap at once.
    /// </summary>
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
        // Five seconds into a 10 s cycle, the hover text shows 00:05 left.
        EngineLoop.Run(5f);

        // These lines give each bait and the meat it is made from. The hover text lists all of
        // them whether or not that meat is present.
        string lines = string.Join("\n", new[]
        {
            ("Fishing bait", "Boar meat"), ("Mossy fishing bait", "Deer meat"), ("Sticky fishing bait", "Entrails"),
            ("Cold fishing bait", "Wolf meat"), ("Stingy fishing bait", "Lox meat"), ("Heavy fishing bait", "Serpent meat"),
            ("Misty fishing bait", "Hare meat"), ("Hot fishing bait", "Asksvin tail"), ("Frosty fishing bait", "Seal blubber"),
            ("Serpent Bait", "Rotten meat"),
        }.Select(l => $"<color=yellow>{l.Item1}</color>: 1x {l.Item2}"));
        string open = "\n[<color=yellow><b>E</b></color>] Open";
        // The header counts the bait made so far against the default limit of 250.
        Assert.Equal("Compost Bin - (0/250)\n" + lines + "\n<color=orange>Producing bait (00:05)</color>" + open, Hover(bin));
        Assert.True(Shown(bin, "enabled_bin"));
        Assert.False(Shown(bin, "item_crafted"));

        EngineLoop.Run(7f);
        // After 12 s one cycle has run: 10 bait from one boar meat, and the deer meat is still
        // untouched.
        Assert.Equal(10, inv.CountItems("$item_fishingbait"));
        Assert.Equal(2, inv.CountItems("$item_boar_meat"));
        Assert.Equal(2, inv.CountItems("$item_deer_meat"));
        Assert.True(Shown(bin, "item_crafted"));

        EngineLoop.Run(50f);
        // By 62 s six cycles have run: three boar meat made 30 bait, then two deer meat made 20
        // mossy bait. The header sums both kinds, giving 50.
        Assert.Equal(30, inv.CountItems("$item_fishingbait"));
        Assert.Equal(20, inv.CountItems("$item_fishingbait_forest"));
        // Only the two bait stacks are left; all the meat has been used up.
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
        // The header shows honey against the limit of 2.
        Assert.Equal(string.Format(head, 0) + "<color=orange>Producing honey (00:05)</color>\n[<color=yellow><b>E</b></color>] Open", Hover(hive));

        EngineLoop.Run(30f);
        // Four dandelions could last three cycles in 35 s, but production stops at the 2-honey
        // limit and two dandelions stay in the inventory.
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
        // Three different seed kinds each count as food, so all three are used in turn.
        foreach (string seed in new[] { "TurnipSeeds", "CarrotSeeds", "OnionSeeds" }) inv.AddItem(seed, 1, 1);
        EngineLoop.Run(5f);
        Assert.Equal("Birdhouse - (0/250)\n<color=yellow>Feathers</color>: 1x Turnip seeds, Carrot seeds, Onion seeds\n"
            + "<color=orange>Producing feathers (00:05)</color>\n[<color=yellow><b>E</b></color>] Open", Hover(house));

        EngineLoop.Run(30f);
        // Three cycles of 5 feathers give 15 feathers, and all the seeds are used up.
        Assert.Equal(15, inv.CountItems("$item_feathers"));
        Assert.Equal(1, inv.NrOfItems());
        Assert.Equal("<color=red>No consumable item</color>", Status(house));
        Assert.Empty(EngineLoop.Exceptions);
    }

    [Theory]
    [InlineData("bin")]
    [InlineData("hive")]
    [InlineData("bird")]
    public void TimeAwayCatchesUpButNeverBeyondConsumablesOrRoom(string kind)
    {
        Host.StartGame();
        Kind k = Of(kind);
        using var sec = Host.Set(k.Sec, 10f);
        // Room is set for exactly four cycles of product.
        using var max = Host.Set(k.Max, 4 * k.PerCycle);
        GameObject go = Host.Place(k.Prefab, Vector3.zero);
        Inventory inv = Inv(go);
        inv.AddItem(k.Food, 3, 1);

        // 25.5 s away: two cycles on the next tick, the part cycle carried into the next one.
        Away(25.5);
        UntilMade(inv, k.Product);
        Assert.Equal(2 * k.PerCycle, Count(inv, k.Product));
        // Two cycles used two of the three food items.
        Assert.Equal(1, Count(inv, k.Food));
        Assert.Equal($"<color=orange>{k.Working} (00:03)</color>", Status(go));

        // Ten cycles away with one consumable left: one cycle.
        Away(100);
        UntilMade(inv, k.Product);
        Assert.Equal(3 * k.PerCycle, Count(inv, k.Product));
        // Only one cycle ran although ten were due, because only one food item was left.
        Assert.Equal(0, Count(inv, k.Food));
        Assert.Equal("<color=red>No consumable item</color>", Status(go));

        // Ten cycles away with room for one more cycle: one cycle, the rest of the food kept.
        inv.AddItem(k.Food, 5, 1);
        // The producer runs with the new food for a while before the clock jumps.
        EngineLoop.Run(1.5f);
        Away(100);
        UntilMade(inv, k.Product);
        Assert.Equal(4 * k.PerCycle, Count(inv, k.Product));
        // With 3 of 4 cycles' worth already made, only one more cycle fits, so 4 of the 5 new food
        // items stay.
        Assert.Equal(4, Count(inv, k.Food));
        Assert.Equal("<color=red>Inventory full</color>", Status(go));
        Assert.Empty(EngineLoop.Exceptions);
    }

    [Theory]
    [InlineData("bin")]
    [InlineData("hive")]
    [InlineData("bird")]
    public void ClockIdlesWhileEmptyOrFull(string kind)
    {
        Host.StartGame();
        Kind k = Of(kind);
        using var sec = Host.Set(k.Sec, 10f);
        // Room is set for exactly one cycle of product.
        using var max = Host.Set(k.Max, k.PerCycle);
        GameObject go = Host.Place(k.Prefab, Vector3.zero);
        Inventory inv = Inv(go);

        // Empty for a long time: filling it then still takes a whole cycle.
        EngineLoop.Run(3f);
        Away(100);
        inv.AddItem(k.Food, 3, 1);
        // Eight seconds after the food goes in, nothing has been made: the 100 s spent empty did
        // not count toward the cycle.
        EngineLoop.Run(8f);
        Assert.Equal(0, Count(inv, k.Product));
        EngineLoop.Run(4f);
        Assert.Equal(k.PerCycle, Count(inv, k.Product));

        // Full for a long time: emptying it then still takes a whole cycle.
        EngineLoop.Run(3f);
        // One cycle has filled the inventory, so the clock stops here.
        Assert.Equal("<color=red>Inventory full</color>", Status(go));
        Away(100);
        inv.RemoveItem(inv.GetAllItems().First(i => i.m_dropPrefab.name == k.Product), k.PerCycle);
        // As with the empty case, the 100 s spent full do not shorten the next cycle.
        EngineLoop.Run(8f);
        Assert.Equal(0, Count(inv, k.Product));
        EngineLoop.Run(4f);
        Assert.Equal(k.PerCycle, Count(inv, k.Product));
        // Three food items minus two cycles leaves one.
        Assert.Equal(1, Count(inv, k.Food));
    }

    [Theory]
    [InlineData("bin")]
    [InlineData("hive")]
    [InlineData("bird")]
    public void NoFreeSlotReadsFullAndMakesNothing(string kind)
    {
        Host.StartGame();
        Kind k = Of(kind);
        using var sec = Host.Set(k.Sec, 10f);
        GameObject go = Host.Place(k.Prefab, Vector3.zero);
        Inventory inv = Inv(go);
        inv.AddItem(k.Food, 1, 1);
        // 50 stone per slot fills every slot except the food's. HaveEmptySlot then confirms there
        // is no free slot.
        inv.AddItem("Stone", 50 * (inv.GetWidth() * inv.GetHeight() - 1), 1);
        Assert.False(inv.HaveEmptySlot());

        EngineLoop.Run(15f);
        // Although the product is well under its limit, having no free slot alone reads as full,
        // and no food is used.
        Assert.Equal(0, Count(inv, k.Product));
        Assert.Equal(1, Count(inv, k.Food));
        Assert.Equal("<color=red>Inventory full</color>", Status(go));
    }

    [Theory]
    [InlineData("bin")]
    [InlineData("hive")]
    [InlineData("bird")]
    public void WardWithoutPermissionHidesTheContents(string kind)
    {
        Host.StartGame();
        Kind k = Of(kind);
        GameObject go = Host.Place(k.Prefab, Vector3.zero);
        string[] lines = Hover(go).Split('\n');
        // The ward stone is placed 3 units from the producer. After one frame, the local player
        // falls under a ward they have no permission for.
        GameObject ward = Object.Instantiate(ZNetScene.instance.GetPrefab("guard_stone"), new Vector3(3f, 0f, 0f), Quaternion.identity);
        EngineLoop.Frame();

        string name = lines[0].Substring(0, lines[0].IndexOf(" - ("));
        // Without access, the header loses its count, the recipe lines stay, and the status and
        // Open lines give way to the access message.
        Assert.Equal(name + "\n" + string.Join("\n", lines[1..^2]) + "\nYou don't have access", Hover(go));
        ward.GetComponent<PrivateArea>().m_permitted.Add(Player.m_localPlayer.GetPlayerID());
        // Once the local player is permitted, the full hover text comes back with no frame in
        // between.
        Assert.Equal(string.Join("\n", lines), Hover(go));
    }

    [Theory]
    [InlineData("hive", "enabled_hive")]
    [InlineData("bird", "enabled_birdbox")]
    public void SoundAndIconFollowTheContentsAndSettings(string kind, string enabledChild)
    {
        Host.StartGame();
        Kind k = Of(kind);
        bool hive = kind == "hive";
        ConfigEntry<bool> sound = hive ? MainConfig.beehiveSoundEnabled : MainConfig.birdhouseSoundEnabled;
        ConfigEntry<float> volume = hive ? MainConfig.beehiveSoundVolume : MainConfig.birdhouseSoundVolume;
        ConfigEntry<bool> icon = hive ? MainConfig.beehiveShowIcon : MainConfig.birdhouseShowIcon;
        using var sec = Host.Set(k.Sec, 10f);
        GameObject go = Host.Place(k.Prefab, Vector3.zero);
        Inventory inv = Inv(go);
        // Each of these producers has a single audio source, found here even while it is inactive.
        AudioSource audio = go.GetComponentsInChildren<AudioSource>(true).Single();
        Assert.False(Shown(go, enabledChild));

        // Wood is not food, but any contents switch on the active look and the sound.
        inv.AddItem("Wood", 1, 1);
        EngineLoop.Frame();
        Assert.True(Shown(go, enabledChild));
        Assert.True(Shown(go, "SFX"));
        Assert.Equal(1f, audio.volume);
        using (Host.Set(volume, 0.25f))
            Assert.Equal(0.25f, audio.volume);
        Assert.Equal(1f, audio.volume);
        using (Host.Set(sound, false))
            Assert.False(Shown(go, "SFX"));
        Assert.True(Shown(go, "SFX"));

        Assert.False(Shown(go, "item_crafted"));
        inv.AddItem(k.Food, 1, 1);
        EngineLoop.Run(12f);
        Assert.Equal(k.PerCycle, Count(inv, k.Product));
        Assert.True(Shown(go, "item_crafted"));
        using (Host.Set(icon, false))
            Assert.False(Shown(go, "item_crafted"));
        Assert.True(Shown(go, "item_crafted"));

        // The items are copied to an array first, because removing items changes the list being
        // walked.
        foreach (var item in inv.GetAllItems().ToArray()) inv.RemoveItem(item, item.m_stack);
        EngineLoop.Frame();
        // With the inventory empty, both the active look and the icon turn off.
        Assert.False(Shown(go, enabledChild));
        Assert.False(Shown(go, "item_crafted"));
        Assert.Empty(EngineLoop.Exceptions);
    }

    [Fact]
    public void SerpentBaitFollowsItsToggleAndEachBaitNeedsItsOwnRoom()
    {
        Host.StartGame();
        using var sec = Host.Set(MainConfig.compostSecPerCycle, 10f);
        // The limit of 11 fits ten fishing bait plus one serpent bait, but not twenty fishing
        // bait.
        using var max = Host.Set(MainConfig.compostMaxBait, 11);
        GameObject bin = Host.Place(CompostBin.PrefabName, Vector3.zero);
        Inventory inv = Inv(bin);
        inv.AddItem("RottenMeat", 2, 1);
        using (Host.Set(MainConfig.serpentBaitEnabled, false))
        {
            EngineLoop.Run(15f);
            // With serpent bait switched off, rotten meat is not food: it stays and is no longer
            // listed in the hover text.
            Assert.Equal(2, Count(inv, "RottenMeat"));
            Assert.Equal("<color=red>No consumable item</color>", Status(bin));
            Assert.DoesNotContain("Serpent Bait", Hover(bin));

            // Ten fishing baits would pass Max Bait: full, the meat stays.
            inv.AddItem("FishingBait", 10, 1);
            inv.AddItem("RawMeat", 1, 1);
            EngineLoop.Run(15f);
            // The raw meat stays because its 10 bait would bring the total to 20, over the limit
            // of 11.
            Assert.Equal(1, Count(inv, "RawMeat"));
            Assert.Equal("<color=red>Inventory full</color>", Status(bin));
        }

        // One serpent bait still fits.
        EngineLoop.Run(12f);
        // Once the toggle is back on, one cycle makes one serpent bait, bringing the total to
        // exactly 11. The raw meat is kept and the bin reads full again.
        Assert.Equal(1, Count(inv, "SerpentBait"));
        Assert.Equal(1, Count(inv, "RottenMeat"));
        Assert.Equal(1, Count(inv, "RawMeat"));
        Assert.Equal("<color=red>Inventory full</color>", Status(bin));
    }
}
