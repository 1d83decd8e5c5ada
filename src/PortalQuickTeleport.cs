using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace FenneFen;

// Shortens the wait when the local player travels through a Prirario Portal: the move happens
// as soon as the screen is black, the fade uses the configured time, and the arrival area
// counts as ready once its loaded object set has stayed unchanged for the safety delay.
// Client-only: no RPC or ZDO layout changes.
internal static class PortalQuickTeleport
{
    private const float VanillaWindow = 8f;   // vanilla teleport wait
    private const float MinFadeTime = 0.01f;  // lower bound for the fade setting

    // Another plugin covering the same wait; when it is installed this feature stays off.
    private const string QuickTeleportGuid = "elg.QuickTeleport";

    private sealed class Session
    {
        public Player Player;
        public float StartTime;
        public float Elapsed;
        public bool Moved;
        public bool JustMoved;
        public bool ReadyObserved;
        public float StableSince;
        public int ObjectCount;
        public int ObjectHash;
    }

    private static bool Enabled
        => MainConfig.portalQuickTeleport.Value && !QuickTeleportInstalled;

    private static bool QuickTeleportInstalled
    {
        get
        {
            // Plugin presence is looked up once and cached for the rest of the session.
            bool value = _quickTeleportInstalled ?? Chainloader.PluginInfos.ContainsKey(QuickTeleportGuid);
            _quickTeleportInstalled = value;
            return value;
        }
    }

    private static float FadeTime
        => Mathf.Max(MinFadeTime, MainConfig.portalFadeTime.Value);

    private static float SafetyDelay
        => Mathf.Max(0f, MainConfig.portalLoadSafetyDelay.Value);

    private static Session _session;
    private static Session _updating;
    private static Player _fadingInPlayer;
    private static bool? _quickTeleportInstalled;

    // Starts a session when the local player has just begun teleporting through a Prirario
    // portal and was not already teleporting before.
    internal static void OnPortalTeleport(TeleportWorld portal, Player player, bool wasTeleporting)
    {
        // Only a fresh teleport of the local player starts a session; an ongoing one keeps its
        // current state.
        if (!Enabled || player == null || player != Player.m_localPlayer || wasTeleporting
            || !player.IsTeleporting())
        {
            return;
        }

        if (Utils.GetPrefabName(portal.gameObject) != "mm_prirario_portal") { return; }

        _session = new Session { Player = player, StartTime = Time.time };
        _fadingInPlayer = null;
    }

    // Prefix on Player.UpdateTeleport: holds the timer at zero until the screen is black, then
    // raises it to the vanilla window so the move happens right away.
    internal static void OnUpdateTeleportPrefix(Player player, ref float dt)
    {
        Session session = _session;
        if (session == null || session.Player != player) { return; }

        // A session whose teleport has ended or whose feature was switched off is dropped here.
        if (!Enabled || !player.m_teleporting) { _session = null; return; }

        session.Elapsed = Time.time - session.StartTime;

        if (!session.Moved)
        {
            // Holding the timer at zero keeps vanilla from moving the player before the screen is
            // black.
            if (!IsScreenBlack()) { player.m_teleportTimer = 0f; dt = 0f; return; }

            // Max keeps a timer already past the window.
            player.m_teleportTimer = Mathf.Max(player.m_teleportTimer, VanillaWindow);
            session.Moved = true;
            session.JustMoved = true;
        }

        // The postfix and the area-ready check read this, and only during this UpdateTeleport
        // call.
        _updating = session;
    }

    // Postfix on Player.UpdateTeleport: announces the new position once after the move, and
    // hands over to the fade-in when the teleport ends.
    internal static void OnUpdateTeleportPostfix(Player player)
    {
        Session session = _updating;
        _updating = null;
        if (session == null || session.Player != player) { return; }

        if (session.JustMoved)
        {
            session.JustMoved = false;
            AnnouncePosition(player);
        }

        if (!player.m_teleporting)
        {
            _session = null;
            _fadingInPlayer = player; // keep the inbound fade short after m_teleporting clears
        }
    }

    /// <summary>
    /// Clears the per-call session even when UpdateTeleport throws, so a stale session never leaks
    /// into later calls.
    /// </summary>
    internal static void OnUpdateTeleportFinalizer() => _updating = null;

    // Postfix on ZNetScene.IsAreaReady during a session: ready only once the loaded object set
    // has stayed unchanged for the safety delay, or the vanilla window has passed.
    internal static void OnIsAreaReady(ZNetScene scene, ref bool result)
    {
        Session session = _updating;
        if (session == null || !session.Moved) { return; }

        // Any not-ready frame restarts the stability timer.
        if (!result) { session.ReadyObserved = false; return; }

        GetObjectSet(scene.m_tempCurrentObjects, out int count, out int hash);

        // A change in count or hash restarts the stability timer, e.g. with a delay of 1 s,
        // readiness needs 1 s with no change after the last one.
        if (!session.ReadyObserved || count != session.ObjectCount || hash != session.ObjectHash)
        {
            session.ReadyObserved = true;
            session.ObjectCount = count;
            session.ObjectHash = hash;
            session.StableSince = session.Elapsed;
        }

        // The vanilla window is a hard cap, so a set that keeps changing can't delay arrival past
        // 8 s.
        result = session.Elapsed >= VanillaWindow || session.Elapsed - session.StableSince >= SafetyDelay;
    }

    // Postfix on Hud.GetFadeDuration: uses the configured fade time during a session and
    // while the loading screen is still fading out afterwards.
    internal static void OnGetFadeDuration(Player player, ref float result)
    {
        if (player == null || !Enabled) { return; }

        // The configured fade is clamped to at least 0.01 s.
        if (_session != null && _session.Player == player) { result = FadeTime; return; }

        if (_fadingInPlayer == player)
        {
            if (Hud.instance != null && Hud.instance.m_loadingScreen != null
                && Hud.instance.m_loadingScreen.alpha > 0f)
            {
                result = FadeTime;
                return;
            }

            // Once the loading screen is fully transparent, the short fade is no longer applied to
            // this player.
            _fadingInPlayer = null; // screen is already up
        }
    }

    private static bool IsScreenBlack()
        => Hud.instance == null || Hud.instance.m_loadingScreen == null
            || Hud.instance.m_loadingScreen.alpha >= 0.999f;

    // Moves the network reference position and the player's ZDO to the new location at once.
    private static void AnnouncePosition(Player player)
    {
        ZNet zn = ZNet.instance;
        if (zn == null) { return; }

        Vector3 pos = player.transform.position;
        zn.SetReferencePosition(pos);
        // Setting the timer presumably moves the next periodic send up, so the new position goes
        // out early.
        zn.m_periodicSendTimer = 2f;
        player.m_nview.GetZDO()?.SetPosition(pos);
    }

    private static void GetObjectSet(List<ZDO> objects, out int count, out int hash)
    {
        count = objects.Count;
        hash = 0;
        foreach (ZDO zdo in objects)
        {
            int value = zdo.m_uid.GetHashCode();
            // Each id is rotated by its own low four bits before the XOR, so the hash is the same
            // whatever the list order.
            hash ^= (value << (value & 15)) | (int)((uint)value >> (32 - (value & 15)));
        }
    }
}
