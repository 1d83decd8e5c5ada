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

    /// <summary>
    /// The session ID serves as the player ID in this stub, so the two are always equal; the game
    /// takes the player ID from the player's profile.
    /// </summary>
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

