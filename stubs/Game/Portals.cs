// Stand-in for the game's portals: a plain game, not the real one.
using UnityEngine;
using System.Runtime.CompilerServices;

public partial class TeleportWorld : MonoBehaviour, TextReceiver
{
    public EffectList m_connected = new();
    public bool m_allowAllItems;
    public float m_exitDistance = 1f;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private ZDOID Target => m_nview != null && m_nview.IsValid()
        ? m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) : ZDOID.None;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(
        $"$piece_portal $piece_portal_tag:\"{GetText()}\" ({(TargetFound() ? "$piece_portal_connected" : "$piece_portal_unconnected")})"
        + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_tag");

    /// <summary>Opens the text input for the portal's tag, inside a ward only for those it lets in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        if (!PrivateArea.CheckAccess(transform.position))
        {
            human.Message(MessageHud.MessageType.Center, "$piece_noaccess");
            return true;
        }
        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag) : "";

    /// <summary>A new tag, signed by the local user, unlinks the portal until the game pairs it again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string text)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.ClaimOwnership();
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_tag, text);
        zdo.Set(ZDOVars.s_tagauthor, Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString());
        zdo.UpdateConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
    }

    public bool HaveTarget() => !Target.IsNone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TargetFound() => ZDOMan.instance?.GetZDO(Target) != null;

    /// <summary>Sends the player out in front of the linked portal, unless it carries items that may not travel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        if (!TargetFound()) return;
        if (!m_allowAllItems && !player.IsTeleportable())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        ZDO target = ZDOMan.instance.GetZDO(Target);
        // The stand-in's ZDOs keep no rotation: a loaded partner gives its own, else the world's.
        GameObject partner = ZNetScene.instance.FindInstance(target.m_uid);
        Quaternion rot = partner != null ? partner.transform.rotation : Quaternion.identity;
        player.TeleportTo(target.GetPosition() + rot * Vector3.forward * m_exitDistance, rot, true);
    }
}
