// Stand-in for the game's player, HUD, inventory window and minimap: a plain game, not the real one.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Runtime.CompilerServices;

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory = new("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;

    public virtual void Message(MessageHud.MessageType type, string msg) { }
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public ZNetView m_nview;
    public PieceTable m_buildPieces;
    private readonly List<Piece> m_availablePieces = new();

    private void Awake()
    {
        m_localPlayer = this;
        m_nview = GetComponent<ZNetView>();
        m_buildPieces = ObjectDB.instance?.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        UpdateAvailablePiecesList();
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    private void Update()
    {
        UpdateTeleport(Time.deltaTime);
        if (m_placementGhost != null) UpdatePlacementGhost(false);
    }

    public long GetPlayerID() => ZDOMan.GetSessionID();

    public override void Message(MessageHud.MessageType type, string msg)
    {
        if (this == m_localPlayer) MessageHud.instance?.ShowMessage(type, msg);
    }

    /// <summary>The pieces the build tool offers: those of its table that are enabled.</summary>
    public void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        if (m_buildPieces == null) return;
        m_availablePieces.AddRange(m_buildPieces.m_pieces.Where(p => p != null)
            .Select(p => p.GetComponent<Piece>()).Where(p => p != null && p.m_enabled));
    }

    public List<Piece> GetBuildPieces() => m_availablePieces;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public CanvasGroup m_loadingScreen;

    private void Awake()
    {
        instance = this;
        var screen = new GameObject("LoadingScreen");
        screen.transform.SetParent(transform, false);
        m_loadingScreen = screen.AddComponent<CanvasGroup>();
        m_loadingScreen.alpha = 0f;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Seconds the loading screen takes to fade fully in or out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetFadeDuration(Player player) => 1f;

    /// <summary>The loading screen fades in while the local player teleports, and out after.</summary>
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        float target = player.IsTeleporting() ? 1f : 0f;
        float step = Time.deltaTime / Mathf.Max(0.0001f, GetFadeDuration(player));
        m_loadingScreen.alpha = target > m_loadingScreen.alpha
            ? Mathf.Min(target, m_loadingScreen.alpha + step)
            : Mathf.Max(target, m_loadingScreen.alpha - step);
    }
}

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
