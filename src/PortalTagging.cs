using HarmonyLib;
using UnityEngine;

namespace FenneFen;

// Hold the rebindable modifier while activating a linked portal to tag it and its linked
// partner together, with the same tag and authorship a vanilla rename would stamp.
internal static class PortalTagging
{
    private const string TokenTagBoth = "$msg_prirario_portal_tag_both";
    private const int MaxTagLength = 10;

    private static TeleportWorld _pendingSource;

    /// <summary>
    /// Prefab name compare, so clones of the prefab match as well.
    /// </summary>
    private static bool IsPrirarioPortal(TeleportWorld portal)
        => portal != null && Utils.GetPrefabName(portal.gameObject) == "mm_prirario_portal";

    private static bool ModifierHeld()
    {
        KeyCode key = MainConfig.portalTagBothKey.Value.MainKey;
        return key != KeyCode.None && Input.GetKey(key);
    }

    // Postfix on the hover text: appends a second control hint for the modifier.
    internal static void OnGetHoverText(TeleportWorld portal, ref string result)
    {
        KeyCode key = MainConfig.portalTagBothKey.Value.MainKey;
        if (key == KeyCode.None || !IsPrirarioPortal(portal) || !portal.HaveTarget()) { return; }

        result += Localization.instance.Localize(
            $"\n[<color=yellow><b>{key} + $KEY_Use</b></color>] {TokenTagBoth}");
    }

    // Prefix on TeleportWorld.Interact: when the modifier is held on a linked portal, open the
    // rename keyboard and remember which portal/partner pair the text belongs to.
    internal static bool OnInteract(TeleportWorld portal, Humanoid human, bool hold, ref bool result)
    {
        _pendingSource = null;
        _pendingPartner = ZDOID.None;

        // A hold-interaction, another prefab, no modifier or no linked partner all fall through to
        // the vanilla Interact.
        if (hold || !IsPrirarioPortal(portal) || !ModifierHeld() || !portal.HaveTarget()) { return true; }

        // Ward check first, so a player without access can't rename either portal of the pair.
        if (!PrivateArea.CheckAccess(portal.transform.position))
        {
            human.Message(MessageHud.MessageType.Center, "$piece_noaccess");
            result = true;
            return false;
        }

        _pendingSource = portal;
        // The partner id is captured now, because the text arrives later from the keyboard
        // callback.
        _pendingPartner = portal.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        // The portal itself is the text receiver, so the answer comes back through its SetText.
        TextInput.instance.RequestText(portal, TokenTagBoth, MaxTagLength);
        result = true;
        return false;
    }

    // Postfix on TeleportWorld.SetText: if this portal owns the pending text request, re-tag the
    // partner as well. Keyed on the portal instance, so text meant for other receivers is never
    // diverted.
    internal static void OnSetText(TeleportWorld portal, string text)
    {
        // Clearing the pending state before retagging keeps the partner's own SetText call from
        // re-entering this path.
        if (portal != _pendingSource || _pendingPartner == ZDOID.None) { return; }

        ZDOID partner = _pendingPartner;
        _pendingSource = null;
        _pendingPartner = ZDOID.None;
        RetagPartner(partner, text);
    }

    private static void RetagPartner(ZDOID partner, string text)
    {
        GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(partner) : null;
        TeleportWorld target = instance != null ? instance.GetComponent<TeleportWorld>() : null;
        if (target != null)
        {
            // The partner is loaded, so its own rename writes the tag.
            target.SetText(text);
            return;
        }

        // The partner is in an unloaded zone: write the tag on its ZDO directly.
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(partner) : null;
        if (zdo == null || !zdo.IsValid())
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_prirario_portal_partner_missing");
            return;
        }

        // The session takes ownership before writing so the new values sync from this client.
        zdo.SetOwner(ZDOMan.GetSessionID());
        zdo.Set(ZDOVars.s_tag, text);
        zdo.Set(ZDOVars.s_tagauthor,
            Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString());
        // The link is written as None here, the same value an untagged partner would carry.
        zdo.UpdateConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
    }

    // Set by OnInteract, consumed by OnSetText.
    private static ZDOID _pendingPartner = ZDOID.None;
}
