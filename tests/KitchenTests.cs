/*
 * Checks the fermenter, cooking station and mead cauldron pieces by placing them through Host,
 * feeding them from the local player's inventory and advancing time with the engine loop. Each
 * test starts a new world and reads results from slot states, the ready icon child, items dropped
 * in the scene and HUD messages. Settings are changed through Host.Set in using blocks, so a value
 * changed inside a block is put back when the block ends and later assertions see the old value
 * again. The enable switches are tested for what stays usable while a station is off: finished
 * output can still be taken, while new input is refused with a shared message.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Status = CookingStation.Status;

namespace FenneFen.Tests;

public class KitchenTests
{
    /// <summary>
    /// The refusal text shared by the fermenter, the cooking station and the mead cauldron.
    /// </summary>
    private const string Disabled = "This station is disabled.";
    private static Player Me => Player.m_localPlayer;

    private static ItemDrop.ItemData Give(string prefab, int amount = 1)
    {
        Me.GetInventory().AddItem(prefab, amount, 1);
        // Returns the first stack of that prefab in the inventory, which is the item handed to
        // AddItem or OnUseItem; if stacks were split, it may hold fewer than amount.
        return Me.GetInventory().GetAllItems().Find(i => i.m_dropPrefab.name == prefab);
    }

    /// <summary>
    /// Sums every stack of the prefab, so it counts what stays in the inventory after a station
    /// takes its share.
    /// </summary>
    private static int Held(string prefab) =>
        Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    /// <summary>
    /// GetPrefabName compares by prefab name, so every dropped copy in the scene matches.
    /// </summary>
    private static ItemDrop[] Drops(string prefab) => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
        .Where(d => Utils.GetPrefabName(d.gameObject) == prefab).ToArray();

    private static int Dropped(string prefab) => Drops(prefab).Sum(d => d.m_itemData.m_stack);

    /// <summary>
    /// A piece that is switched off drops out of the player's build list, which this checks by
    /// name.
    /// </summary>
    private static bool Buildable(string prefab) => Me.GetBuildPieces().Any(p => p.name == prefab);

    private static string LastMessage => MessageHud.instance.m_shownMessages.LastOrDefault();

    private static T Place<T>(string prefab, float x) where T : Component =>
        Host.Place(prefab, new Vector3(x, 0f, 0f)).GetComponent<T>();

    /// <summary>
    /// GetSlot fills several out values; only the item name and status are kept, as a tuple that
    /// assertions compare in one call.
    /// </summary>
    private static (string, Status) Slot(CookingStation station, int slot)
    {
        station.GetSlot(slot, out string item, out _, out Status status, out _);
        return (item, status);
    }

    private static float CookedTime(CookingStation station, int slot)
    {
        station.GetSlot(slot, out _, out float time, out _, out _);
        return time;
    }

    /// <summary>
    /// The "item_crafted" child is the ready icon; its active state shows whether the station
    /// signals finished output.
    /// </summary>
    private static bool Icon(Component station) => station.transform.Find("item_crafted").gameObject.activeSelf;

    [Fact]
    public void FermenterBrewsForItsDurationAndTapsIntoProducedItems()
    {
        Host.StartGame();
        Fermenter fermenter = Place<Fermenter>("mm_prirario_fermenter", 3f);

        Assert.True(fermenter.AddItem(Me, Give("MeadBaseHealthMinor")));
        Assert.Equal(0, Held("MeadBaseHealthMinor"));
        // Thirty seconds is still under the current duration, so the brew is in progress when the
        // setting changes.
        EngineLoop.Run(30f);
        Assert.Equal(Fermenter.Status.Fermenting, fermenter.GetStatus());

        // The new duration counts from the start of the brew already fermenting.
        using (Host.Set(MainConfig.fermenterDuration, 60f))
        {
            // The brew is 55 s old, under 60; seven more seconds bring it to 62, past 60, so the
            // new duration is measured from the brew's start.
            EngineLoop.Run(25f);
            Assert.Equal(Fermenter.Status.Fermenting, fermenter.GetStatus());
            Assert.False(Icon(fermenter));
            EngineLoop.Run(7f);
            Assert.Equal(Fermenter.Status.Ready, fermenter.GetStatus());
            Assert.True(Icon(fermenter));
            // Turning the icon setting off hides the icon at once, and restoring it shows the icon
            // again with no frame in between.
            using (Host.Set(MainConfig.fermenterShowIcon, false))
                Assert.False(Icon(fermenter));
            Assert.True(Icon(fermenter));

            Assert.True(fermenter.Interact(Me, false, false));
            // Tapping drops six meads, all at the output point, and empties the fermenter.
            Assert.Equal(6, Dropped("MeadHealthMinor"));
            Assert.Equal(fermenter.m_outputPoint.position, Drops("MeadHealthMinor")[0].transform.position);
            Assert.Equal(Fermenter.Status.Empty, fermenter.GetStatus());
        }
        // Once the 60 s setting is restored, the component's duration goes back to 2400 s.
        Assert.Equal(2400f, fermenter.m_fermentationDuration);
    }

    [Fact]
    public void FermenterGhostRunsWithoutErrors()
    {
        Host.StartGame();
        Me.SetSelectedPiece(ZNetScene.instance.GetPrefab("mm_prirario_fermenter").GetComponent<Piece>());
        // Selecting the piece creates the placement ghost; two seconds of frames must pass without
        // an exception.
        EngineLoop.Run(2f);
        Assert.Empty(EngineLoop.Exceptions);
    }

    [Fact]
    public void FermenterOffRefusesAndPausesTheBrewUntilTurnedBackOn()
    {
        Host.StartGame();
        using var duration = Host.Set(MainConfig.fermenterDuration, 60f);
        Fermenter ready = Place<Fermenter>("mm_prirario_fermenter", 3f);
        Fermenter brewing = Place<Fermenter>("mm_prirario_fermenter", 6f);
        Fermenter empty = Place<Fermenter>("mm_prirario_fermenter", 9f);
        ZDO zdo = brewing.m_nview.GetZDO();
        ready.AddItem(Me, Give("MeadBaseTasty"));
        // The first base brews 50 s before the second is added and then 15 s more, so one brew is
        // 65 s old and ready while the other is about 15 s old.
        EngineLoop.Run(50f);
        brewing.AddItem(Me, Give("MeadBaseTasty"));
        EngineLoop.Run(15f);
        Assert.Equal(Fermenter.Status.Ready, ready.GetStatus());

        float paused;
        using (Host.Set(MainConfig.fermenterEnabled, false))
        {
            Assert.False(Buildable("mm_prirario_fermenter"));
            // The refused base stays in the inventory, which the Held check proves.
            Assert.False(empty.AddItem(Me, Give("MeadBaseTasty")));
            Assert.Equal(Disabled, LastMessage);
            Assert.Equal(1, Held("MeadBaseTasty"));

            EngineLoop.Run(100f);
            // The elapsed brew time is stored as a float in the ZDO; -1 means nothing is stored.
            paused = zdo.GetFloat("mm_fermenter_pausedtime", -1f);
            Assert.InRange(paused, 14f, 16.5f);
            // During 100 s off, the reported fermentation time stays within a second of the stored
            // value, so the brew does not move on.
            Assert.InRange(brewing.GetFermentationTime(), paused, paused + 1.01f);
            Assert.Equal(Fermenter.Status.Fermenting, brewing.GetStatus());
            // The paused fermenter hides both its fermenting and ready models and keeps the top
            // shown.
            Assert.False(brewing.m_fermentingObject.activeSelf);
            Assert.False(brewing.m_readyObject.activeSelf);
            Assert.True(brewing.m_topObject.activeSelf);
            Assert.True(ready.m_readyObject.activeSelf);

            // A finished brew can still be tapped.
            Assert.True(ready.Interact(Me, false, false));
            Assert.Equal(6, Dropped("MeadTasty"));
            // After 1.1 s the tapped fermenter has hidden its top and ready models.
            EngineLoop.Run(1.1f);
            Assert.False(ready.m_topObject.activeSelf);
            Assert.False(ready.m_readyObject.activeSelf);
        }
        Assert.True(Buildable("mm_prirario_fermenter"));
        EngineLoop.Run(1.1f);
        // After 1.1 s switched back on, the stored paused time is cleared to -1 and the fermenting
        // model is shown again.
        Assert.Equal(-1f, zdo.GetFloat("mm_fermenter_pausedtime", -1f));
        Assert.True(brewing.m_fermentingObject.activeSelf);
        // Total brew time is now about paused plus 56 - paused plus 1.1, roughly 57 s, still under
        // 60; six more seconds bring it to about 63, so the brew resumes from the paused time and
        // the 100 s spent off add nothing.
        EngineLoop.Run(56f - paused);
        Assert.Equal(Fermenter.Status.Fermenting, brewing.GetStatus());
        EngineLoop.Run(6f);
        Assert.Equal(Fermenter.Status.Ready, brewing.GetStatus());
    }

    [Fact]
    public void CookingStationCooksByTheMultiplierAndBurnsUnlessOvercookIsOff()
    {
        Host.StartGame();
        using var multiplier = Host.Set(MainConfig.cookingStationCookTimeMultiplier, 2f);
        CookingStation station = Place<CookingStation>("mm_prirario_cookingstation", 3f);

        // Of the two meats handed over, the station takes one and one stays held.
        Assert.True(station.OnUseItem(null, Me, Give("RawMeat", 2)));
        Assert.Equal(1, Held("RawMeat"));
        // With a base of 25 s and a multiplier of 2, the meat needs 50 s; it is raw at 48 s and
        // done at 52.
        EngineLoop.Run(48f);
        Assert.Equal(("RawMeat", Status.NotDone), Slot(station, 0));
        Assert.False(Icon(station));
        EngineLoop.Run(4f);
        Assert.Equal(("CookedMeat", Status.Done), Slot(station, 0));
        Assert.True(Icon(station));
        // Fifty more seconds, 102 in total, turn the meat into burnt coal.
        EngineLoop.Run(50f);
        Assert.Equal(("Coal", Status.Burnt), Slot(station, 0));

        Assert.True(station.Interact(Me, false, false));
        Assert.Equal(1, Dropped("Coal"));
        // The slot clears and the icon goes off after 1.1 s, not at the moment the coal drops.
        EngineLoop.Run(1.1f);
        Assert.Equal(("", Status.NotDone), Slot(station, 0));
        Assert.False(Icon(station));

        using (Host.Set(MainConfig.cookingStationCanOvercook, false))
        {
            // Interact puts the held meat on the station; with overcooking off, 150 s, three times
            // the cook time, still leaves it done.
            Assert.True(station.Interact(Me, false, false));
            EngineLoop.Run(150f);
            Assert.Equal(("CookedMeat", Status.Done), Slot(station, 0));
        }
        using (Host.Set(MainConfig.cookingStationShowIcon, false))
            Assert.False(Icon(station));
    }

    [Fact]
    public void CookTimeIsScaledFromTheGameTimeEachChangeAndAppliesToFoodCooking()
    {
        Host.StartGame();
        CookingStation station = Place<CookingStation>("mm_prirario_cookingstation", 3f);
        CookingStation prefab = ZNetScene.instance.GetPrefab("mm_prirario_cookingstation").GetComponent<CookingStation>();
        float CookTime(CookingStation s) => s.m_conversion.Find(c => c.m_from.name == "RawMeat").m_cookTime;
        // The base cook time for raw meat is 25 s.
        Assert.Equal(25f, CookTime(station));

        using (Host.Set(MainConfig.cookingStationCookTimeMultiplier, 2f))
        {
            // Setting 3 after 2 gives 25 × 3 = 75, not 150, so the multiplier is applied to the
            // base each time and never on top of an earlier result; the placed station, the prefab
            // and a newly placed station all match.
            MainConfig.cookingStationCookTimeMultiplier.Value = 3f;
            Assert.Equal(75f, CookTime(station));
            Assert.Equal(75f, CookTime(prefab));
            Assert.Equal(75f, CookTime(Place<CookingStation>("mm_prirario_cookingstation", 6f)));

            station.OnUseItem(null, Me, Give("RawMeat"));
            EngineLoop.Run(30f);
            Assert.Equal(("RawMeat", Status.NotDone), Slot(station, 0));
            // After 30 s the meat is still raw against 75 s; dropping the multiplier to 1 makes
            // the cook time 25, so 1.1 s later it is done.
            MainConfig.cookingStationCookTimeMultiplier.Value = 1f;
            EngineLoop.Run(1.1f);
            Assert.Equal(("CookedMeat", Status.Done), Slot(station, 0));
        }
        // Restoring the setting gives 25 again on both the placed station and the prefab.
        Assert.Equal(25f, CookTime(station));
        Assert.Equal(25f, CookTime(prefab));

        using (Host.Set(MainConfig.cookingStationCookTimeMultiplier, 1.5f))
        {
            // In a new world, a newly placed station gets 25 × 1.5 = 37.5.
            Host.StartGame(); // a later world keeps the live cook time
            Assert.Equal(37.5f, CookTime(Place<CookingStation>("mm_prirario_cookingstation", 3f)));
        }
    }

    [Fact]
    public void AutoDropPutsDoneFoodInFrontOfItsSlotOnlyOnTheOwner()
    {
        Host.StartGame();
        using var autoDrop = Host.Set(MainConfig.cookingStationAutoPop, true);
        CookingStation station = Place<CookingStation>("mm_prirario_cookingstation", 3f);

        station.OnUseItem(null, Me, Give("RawMeat"));
        // Twenty-seven seconds pass the 25 s cook time, so the slot clears and one cooked meat
        // drops one unit in front of slot 0.
        EngineLoop.Run(27f);
        Assert.Equal(("", Status.NotDone), Slot(station, 0));
        Assert.Equal(station.m_slots[0].position + station.transform.forward, Assert.Single(Drops("CookedMeat")).transform.position);
        Assert.False(Icon(station));

        ZDO zdo = station.m_nview.GetZDO();
        // Giving the ZDO another owner makes this peer a non-owner, so the done food put in slot 1
        // must stay put and nothing more drops.
        zdo.SetOwner(zdo.GetOwner() + 1);
        station.SetSlot(1, "CookedMeat", 30f, Status.Done, false);
        EngineLoop.Run(2f);
        Assert.Equal(("CookedMeat", Status.Done), Slot(station, 1));
        Assert.Equal(1, Dropped("CookedMeat"));
        Assert.False(Icon(station));

        // Ownership comes back and, 1.1 s later, slot 1 is cleared and a second meat is dropped.
        zdo.SetOwner(ZDOMan.GetSessionID());
        EngineLoop.Run(1.1f);
        Assert.Equal(("", Status.NotDone), Slot(station, 1));
        Assert.Equal(2, Dropped("CookedMeat"));
    }

    [Fact]
    public void CookingStationOffRefusesFoodStopsCookingAndLetsCookedFoodBeTaken()
    {
        Host.StartGame();
        CookingStation station = Place<CookingStation>("mm_prirario_cookingstation", 3f);
        station.OnUseItem(null, Me, Give("RawMeat"));
        EngineLoop.Run(26f);
        station.OnUseItem(null, Me, Give("RawMeat"));
        // Slot 0 has had 36 s, past the 25 s cook time, and is done; slot 1 has had about 10 s and
        // is still raw.
        EngineLoop.Run(10f);
        float cooked = CookedTime(station, 1);

        using (Host.Set(MainConfig.cookingStationEnabled, false))
        {
            Assert.False(Buildable("mm_prirario_cookingstation"));
            // The refused meat stays held, so exactly one remains.
            Assert.False(station.OnUseItem(null, Me, Give("RawMeat")));
            Assert.Equal(Disabled, LastMessage);
            Assert.Equal(1, Held("RawMeat"));

            // A hundred seconds off leave slot 0 done rather than burnt and leave slot 1's cooked
            // time unchanged.
            EngineLoop.Run(100f);
            Assert.Equal(("CookedMeat", Status.Done), Slot(station, 0));
            Assert.Equal(("RawMeat", Status.NotDone), Slot(station, 1));
            Assert.Equal(cooked, CookedTime(station, 1));
            Assert.True(Icon(station));

            // Cooked food can still be taken while the station is off.
            Assert.True(station.Interact(Me, false, false));
            Assert.Equal(1, Dropped("CookedMeat"));
            Assert.Equal(("", Status.NotDone), Slot(station, 0));
        }
        Assert.True(Buildable("mm_prirario_cookingstation"));
        // The clock ran on while off, so the food goes on from where it stopped.
        EngineLoop.Run(1.1f);
        // After 1.1 s on, slot 1's cooked time is between the stored value and 2.1 s more.
        Assert.InRange(CookedTime(station, 1), cooked, cooked + 2.1f);
    }

    [Fact]
    public void MeadKetillTakesRangesAndVolumeFromTheSettings()
    {
        Host.StartGame();
        CraftingStation ketill = Place<CraftingStation>("mm_prirario_mead_cauldron", 3f);
        CraftingStation vanilla = Place<CraftingStation>("piece_MeadCauldron", 6f);
        // The cauldron is registered in the list of all crafting stations.
        Assert.Contains(ketill, CraftingStation.m_allStations);

        using (Host.Set(MainConfig.meadCauldronDiscoverRange, 10f))
        using (Host.Set(MainConfig.meadCauldronBuildRange, 30f))
        using (Host.Set(MainConfig.meadCauldronSoundVolume, 0.25f))
        {
            // Both the cauldron placed before the settings change and one placed after take the
            // new ranges and sound volume.
            foreach (CraftingStation placed in new[] { ketill, Place<CraftingStation>("mm_prirario_mead_cauldron", 9f) })
            {
                Assert.Equal((10f, 30f), (placed.m_discoverRange, placed.m_rangeBuild));
                Assert.Equal(0.25f, placed.GetComponentInChildren<AudioSource>(true).volume);
            }
            // The game's own cauldron keeps ranges of 4 and 20 and a volume of 1.
            Assert.Equal((4f, 20f), (vanilla.m_discoverRange, vanilla.m_rangeBuild));
            Assert.Equal(1f, vanilla.GetComponentInChildren<AudioSource>(true).volume);
        }
        // Restoring the settings puts the ranges and volume back on the placed cauldron.
        Assert.Equal((4f, 20f), (ketill.m_discoverRange, ketill.m_rangeBuild));
        Assert.Equal(1f, ketill.GetComponentInChildren<AudioSource>(true).volume);
    }

    [Fact]
    public void MeadKetillOffCannotBeUsedWhileTheGamesKetillCan()
    {
        Host.StartGame();
        CraftingStation ketill = Place<CraftingStation>("mm_prirario_mead_cauldron", 3f);
        CraftingStation vanilla = Place<CraftingStation>("piece_MeadCauldron", 6f);

        using (Host.Set(MainConfig.meadCauldronEnabled, false))
        {
            Assert.False(Buildable("mm_prirario_mead_cauldron"));
            // With no message requested, the disabled cauldron refuses silently; with a message
            // requested, it shows the disabled text.
            Assert.False(ketill.CheckUsable(Me, false));
            Assert.Empty(MessageHud.instance.m_shownMessages);
            Assert.False(ketill.CheckUsable(Me, true));
            Assert.Equal(Disabled, LastMessage);
            // The game's own cauldron is still usable while this one is off.
            Assert.True(vanilla.CheckUsable(Me, true));
        }
        Assert.True(Buildable("mm_prirario_mead_cauldron"));
        Assert.True(ketill.CheckUsable(Me, true));
    }
}
