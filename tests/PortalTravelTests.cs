/*
 * Checks the HD portal plug-in's quick travel and its floating portal name labels by driving a
 * hosted game one frame at a time. Each test starts a new world through Host, places portals and
 * walls, steps EngineLoop in 0.05 s frames through Until, and checks the elapsed time with About.
 * The travel tests pair two portals and unload the far zone, so arrival waits on the objects there
 * being loaded again. The label tests set up a third-person view with a solid carried item and
 * read the label's TextMesh renderers. Settings are changed with Host.Set inside using blocks, so
 * each change lasts only for its block.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace FenneFen.Tests;

public class PortalTravelTests
{
    /// <summary>
    /// HD is the plug-in's portal prefab. Wall is a placeable piece that serves as extra load
    /// around the exit and also as a sight blocker for the labels.
    /// </summary>
    private const string HD = "mm_prirario_portal", Wall = "mm_prirario_stone_wall";
    /// <summary>
    /// Exit is one unit in front of the far portal, (100, 0, 101), which is where the traveller
    /// lands; tests compare positions to it exactly.
    /// </summary>
    private static readonly Vector3 Near = new(0f, 0f, 5f), Far = new(100f, 0f, 100f), Exit = Far + Vector3.forward;

    private static Player Me => Player.m_localPlayer;
    /// <summary>
    /// An alpha of 1 means the loading screen is fully black, and 0 means it is fully clear.
    /// </summary>
    private static float Screen => Hud.instance.m_loadingScreen.alpha;
    private static string LastMessage => MessageHud.instance.m_shownMessages.LastOrDefault();

    private static TeleportWorld Portal(string prefab, Vector3 pos, string tag)
    {
        // Portals with the same tag are linked to each other, so the tag set here is what pairs
        // them.
        TeleportWorld portal = Host.Place(prefab, pos).GetComponent<TeleportWorld>();
        portal.SetText(tag);
        return portal;
    }

    /// <summary>A new world with two paired portals; the far one's zone is unloaded with more pieces around it.</summary>
    private static TeleportWorld Pair(string prefab = HD)
    {
        Host.StartGame();
        TeleportWorld a = Portal(prefab, Near, "t");
        Portal(prefab, Far, "t");
        // Ten walls go 3, 6, …, 30 units east of the far portal, all inside the 40-unit unload
        // radius. This leaves the exit with 11 objects to load: the portal and ten walls.
        for (int i = 1; i <= 10; i++) Host.Place(Wall, Far + Vector3.right * 3f * i);
        // These 1.5 s let the placed objects register before their area is unloaded.
        EngineLoop.Run(1.5f);
        ZNetScene.instance.UnloadArea(Far, 40f);
        return a;
    }

    /// <summary>Runs 0.05 s frames until the condition holds (at most max seconds); returns the seconds it took.</summary>
    private static float Until(Func<bool> done, float max = 12f, Action<float> each = null)
    {
        int frames = 0;
        // The condition is checked before each frame, so a condition that already holds returns 0.
        // With the default max of 12 s, at most 240 frames run.
        while (!done() && frames * 0.05f < max)
        {
            // each receives the elapsed time before the frame is stepped: 0, 0.05, 0.1 and so on.
            each?.Invoke(frames * 0.05f);
            EngineLoop.Frame(0.05f);
            frames++;
        }
        // The result is the number of frames stepped times 0.05. For example, a condition that
        // first holds after five frames returns 0.25.
        return frames * 0.05f;
    }

    /// <summary>Times are in whole frames; float clocks may put a step one frame either way.</summary>
    private static void About(float expected, float actual) => Assert.InRange(actual, expected - 0.06f, expected + 0.06f);

    /// <summary>The plug-in looks for the other plug-in once, as plug-ins load once per process; this starts a new look-up.</summary>
    private static void ResetPluginLookup() =>
        typeof(PortalQuickTeleport).GetField("_quickTeleportInstalled", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

    [Fact]
    public void FastTeleportMovesWhenBlackAndArrivesOnceTheDestinationHasSettled()
    {
        TeleportWorld a = Pair();
        a.Teleport(Me);
        // The move comes after five frames, and the screen is already black when it does, as the
        // next line checks.
        About(0.25f, Until(() => Me.transform.position == Exit));
        Assert.Equal(1f, Screen);
        // The network reference position moves with the player, so zones around the exit are the
        // ones loaded.
        Assert.True(ZNet.instance.GetReferencePosition() == Exit);
        Assert.True(Me.m_nview.GetZDO().GetPosition() == Exit);

        // The portal and ten walls load at 4 a frame (3 frames), then stay unchanged for the 0.5 s safety delay.
        About(0.65f, Until(() => !Me.IsTeleporting()));
        // 11 objects are in view: the far portal plus the ten walls.
        Assert.Equal(11, ZNetScene.instance.m_tempCurrentObjects.Count);
        // Once arrival completes, the screen fades back in over five frames.
        About(0.25f, Until(() => Screen == 0f));
        Assert.Empty(EngineLoop.Exceptions);
    }

    // An object appears every 0.3 s near the exit; each restarts the 0.5 s safety delay (the last of 2 s at
    // 1.8 s gives 2.35 s), and objects that keep appearing are cut off at the game's 8 s.
    [Theory]
    [InlineData(2f, 2.35f)]
    [InlineData(20f, 8f)]
    public void ObjectsStillAppearingHoldArrivalBackButNeverPastEightSeconds(float appearing, float arrival)
    {
        TeleportWorld a = Pair();
        a.Teleport(Me);
        // Each new object is created from the Wall prefab's hash. added counts the objects made so
        // far and offsets each one a further unit behind the far portal.
        int hash = Wall.GetStableHashCode(), added = 0;
        float took = Until(() => !Me.IsTeleporting(), each: t =>
        {
            // One object is created when t reaches 0, 0.3, 0.6 and so on. Creation stops once t
            // reaches appearing, so with 2 s the last one comes at 1.8 s.
            if (t >= 0.3f * added && t < appearing) ZDOMan.instance.CreateNewZDO(Far - Vector3.forward * (2f + added++), hash);
        });
        About(arrival, took);
    }

    /// <summary>
    /// These are the four cases in which travel must fall back to the game's own timing.
    /// </summary>
    public enum Slow { SettingOff, GamePortals, OtherPlugin, OtherPlayer }

    // The game's own timing: moved after 2 s, arrived after 8 s, with the game's 1 s fade.
    [Theory]
    [InlineData(Slow.SettingOff)]
    [InlineData(Slow.GamePortals)]
    [InlineData(Slow.OtherPlugin)]
    [InlineData(Slow.OtherPlayer)]
    public void OtherwiseTravelTakesTheGamesOwnTime(Slow slow)
    {
        // GamePortals uses the game's own wooden portal instead of the plug-in's prefab.
        TeleportWorld a = Pair(slow == Slow.GamePortals ? "portal_wood" : HD);
        Player traveller = Me;
        if (slow == Slow.OtherPlayer)
        {
            var other = new GameObject("Other");
            other.AddComponent<ZNetView>();
            Player me = Me;
            traveller = other.AddComponent<Player>();
            // The local player is set back to the original after the new Player is added, so the
            // traveller is some other player.
            Player.m_localPlayer = me;
        }
        // The plug-in's own entry is registered under the other plug-in's GUID, so the look-up
        // finds it installed.
        if (slow == Slow.OtherPlugin) Chainloader.PluginInfos["elg.QuickTeleport"] = Chainloader.PluginInfos[FenneFenMod.PluginGUID];
        ResetPluginLookup();
        try
        {
            // Quick teleport is on in every case except SettingOff.
            using (Host.Set(MainConfig.portalQuickTeleport, slow != Slow.SettingOff))
            {
                a.Teleport(traveller);
                float moved = Until(() => traveller.transform.position == Exit);
                About(2f, moved);
                // The 8 s is counted from the start of the teleport: the time to be moved plus the
                // rest of the wait.
                About(8f, moved + Until(() => !traveller.IsTeleporting()));
                // A different player's travel leaves the local loading screen clear.
                Assert.Equal(slow == Slow.OtherPlayer ? 0f : 1f, Screen);
                if (slow != Slow.OtherPlayer) About(1f, Until(() => Screen == 0f));
            }
        }
        finally
        {
            // The fake entry is removed and the look-up reset, even when an assertion fails, so
            // later tests see no other plug-in.
            Chainloader.PluginInfos.Remove("elg.QuickTeleport");
            ResetPluginLookup();
        }
    }

    private static TeleportWorld Labelled(string tag)
    {
        Host.StartGame();
        // A third-person camera behind the player, whose carried item (a solid collider) is in the line of sight.
        Camera.main.transform.position = new Vector3(0f, 2f, -4f);
        var carried = new GameObject("carried");
        carried.transform.SetParent(Me.transform, false);
        carried.AddComponent<Collider>().size = new Vector3(1f, 4f, 1f);
        TeleportWorld portal = Portal(HD, Near, tag);
        // These 0.6 s let the label appear and take its position before the test checks it.
        EngineLoop.Run(0.6f);
        return portal;
    }

    /// <summary>
    /// Shown is true only when every label mesh renders. A portal with no TextMesh at all also
    /// counts as shown, because All holds on an empty set.
    /// </summary>
    private static bool Shown(TeleportWorld p) => p.GetComponentsInChildren<TextMesh>().All(t => t.GetComponent<MeshRenderer>().enabled);

    [Fact]
    public void AnHdPortalShowsItsTagAboveItsModelFacingTheCamera()
    {
        // The colour tag is stripped, so every mesh reads plain "Home".
        TeleportWorld p = Labelled("<color=red>Home</color>");
        Transform label = p.transform.Find("PortalNameLabel");
        TextMesh[] meshes = label.GetComponentsInChildren<TextMesh>();
        // The label is made of four outline copies followed by the front text, in that order.
        Assert.Equal(new[] { "Outline", "Outline", "Outline", "Outline", "Text" }, meshes.Select(m => m.name));
        Assert.All(meshes, m => Assert.Equal("Home", m.text));
        Assert.True(Shown(p));
        Assert.Equal(4.6f, label.localPosition.y, 3);
        Vector3 view = (label.position - Camera.main.transform.position).normalized;
        // The label's forward direction lies along the camera-to-label line, within 0.001.
        Assert.True(Vector3.Distance(view, label.forward) < 0.001f);
        Assert.Equal("LegacyRuntime.ttf", meshes[4].font.name);
        Assert.Empty(Portal("portal_wood", Far, "Home").GetComponentsInChildren<TextMesh>());
    }

    [Theory]
    [InlineData("untagged", false)]
    [InlineData("far", false)]
    [InlineData("far, no limit", true)]
    [InlineData("wall", false)]
    [InlineData("wall, no sight needed", true)]
    [InlineData("names off", false)]
    public void LabelsHideWhenUntaggedOutOfRangeBehindAWallOrSwitchedOff(string setup, bool shown)
    {
        TeleportWorld p = Labelled(setup == "untagged" ? "" : "Home");
        // Standing at z = -40 puts the player 45 units from the portal, past the 30-unit limit. A
        // distance of 0 means no limit.
        if (setup.StartsWith("far")) Me.transform.position = new Vector3(0f, 0f, -40f);
        // The wall at z = 2 lies between the camera and the portal.
        if (setup.StartsWith("wall")) Host.Place(Wall, new Vector3(0f, 0f, 2f));
        using (Host.Set(MainConfig.portalNameDistance, setup == "far, no limit" ? 0f : 30f))
        using (Host.Set(MainConfig.portalNamesNeedSight, setup != "wall, no sight needed"))
        using (Host.Set(MainConfig.portalShowNames, setup != "names off"))
        {
            // One frame is enough for the label to follow the settings.
            EngineLoop.Frame();
            Assert.Equal(shown, Shown(p));
        }
    }

    private static void Press()
    {
        // The key is held for exactly one frame, so each call counts as a single press.
        Input.SetKey(KeyCode.PageUp, true);
        EngineLoop.Frame();
        Input.SetKey(KeyCode.PageUp, false);
    }

    [Fact]
    public void TheToggleKeyHidesAndShowsAllLabelsUnlessTheKeyboardIsTyping()
    {
        TeleportWorld p = Labelled("Home");
        Press();
        Assert.Equal("Portal names hidden", LastMessage);
        Assert.False(Shown(p));

        // Chat focus, a visible console and an open text input each count as typing, so each of
        // these presses must be ignored.
        Chat.instance.m_hasFocus = true;
        Press();
        Chat.instance.m_hasFocus = false;
        Console.m_visible = true;
        Press();
        Console.m_visible = false;
        TextInput.instance.RequestText(null, "", 10);
        Press();
        TextInput.instance.OnEnter("");
        // Only the first press showed a message, so none of the three presses while typing toggled
        // the labels.
        Assert.Single(MessageHud.instance.m_shownMessages);
        Assert.False(Shown(p));

        Press();
        Assert.Equal("Portal names shown", LastMessage);
        Assert.True(Shown(p));
    }
}
