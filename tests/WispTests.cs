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

    private static int WispZdos() => ZDOMan.instance.AllZDOs.Count(z => z.GetPrefab() == "LuredWisp".GetStableHashCode());

    [Fact]
    public void FountainGathersTheWispsItLures()
    {
        GameObject fountain = PlaceFountain();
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
        // The piece's own name comes from the translation files the player installs.
        string name = Localization.instance.Localize("$piece_mm_prirario_wisplure");
        Assert.Equal(name + "\n( Wisp 0/3 )\nWisp: 3\n[<color=yellow><b>E</b></color>] Open", spawner.GetHoverText());

        GameObject gameLure = Host.Place("piece_wisplure", new Vector3(50f, 40f, 0f));
        Assert.Equal("Wisp fountain\n( Wisp 0/3 )", gameLure.GetComponent<WispSpawner>().GetHoverText());

        Host.Place("guard_stone", fountain.transform.position);
        Assert.Equal(name + "\n( Wisp 0/3 )\nYou don't have access", spawner.GetHoverText());
    }
}
