namespace FenneFen.Producers;

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Client-side map pins naming every fish trap in the world, so the traps can be located
/// from the map.
///
/// Pins are keyed by <see cref="ZDOID"/>, removed when a trap is no longer found by the
/// scan, and dropped when the minimap instance changes. Toggling the setting applies on
/// the next scan.
///
/// Pins live on the client's minimap, so this does nothing on a server that has no
/// client (a dedicated server).
/// </summary>
internal static class FishTrapPins
{
    // Prefab name to scan for and piece name used as the pin label.
    private sealed class TrapType
    {
        public string PrefabName;
        public string PieceName;
    }

    /// <summary>
    /// Entries outlive a scan so a trap seen again moves its existing pin instead of adding a
    /// second one.
    /// </summary>
    private static readonly Dictionary<ZDOID, Minimap.PinData> Pins = new Dictionary<ZDOID, Minimap.PinData>();
    /// <summary>
    /// Scratch list for the resumable prefab query; it keeps filling across frames until the query
    /// reports done.
    /// </summary>
    private static readonly List<ZDO> Found = new List<ZDO>();
    /// <summary>
    /// Every trap seen in the current sweep; pins whose key is missing here at the end of the sweep
    /// are removed.
    /// </summary>
    private static readonly HashSet<ZDOID> Seen = new HashSet<ZDOID>();
    /// <summary>
    /// Keys are gathered first because the dictionary cannot be changed while it is being
    /// enumerated.
    /// </summary>
    private static readonly List<ZDOID> Stale = new List<ZDOID>();

    const string IconName = "fishtrap_icon";

    // Pause between full sweeps, so a trap built or destroyed shows up within a few
    // seconds without a sweep on every frame.
    const float ScanInterval = 3.0f;

    // The three fish trap pieces whose instances get a pin. Built lazily on first use.
    private static TrapType[] TrapTypes => _trapTypes ??= new[]
    {
        new TrapType { PrefabName = "mm_prirario_fishtrap", PieceName = "$piece_mm_prirario_fishtrap" },
        new TrapType { PrefabName = "mm_prirario_fishtrap_large", PieceName = "$piece_mm_prirario_fishtrap_large" },
        new TrapType { PrefabName = "mm_prirario_fishtrap_ocean", PieceName = "$piece_mm_prirario_fishtrap_ocean" }
    };
    private static TrapType[] _trapTypes;

    private static Minimap _minimap;
    private static Sprite _icon;

    private static float _nextScanTime;
    private static bool _scanning;
    private static int _typeIndex;
    /// <summary>
    /// Resume position for the iterative prefab query; it is reset to 0 before each trap type.
    /// </summary>
    private static int _sectorIndex;

    /// <summary>
    /// Called every frame from the Minimap.Update postfix (see GamePatches): drives the
    /// resumable per-type scans and maintains the minimap pins.
    /// </summary>
    internal static void Tick(Minimap minimap)
    {
        // Minimap is a singleton that lives for the whole game session, but guard
        // against a destroyed-and-recreated instance all the same.
        if (minimap != _minimap)
        {
            // Pins belonging to the old minimap are forgotten rather than removed, since that
            // instance no longer holds them.
            _minimap = minimap;
            Pins.Clear();
            _scanning = false;
        }

        // Before the world is up there is nothing to query; any scan in progress waits here and
        // resumes afterwards.
        if (ZDOMan.instance == null || ZNet.instance == null)
        {
            return;
        }

        if (!_scanning)
        {
            if (Time.time < _nextScanTime)
            {
                return;
            }

            // A new sweep starts from the first type with empty sets, so traps seen in the
            // previous sweep do not keep their pins alive.
            _scanning = true;
            _typeIndex = 0;
            _sectorIndex = 0;
            Seen.Clear();
            Found.Clear();
        }

        ScanStep();
    }

    private static void ScanStep()
    {
        if (_typeIndex < TrapTypes.Length)
        {
            TrapType type = TrapTypes[_typeIndex];
            bool showPins = MainConfig.fishtrapShowPins.Value;

            // When the toggle is off the scans are skipped outright and any existing
            // pins are dropped by the stale-pin removal at the end of the sweep, so
            // toggling applies on the next scan without an immediate full sweep.
            if (showPins &&
                !ZDOMan.instance.GetAllZDOsWithPrefabIterative(type.PrefabName, Found, ref _sectorIndex))
            {
                return;
            }

            if (showPins)
            {
                foreach (ZDO zdo in Found)
                {
                    Seen.Add(zdo.m_uid);
                    UpdatePin(zdo, type);
                }
            }

            // Found must be empty before the next type starts, or that type's query would also
            // receive this type's traps.
            Found.Clear();
            _sectorIndex = 0;
            _typeIndex++;
            return; // one trap type per frame at most
        }

        // Runs only after every type is done; an earlier run would drop pins for types not yet
        // scanned this sweep.
        RemoveStalePins();

        _scanning = false;
        _nextScanTime = Time.time + ScanInterval;
    }

    private static void UpdatePin(ZDO zdo, TrapType type)
    {
        Vector3 position = zdo.GetPosition();

        // The pin may have been removed from the minimap by other code; a stale reference is
        // replaced with a new pin.
        if (Pins.TryGetValue(zdo.m_uid, out Minimap.PinData pin) && _minimap.m_pins.Contains(pin))
        {
            pin.m_pos = position;
            return;
        }

        // The label is localized when the pin is made; an existing pin keeps its label and only
        // its position moves.
        pin = _minimap.AddPin(position, Minimap.PinType.Icon3, Localization.instance.Localize(type.PieceName),
            false, false, 0L, default(Splatform.PlatformUserID));

        Sprite icon = GetIcon();
        // Without the asset the pin keeps the default Icon3 sprite.
        if (icon != null)
        {
            pin.m_icon = icon;
        }

        Pins[zdo.m_uid] = pin;
    }

    private static void RemoveStalePins()
    {
        Stale.Clear();
        foreach (KeyValuePair<ZDOID, Minimap.PinData> entry in Pins)
        {
            if (!Seen.Contains(entry.Key))
            {
                Stale.Add(entry.Key);
            }
        }

        foreach (ZDOID uid in Stale)
        {
            _minimap.RemovePin(Pins[uid]);
            Pins.Remove(uid);
        }
    }

    private static Sprite GetIcon()
    {
        // A failed load leaves _icon null, so the load is tried again on the next new pin.
        if (_icon == null && FenneFenMod.cwadditions != null)
        {
            _icon = FenneFenMod.cwadditions.LoadAsset<Sprite>(IconName);
        }

        return _icon;
    }
}
