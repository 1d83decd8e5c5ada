/*
 * Checks the portal prefab called HD here against the game's own portals, covering pairing and
 * travel, the enable and item settings, hum volume, map pins and the key that renames both portals
 * of a linked pair. Pair starts a world, places two portals with the tag "old" near and far, and
 * runs 1.5 s of frames so the game links them. Links are read from each portal's ZDO connection,
 * which stays readable for a portal in an unloaded zone. Input.SetKey stands in for the held key,
 * and TextInput.OnEnter gives the answer to the rename prompt.
 */
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace FenneFen.Tests;

public class PortalTests
{
    private const string HD = "mm_prirario_portal";
    /// <summary>
    /// Travel through a pair leaves the player at Far plus one unit forward.
    /// </summary>
    private static readonly Vector3 Near = new(0f, 0f, 5f), Far = new(100f, 0f, 100f);

    private static Player Me => Player.m_localPlayer;
    private static string LastMessage => MessageHud.instance.m_shownMessages.LastOrDefault();
    private static ZDO Zdo(TeleportWorld p) => p.m_nview.GetZDO();
    /// <summary>
    /// Reads the portal connection stored on the ZDO, which is ZDOID.None for an unlinked portal.
    /// </summary>
    private static ZDOID Link(ZDO z) => z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
    /// <summary>
    /// Sorted names let pin lists be compared regardless of pin order.
    /// </summary>
    private static string[] PinNames => Minimap.instance.m_pins.Select(p => p.m_name).OrderBy(n => n).ToArray();

    private static TeleportWorld Portal(string prefab, Vector3 pos, string tag)
    {
        TeleportWorld portal = Host.Place(prefab, pos).GetComponent<TeleportWorld>();
        // A null tag leaves the portal untagged.
        if (tag != null) portal.SetText(tag);
        return portal;
    }

    /// <summary>Starts a world with two portals given the same tag and lets the game pair them.</summary>
    private static (TeleportWorld, TeleportWorld) Pair(string prefab = HD, string partnerPrefab = HD)
    {
        Host.StartGame();
        TeleportWorld a = Portal(prefab, Near, "old"), b = Portal(partnerPrefab, Far, "old");
        // 1.5 s lets the game link the two portals with the same tag.
        EngineLoop.Run(1.5f);
        return (a, b);
    }

    [Fact]
    public void PairedPortalsCarryThePlayerButOreOnlyWhenAllItemsAreAllowed()
    {
        var (a, b) = Pair();
        Assert.Equal(Zdo(b).m_uid, Link(Zdo(a)));
        Assert.Equal(Zdo(a).m_uid, Link(Zdo(b)));

        // Adds a copy of copper ore's item data, which makes the first teleport attempt fail.
        Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("CopperOre").GetComponent<ItemDrop>().m_itemData.Clone());
        a.Teleport(Me);
        Assert.False(Me.IsTeleporting());
        Assert.Equal("You can't teleport with these items", LastMessage);

