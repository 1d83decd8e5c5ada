// Stand-in for the game's building: the player's placement ghost and placing a piece.
// A plain game, not the real one.
using UnityEngine;
using System.Runtime.CompilerServices;

public partial class Player
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensiveBuildZone, NotInDungeon, NeedCultivated }

    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;

    /// <summary>Selects a piece to build: its ghost is a copy with no network object whose behaviours do not run.</summary>
    public void SetSelectedPiece(Piece piece)
    {
        if (m_placementGhost != null) Object.Destroy(m_placementGhost);
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Object.Instantiate(piece.gameObject, transform.position, Quaternion.identity); }
        finally { ZNetView.m_forceDisableInit = false; }
        m_placementGhost.name = piece.gameObject.name;
        foreach (MonoBehaviour behaviour in m_placementGhost.GetComponentsInChildren<MonoBehaviour>(true)) behaviour.enabled = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) return;
        m_placementStatus = PlacementStatus.Valid;
        m_placementGhost.GetComponent<Piece>()?.SetInvalidPlacementHeightlight(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementStatus != PlacementStatus.Valid || m_placementGhost == null) return false;
        Object.Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        return true;
    }
}
