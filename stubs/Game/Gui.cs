// Stand-in for the game's inventory window (the open container) and minimap pins: a plain game, not the real one.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public float m_autoCloseDistance = 4f;
    public Container m_currentContainer;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Only the container is recorded here; the game also opens its inventory window.
    /// </summary>
    public void Show(Container container) => m_currentContainer = container;

    public bool IsContainerOpen() => m_currentContainer != null;

    private void Update()
    {
        if (Player.m_localPlayer != null) UpdateContainer(Player.m_localPlayer);
    }

    /// <summary>Closes the open container once the player is farther than the auto-close distance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        if (m_currentContainer == null) { m_currentContainer = null; return; }
        if (Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance)
            m_currentContainer = null;
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
    }

    public static Minimap instance;
    public List<PinData> m_pins = new();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Empty in this stub, while the game's minimap redraws the map and its pins every frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L,
        Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public bool RemovePin(PinData pin) => m_pins.Remove(pin);
}
