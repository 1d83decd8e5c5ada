using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FenneFen;

// Runtime settings for the portal: enabled, sound on/off and volume, and allow-all-items,
// applied and re-applied live by PortalSettings.RefreshAll().
internal static class PortalSettings
{
    private const string TokenDisabled = "$msg_prirario_portal_disabled";

    /// <summary>
    /// Stable hash, so it matches ZDO prefab hashes across sessions and machines.
    /// </summary>
    private static readonly int PortalHash = "mm_prirario_portal".GetStableHashCode();

    // Volume of the first audio source seen, so the volume setting scales the authored sound
    // instead of overwriting it. Negative = not captured yet.
    private static float _humBaseVolume = -1f;

    private static bool IsPrirarioPortal(TeleportWorld portal)
        => portal != null && Utils.GetPrefabName(portal.gameObject) == "mm_prirario_portal";

    private static bool IsDisabled(TeleportWorld portal)
        => !MainConfig.portalsEnabled.Value && IsPrirarioPortal(portal);

    // Postfix on the target search: while portals are disabled, Prirario portals and portals
    // linked to one report no target.
    internal static void OnTargetFound(TeleportWorld portal, ref bool result)
    {
        // Only a found target can be vetoed, and an enabled setting never changes anything.
        if (!result || MainConfig.portalsEnabled.Value) { return; }

        if (IsPrirarioPortal(portal) || LinksToPrirarioPortal(portal))
        {
            result = false;
        }
    }

