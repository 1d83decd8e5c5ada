/*
 * Exercises the plug-in's wisp fountain: it gathers lured wisps into its container, adds to its
 * hover text, and sizes its container live with clamping. Its icon and sound follow the wisps it
 * holds. Gathering is limited by distance, ownership, a full chest, the collect setting and a
 * minimum item count. PlaceFountain starts the host and places a fountain 40 m up. Lure spawns a
 * LuredWisp beside the spawn point. LuredWisp.m_wisps is read as the static list of wisps still
 * present.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace FenneFen.Tests;

public class WispTests
{
    private static GameObject PlaceFountain()
    {
        Host.StartGame();
        return Host.Place("mm_prirario_wisplure", new Vector3(0f, 40f, 0f));
    }

    private static Inventory Chest(GameObject fountain) => fountain.GetComponent<Container>().GetInventory();

    private static int Wisps(Inventory inventory, int quality = -1) => inventory.CountItems("$item_wisp", quality);

    // A wisp lured to the fountain, this far from its spawn point.
    private static LuredWisp Lure(GameObject fountain, float distance) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab("LuredWisp"),
            fountain.GetComponent<WispSpawner>().m_spawnPoint.position + new Vector3(distance, 0f, 0f), Quaternion.identity).GetComponent<LuredWisp>();

    /// <summary>
    /// Counts network objects of lured wisps, so a gathered wisp must leave none behind.
    /// </summary>
    private static int WispZdos() => ZDOMan.instance.AllZDOs.Count(z => z.GetPrefab() == "LuredWisp".GetStableHashCode());

    [Fact]
    public void FountainGathersTheWispsItLures()
    {
        GameObject fountain = PlaceFountain();
        // After 16.5 s, three wisps sit in one stack at quality 1. The wisp list and network
        // objects are empty, and the loop raised no exception.
        EngineLoop.Run(16.5f);

        Assert.Equal(3, Wisps(Chest(fountain)));
        ItemDrop.ItemData stack = Assert.Single(Chest(fountain).GetAllItems());
        Assert.Equal("Wisp", stack.m_dropPrefab.name);
        Assert.Equal(1, stack.m_quality);
        Assert.Empty(LuredWisp.m_wisps);
        Assert.Equal(0, WispZdos());
        Assert.Empty(EngineLoop.Exceptions);
    }

    [Fact]
    public void HoverAddsTheWispCountAndOpenLineOnlyToTheFountain()
    {
        GameObject fountain = PlaceFountain();
        WispSpawner spawner = fountain.GetComponent<WispSpawner>();
        Chest(fountain).AddItem("Wisp", 3, 1);
        const string name = "Wisp fountain"; // the game's own word for $piece_wisplure
        // The plug-in's fountain adds the wisp count and an Open line to the game's two hover
        // lines.
        Assert.Equal(name + "\n( Wisp 0/3 )\nWisp: 3\n[<color=yellow><b>E</b></color>] Open", spawner.GetHoverText());

        GameObject gameLure = Host.Place("piece_wisplure", new Vector3(50f, 40f, 0f));
        // The game's own lure keeps just the two lines.
        Assert.Equal("Wisp fountain\n( Wisp 0/3 )", gameLure.GetComponent<WispSpawner>().GetHoverText());

        // A guard stone over the fountain replaces the Open line with the no-access text.
        Host.Place("guard_stone", fountain.transform.position);
        Assert.Equal(name + "\n( Wisp 0/3 )\nYou don't have access", spawner.GetHoverText());
    }

    [Fact]
    public void ContainerSizeFollowsTheSettingsLive()
    {
        GameObject fountain = PlaceFountain();
        // The size reaches the prefab, the placed fountain and one placed later. Leaving the scope
        // returns the placed fountain to 5 × 2.
        using (Host.Set(MainConfig.wisplureContainerColumns, 3))
        using (Host.Set(MainConfig.wisplureContainerRows, 1))
        {
            Container prefab = ZNetScene.instance.GetPrefab("mm_prirario_wisplure").GetComponent<Container>();
            Assert.Equal((3, 1), (prefab.m_width, prefab.m_height));
            Assert.Equal((3, 1), (Chest(fountain).GetWidth(), Chest(fountain).GetHeight()));
            GameObject later = Host.Place("mm_prirario_wisplure", new Vector3(20f, 40f, 0f));
            Assert.Equal((3, 1), (Chest(later).GetWidth(), Chest(later).GetHeight()));
        }
        Assert.Equal((5, 2), (Chest(fountain).GetWidth(), Chest(fountain).GetHeight()));
    }

    /// <summary>
    /// 0 × 0 rises to 1 × 1, and 9 × 6 falls to 8 × 4.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 1, 1)]
    [InlineData(9, 6, 8, 4)]
    public void ContainerSizeIsClampedToTheGrid(int columns, int rows, int width, int height)
    {
        GameObject fountain = PlaceFountain();
        using (Host.Set(MainConfig.wisplureContainerColumns, columns))
        using (Host.Set(MainConfig.wisplureContainerRows, rows))
            Assert.Equal((width, height), (Chest(fountain).GetWidth(), Chest(fountain).GetHeight()));
    }

    [Fact]
    public void IconAndSoundFollowTheWispsAndSettings()
    {
        GameObject fountain = PlaceFountain();
        // Both children start inactive because the chest is empty.
        GameObject icon = FindChild(fountain, "item_crafted"), sfx = FindChild(fountain, "SFX");
        Assert.False(icon.activeSelf);
        Assert.False(sfx.activeSelf);

        Chest(fountain).AddItem("Wisp", 2, 1);
        // One frame lets the fountain react to the new chest contents.
        EngineLoop.Frame();
        Assert.True(icon.activeSelf);
        Assert.True(sfx.activeSelf);

        using (Host.Set(MainConfig.wisplureSoundVolume, 0.25f))
            Assert.Equal(0.25f, sfx.GetComponent<AudioSource>().volume);
        using (Host.Set(MainConfig.wisplureShowIcon, false))
        using (Host.Set(MainConfig.wisplureSoundEnabled, false))
        {
            // Turning these settings off hides both children at once, and the icon returns when
            // its setting is restored.
            Assert.False(icon.activeSelf);
            Assert.False(sfx.activeSelf);
        }
        Assert.True(icon.activeSelf);

        Chest(fountain).RemoveItem("$item_wisp", 2);
        EngineLoop.Frame();
        Assert.False(icon.activeSelf);
        Assert.False(sfx.activeSelf);
    }

    private static GameObject FindChild(GameObject root, string name) =>
        root.GetComponentsInChildren<Transform>(true).Single(t => t.name == name).gameObject;

    [Fact]
    public void OnlyNearWispsAreGathered()
    {
        GameObject fountain = PlaceFountain();
        // The wisp at 4.9 m is gathered and destroyed, so Unity's == null holds, while the one at
        // 5.1 m stays.
        LuredWisp near = Lure(fountain, 4.9f), far = Lure(fountain, 5.1f);
        EngineLoop.Run(1.5f);

        Assert.Equal(1, Wisps(Chest(fountain)));
        Assert.True(near == null);
        Assert.Equal(new[] { far }, LuredWisp.m_wisps);
    }

    [Fact]
    public void OnlyTheOwnerGathers()
    {
        GameObject fountain = PlaceFountain();
        // The fountain's owner becomes another session, so this peer must not gather.
        fountain.GetComponent<ZNetView>().GetZDO().SetOwner(ZDOMan.GetSessionID() + 1);
        LuredWisp wisp = Lure(fountain, 1f);
        EngineLoop.Run(2.5f);

        Assert.Equal(0, Wisps(Chest(fountain)));
        Assert.True(wisp != null);
    }

    [Fact]
    public void AFullChestLeavesTheWispsAndLosesNothing()
    {
        GameObject fountain = PlaceFountain();
        using (Host.Set(MainConfig.wisplureContainerColumns, 1))
        using (Host.Set(MainConfig.wisplureContainerRows, 1))
        {
            // A 1 × 1 chest holding a stone leaves both wisps lured and loses nothing. Once the
            // stone is removed, both stack into the single slot.
            Chest(fountain).AddItem("Stone", 1, 1);
            Lure(fountain, 1f);
            Lure(fountain, 2f);
            EngineLoop.Run(1.5f);
            Assert.Equal(0, Wisps(Chest(fountain)));
            Assert.Equal(1, Chest(fountain).CountItems("$item_stone"));
            Assert.Equal(2, LuredWisp.m_wisps.Count);

            Chest(fountain).RemoveItem("$item_stone", 1);
            EngineLoop.Run(1f);
            Assert.Equal(2, Wisps(Chest(fountain)));
            Assert.Empty(LuredWisp.m_wisps);
        }
    }

    [Fact]
    public void WithCollectingOffWispsStayToBePickedByHand()
    {
        GameObject fountain = PlaceFountain();
        using (Host.Set(MainConfig.wisplureCollectWisps, false))
        {
            LuredWisp wisp = Lure(fountain, 1f);
            EngineLoop.Run(2.5f);
            Assert.Equal(0, Wisps(Chest(fountain)));

            // A wisp can still be picked by hand, which removes it from the list.
            Assert.True(wisp.GetComponent<Pickable>().Interact(Player.m_localPlayer, false, false));
            Assert.Equal(1, Wisps(Player.m_localPlayer.GetInventory()));
            Assert.Empty(LuredWisp.m_wisps);
        }
    }

    [Fact]
    public void EachWispGivesAtLeastOneItemAtQualityOne()
    {
        GameObject fountain = PlaceFountain();
        // An amount of 0 and a null prefab each still give one wisp. A quality-2 prefab with
        // amount 3 gives three at quality 1, so 1 + 1 + 3 = 5.
        Lure(fountain, 1f).GetComponent<Pickable>().m_amount = 0;
        Lure(fountain, 1f).GetComponent<Pickable>().m_itemPrefab = null;
        GameObject fine = Object.Instantiate(ObjectDB.instance.GetItemPrefab("Wisp"));
        fine.GetComponent<ItemDrop>().m_itemData.m_quality = 2;
        Pickable three = Lure(fountain, 1f).GetComponent<Pickable>();
        three.m_itemPrefab = fine;
        three.m_amount = 3;
        EngineLoop.Run(1.5f);

        Assert.Equal(5, Wisps(Chest(fountain), 1));
        Assert.Equal(5, Wisps(Chest(fountain)));
    }
}
