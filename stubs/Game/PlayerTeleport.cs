// Stand-in for the game's teleporting player: a plain game, not the real one.
using System.Linq;
using UnityEngine;
using System.Runtime.CompilerServices;

public partial class Player
{
    public bool m_teleporting;
    public float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;
    private bool m_distantTeleport;

    public bool IsTeleporting() => m_teleporting;

    public bool IsTeleportable() => m_inventory.GetAllItems().All(i => i.m_shared.m_teleportable);

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer <= 2f) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        ZNet.instance?.SetReferencePosition(m_teleportTargetPos);
        if ((m_teleportTimer > 8f || !m_distantTeleport) && ZNetScene.instance.IsAreaReady(m_teleportTargetPos))
            m_teleporting = false;
    }
}
