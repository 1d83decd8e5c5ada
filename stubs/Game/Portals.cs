// Stand-in for the game's portals: a plain game, not the real one.
using UnityEngine;
using System.Runtime.CompilerServices;

public partial class TeleportWorld : MonoBehaviour, TextReceiver
{
    public EffectList m_connected = new();
    public bool m_allowAllItems;
    public float m_activationRange = 5f;
    public float m_exitDistance = 1f;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize("$piece_portal");
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt) => false;
    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag) : "";
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string text) { }
    public bool HaveTarget() => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TargetFound() => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player) { }
}