        using (Host.Set(MainConfig.portalAllowAllItems, true))
        {
            // The setting is applied to the prefab as well as to placed portals.
            Assert.True(PrefabManager.Instance.GetPrefab(HD).GetComponent<TeleportWorld>().m_allowAllItems);
            a.Teleport(Me);
            EngineLoop.Run(10f);
        }
        // Restoring the setting clears the flag on the placed portal.
        Assert.False(a.m_allowAllItems);
        Assert.True(Me.transform.position == Far + Vector3.forward);
        Assert.Empty(EngineLoop.Exceptions);
    }

    [Fact]
    public void DisabledPortalsLeaveTheBuildListAndSendNobodyButKeepTheirLinks()
    {
        var (a, b) = Pair();
        using (Host.Set(MainConfig.portalsEnabled, false))
        {
            Assert.DoesNotContain(Me.GetBuildPieces(), p => p.name == HD);
            // While disabled, the portal reports no target and the player stays at the origin with
            // the disabled message, yet the partner keeps its tag and the link is still there once
            // the portals are switched back on.
            Assert.False(a.TargetFound());
            a.Teleport(Me);
            EngineLoop.Run(3f);
            Assert.False(Me.IsTeleporting());
            Assert.True(Me.transform.position == Vector3.zero);
            Assert.Equal("This portal is disabled.", LastMessage);
            Assert.Equal("old", b.GetText());
        }
        Assert.Contains(Me.GetBuildPieces(), p => p.name == HD);
        Assert.True(a.TargetFound());
        Assert.Equal(Zdo(b).m_uid, Link(Zdo(a)));
    }

    // A game portal linked to an HD portal in an unloaded zone finds no target either; a pair of
    // game portals keeps working.
    [Theory]
    [InlineData(HD, false)]
    [InlineData("portal_wood", true)]
    public void WhileDisabledAGamePortalTravelsOnlyWhenNotLinkedToAnHdPortal(string partner, bool travels)
    {
        var (a, b) = Pair("portal_wood", partner);
        // Unloading Far leaves the partner present only as a ZDO.
        ZNetScene.instance.UnloadArea(Far, 10f);
        using (Host.Set(MainConfig.portalsEnabled, false))
        {
            // Linked to an HD partner, the game portal has no target and does not teleport; linked
            // to another game portal, it does. Either way no message is shown.
            Assert.Equal(travels, a.TargetFound());
            a.Teleport(Me);
            Assert.Equal(travels, Me.IsTeleporting());
            Assert.Null(LastMessage);
        }
    }

    [Fact]
    public void SoundSettingsMuteAndScaleTheHumOnPrefabAndPlacedPortals()
    {
        Host.StartGame();
        TeleportWorld placed = Portal(HD, Near, null);
        GameObject prefab = PrefabManager.Instance.GetPrefab(HD);
        using (Host.Set(MainConfig.portalSoundEnabled, false))
        using (Host.Set(MainConfig.portalSoundVolume, 0.5f))
        {
            // One frame lets the placed portal pick up the new sound settings.
            EngineLoop.Frame();
            foreach (GameObject go in new[] { prefab, placed.gameObject })
            {
                Assert.True(go.GetComponentInChildren<AudioSource>(true).mute);
                // A volume of 0.5 on a base of 0.8 gives 0.4, both on the EffectFade and on the
                // placed portal's audio source.
                Assert.Equal(0.4f, go.GetComponentInChildren<EffectFade>(true).m_baseVolume, 4);
            }
            Assert.Equal(0.4f, placed.GetComponentInChildren<AudioSource>().volume, 4);
        }
        Assert.False(placed.GetComponentInChildren<AudioSource>().mute);
        // After the settings are restored, the placed portal is unmuted and back at its base of
        // 0.8.
        Assert.Equal(0.8f, placed.GetComponentInChildren<EffectFade>().m_baseVolume, 4);
    }

    // The base volume is taken once, so settings never compound; a portal without EffectFade
    // gets the volume on its audio source.
    [Fact]
    public void VolumeScalesTheFirstBaseSeenAndFallsBackToTheAudioSource()
    {
        Host.StartGame();
        TeleportWorld placed = Portal(HD, Near, null);
        EffectFade fade = placed.GetComponentInChildren<EffectFade>();
        using (Host.Set(MainConfig.portalSoundVolume, 0.5f))
        {
            EngineLoop.Frame();
            MainConfig.portalSoundVolume.Value = 0.25f;
            // 0.25 is applied to the first base of 0.8, giving 0.2, and not to the 0.4 set just
            // before, which would give 0.1.
            Assert.Equal(0.2f, fade.m_baseVolume, 4);
            Object.Destroy(fade);
            MainConfig.portalSoundVolume.Value = 0.75f;
            // Without an EffectFade, 0.75 × 0.8 = 0.6 lands on the audio source.
            Assert.Equal(0.6f, placed.GetComponentInChildren<AudioSource>().volume, 4);
        }
    }

    [Fact]
    public void MapPinsFollowTheTagsOfHdPortalsLoadedOrNot()
    {
        Host.StartGame();
        TeleportWorld a = Portal(HD, Far, "<color=red>Home</color>"), b = Portal(HD, Near, null);
        Portal("portal_wood", new Vector3(50f, 0f, 50f), "game");
        EngineLoop.Run(3.5f);
        // The coloured tag becomes the plain pin name "Home", the untagged HD portal gets
        // "Portal", and the game portal gets no pin.
        Assert.Equal(new[] { "Home", "Portal" }, PinNames);

        a.SetText("Away");
        ZDOID renamed = Zdo(a).m_uid;
        // Renaming, then unloading the far portal and destroying the near one, leaves one pin,
        // "Away", at Far, even though no object exists for that ZDO.
        ZNetScene.instance.UnloadArea(Far, 1f);
        ZNetScene.instance.Destroy(b.gameObject);
        EngineLoop.Run(3.5f);
        Assert.Null(ZNetScene.instance.FindInstance(renamed));
        Assert.Equal(new[] { "Away" }, PinNames);
        Assert.True(Minimap.instance.m_pins[0].m_pos == Far);

        using (Host.Set(MainConfig.portalShowPins, false))
        {
            EngineLoop.Run(3.5f);
            // Turning pins off removes every portal pin.
            Assert.Empty(PinNames);
            Assert.Empty(EngineLoop.Exceptions);
        }
    }

    [Fact]
    public void TagBothKeyRenamesThisPortalAndItsPartnerWhichPairAgain()
    {
        var (a, b) = Pair();
        Input.SetKey(KeyCode.LeftAlt, true);
        // With LeftAlt held, the hover of a linked HD portal ends with the extra prompt line.
        Assert.EndsWith("\n[LeftAlt + E] Tag both portals", a.GetHoverText().RemoveRichTextTags());
        Assert.True(a.Interact(Me, false, false));
        Assert.Equal("Tag both portals", Localization.instance.Localize(TextInput.instance.m_topic));
        TextInput.instance.OnEnter("new");
        Input.SetKey(KeyCode.LeftAlt, false);

        Assert.Equal("new", a.GetText());
        Assert.Equal("new", b.GetText());
        EngineLoop.Run(1.5f);
        // Both portals take the new tag and, after 1.5 s, are linked to each other again.
        Assert.Equal(Zdo(b).m_uid, Link(Zdo(a)));
        Assert.Equal(Zdo(a).m_uid, Link(Zdo(b)));
    }

    [Fact]
    public void APartnerInAnUnloadedZoneIsRetaggedOnItsZdoAndAGoneOneIsReported()
    {
        var (a, b) = Pair();
        ZDO far = Zdo(b);
        ZNetScene.instance.UnloadArea(Far, 10f);
        Input.SetKey(KeyCode.LeftAlt, true);
        a.Interact(Me, false, false);
        TextInput.instance.OnEnter("far");
        // The rename is written straight to the unloaded partner's ZDO, along with the local
        // user's platform ID as tag author, and its link is cleared until the pair links again.
        Assert.Equal("far", far.GetString(ZDOVars.s_tag));
        Assert.Equal(Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString(), far.GetString(ZDOVars.s_tagauthor));
        Assert.True(Link(far).IsNone());
        Assert.Null(LastMessage);
        EngineLoop.Run(1.5f);
        Assert.Equal(far.m_uid, Link(Zdo(a)));
        // Loading the ZDO as an object shows the tag set while it was unloaded.
        GameObject loaded = ZNetScene.instance.CreateObject(far);
        Assert.Equal("far", loaded.GetComponent<TeleportWorld>().GetText());

        ZNetScene.instance.Destroy(loaded);
        a.Interact(Me, false, false);
        TextInput.instance.OnEnter("alone");
        Input.SetKey(KeyCode.LeftAlt, false);
        Assert.Equal("alone", a.GetText());
        // With the partner destroyed, only this portal is renamed and the message says so.
        Assert.Equal("The connected portal could not be found, only this portal was renamed.", LastMessage);
    }

    // Without the held key, on an unlinked or game portal, or with the key set to None, the
    // game's own rename runs on this portal only; the hover's extra line is on linked HD portals.
    [Theory]
    [InlineData(HD, true, false, false, true)]
    [InlineData(HD, false, true, false, false)]
    [InlineData("portal_wood", true, true, false, false)]
    [InlineData(HD, true, true, true, false)]
    public void OtherwiseTheGamesOwnRenameRuns(string prefab, bool linked, bool hold, bool keyNone, bool hoverLine)
    {
        // Each row sets the prefab, whether the pair stays linked, whether LeftAlt is held, and
        // whether the key setting is empty; only a linked HD portal with the key set shows the
        // hover line, and whether the key is held does not matter for that.
        var (a, b) = Pair(prefab, prefab);
        // Clearing the connection on both ZDOs unlinks the pair.
        if (!linked) Zdo(b).UpdateConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
        if (!linked) Zdo(a).UpdateConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
        using (Host.Set(MainConfig.portalTagBothKey, keyNone ? KeyboardShortcut.Empty : MainConfig.portalTagBothKey.Value))
        {
            Input.SetKey(KeyCode.LeftAlt, hold);
            Assert.Equal(hoverLine, a.GetHoverText().Contains("Tag both portals"));
            a.Interact(Me, false, false);
            // The prompt is the game's own tag topic, and only this portal is renamed.
            Assert.Equal("$piece_portal_tag", TextInput.instance.m_topic);
            TextInput.instance.OnEnter("solo");
            Input.SetKey(KeyCode.LeftAlt, false);
        }
        Assert.Equal("solo", a.GetText());
        Assert.Equal("old", b.GetText());
    }

    [Fact]
    public void InsideAWardWithoutAccessNothingIsRenamed()
    {
        var (a, b) = Pair();
        // A ward next to the near portal denies this player access.
        Host.Place("guard_stone", Near + Vector3.right);
        Input.SetKey(KeyCode.LeftAlt, true);
        // Interact still returns true but shows the access message, opens no text input, and
        // renames neither portal.
        Assert.True(a.Interact(Me, false, false));
        Input.SetKey(KeyCode.LeftAlt, false);
        Assert.Equal("You don't have access", LastMessage);
        Assert.False(TextInput.IsVisible());
        Assert.Equal("old", a.GetText());
        Assert.Equal("old", b.GetText());
    }
}