    // True when the partner this portal links to is a Prirario portal, so the toggle also
    // covers pairs made with another portal prefab.
    private static bool LinksToPrirarioPortal(TeleportWorld portal)
    {
        ZDO zdo = portal.m_nview != null ? portal.m_nview.GetZDO() : null;
        if (zdo == null) { return false; }

        // The partner may be in an unloaded zone, so its ZDO prefab hash is checked instead of a
        // loaded instance.
        ZDO partner = ZDOMan.instance.GetZDO(zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        return partner != null && partner.GetPrefab() == PortalHash;
    }

    // Prefix on TeleportWorld.Teleport: a disabled portal shows a message and does nothing.
    internal static bool OnTeleport(TeleportWorld portal, Player player)
    {
        if (!IsDisabled(portal)) { return true; }

        player?.Message(MessageHud.MessageType.Center, TokenDisabled);
        return false;
    }

    // Applies the settings to the prefab first, then to every loaded Prirario portal.
    public static void RefreshAll()
    {
        GameObject root = PrefabManager.Instance.GetPrefab("mm_prirario_portal");
        // Enabled is set only on the prefab's Piece, which decides whether new portals can be
        // built; placed portals are covered by the target and teleport patches.
        ApplyEnabled(root);
        ApplySound(root);
        ApplyAllowAllItems(root);

        foreach (TeleportWorld portal in Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
        {
            if (!IsPrirarioPortal(portal)) { continue; }
            ApplySound(portal.gameObject);
            ApplyAllowAllItems(portal.gameObject);
        }

        // Refresh the build menu so the piece appears or disappears right away.
        Player.m_localPlayer?.UpdateAvailablePiecesList();
    }

    public static void ApplyAllowAllItems(GameObject root)
    {
        TeleportWorld portal = root != null ? root.GetComponent<TeleportWorld>() : null;
        if (portal != null) { portal.m_allowAllItems = MainConfig.portalAllowAllItems.Value; }
    }

    public static void ApplyEnabled(GameObject prefab)
    {
        Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
        if (piece != null) { piece.m_enabled = MainConfig.portalsEnabled.Value; }
    }
    
    public static void ApplySound(GameObject root)
    {
        if (root == null) { return; }
        bool muted = !MainConfig.portalSoundEnabled.Value;

        foreach (AudioSource audio in root.GetComponentsInChildren<AudioSource>(true))
        {
            // The base volume is captured once, from the first source ever seen, and reused for
            // every later portal and refresh, e.g. a base of 0.8 at a setting of 0.5 gives 0.4.
            if (_humBaseVolume < 0f) { _humBaseVolume = audio.volume; }
            audio.mute = muted;
        }

        // Before any source has been seen the base is clamped to zero, so the volume stays at
        // zero.
        float volume = Mathf.Max(0f, _humBaseVolume) * Mathf.Clamp01(MainConfig.portalSoundVolume.Value);

        // EffectFade drives its source toward m_baseVolume, so that is what gets set; raw
        // AudioSource writes are the fallback when no EffectFade is present.
        bool faded = false;
        foreach (EffectFade fade in root.GetComponentsInChildren<EffectFade>(true))
        {
            if (fade.m_audioSource != null) { fade.m_baseVolume = volume; faded = true; }
        }

        if (!faded)
        {
            foreach (AudioSource audio in root.GetComponentsInChildren<AudioSource>(true))
            {
                audio.volume = volume;
            }
        }
    }
}

// Minimap pins for every Prirario portal in the world, rescanned every few seconds.
internal static class PortalPins
{
    private const string IconName = "portal_icon";
    private const string UntaggedName = "$piece_portal";
    private const float ScanInterval = 3f;

    private static readonly Dictionary<ZDOID, Minimap.PinData> Pins = new Dictionary<ZDOID, Minimap.PinData>();
    private static readonly List<ZDO> Found = new List<ZDO>();
    private static readonly HashSet<ZDOID> Seen = new HashSet<ZDOID>();
    private static readonly List<ZDOID> Stale = new List<ZDOID>();

    private static Minimap _minimap;
    private static Sprite _icon;
    private static float _nextScanTime;
    private static bool _scanning;
    private static int _sectorIndex;

    internal static void Tick(Minimap minimap)
    {
        // A different minimap instance starts with a fresh pin set.
        if (minimap != _minimap)
        {
            _minimap = minimap;
            Pins.Clear();
            _scanning = false;
        }

        if (ZDOMan.instance == null || ZNet.instance == null) { return; }

        if (!_scanning)
        {
            // Between scans nothing runs; a scan in progress carries on every tick until it
            // completes.
            if (Time.time < _nextScanTime) { return; }
            _scanning = true;
            _sectorIndex = 0;
            Seen.Clear();
            Found.Clear();
        }

        ScanStep();
    }

    // Scans by prefab and sector instead of copying the whole world ZDO table.
    private static void ScanStep()
    {
        bool show = MainConfig.portalShowPins.Value;

        // The sector iterator fills Found a piece at a time and returns false until every sector
        // is done.
        if (show && !ZDOMan.instance.GetAllZDOsWithPrefabIterative("mm_prirario_portal", Found, ref _sectorIndex))
        {
            return; // iteration spans frames
        }

        // With pins turned off, Seen stays empty, so the stale pass removes every pin.
        if (show)
        {
            foreach (ZDO zdo in Found)
            {
                Seen.Add(zdo.m_uid);
                UpdatePin(zdo);
            }
        }

        Found.Clear();
        RemoveStalePins();
        _scanning = false;
        _nextScanTime = Time.time + ScanInterval;
    }

    private static void UpdatePin(ZDO zdo)
    {
        Vector3 pos = zdo.GetPosition();
        string name = GetPinName(zdo);

        // The pin may have been removed by the minimap itself, so the cached entry is reused only
        // while the minimap still lists it.
        if (Pins.TryGetValue(zdo.m_uid, out Minimap.PinData pin) && _minimap.m_pins.Contains(pin))
        {
            if (pin.m_name == name) { pin.m_pos = pos; return; }
            _minimap.RemovePin(pin); // name changed - replace rather than mutate
        }

        pin = _minimap.AddPin(pos, Minimap.PinType.Icon4, name, false, false);
        Sprite icon = GetIcon();
        if (icon != null) { pin.m_icon = icon; }
        Pins[zdo.m_uid] = pin;
    }

    private static string GetPinName(ZDO zdo)
    {
        string tag = zdo.GetString(ZDOVars.s_tag, "").RemoveRichTextTags().Trim();
        // An untagged portal falls back to the localized generic portal name.
        return Localization.instance.Localize(tag.Length > 0 ? tag : UntaggedName);
    }

    private static void RemoveStalePins()
    {
        Stale.Clear();
        foreach (KeyValuePair<ZDOID, Minimap.PinData> pair in Pins)
        {
            if (!Seen.Contains(pair.Key)) { Stale.Add(pair.Key); }
        }

        // Stale ids are gathered first because a dictionary can't be modified while being
        // enumerated.
        foreach (ZDOID id in Stale)
        {
            _minimap.RemovePin(Pins[id]);
            Pins.Remove(id);
        }
    }

    private static Sprite GetIcon()
    {
        if (_icon == null && FenneFenMod.cwadditions != null)
        {
            _icon = FenneFenMod.cwadditions.LoadAsset<Sprite>(IconName);
        }
        return _icon;
    }
}
