// Stand-in for the game's pairing of portals by tag: a plain game, not the real one.
using System.Linq;
using UnityEngine;

public partial class Game
{
    private void Start() => InvokeRepeating(nameof(ConnectPortals), 1f, 1f);

    /// <summary>
    /// Drops links whose target is gone, retagged or linked elsewhere, then links each tagged,
    /// unlinked portal with another unlinked portal of the same tag.
    /// </summary>
    private void ConnectPortals()
    {
        if (ZDOMan.instance == null) return;
        const ZDOExtraData.ConnectionType portal = ZDOExtraData.ConnectionType.Portal;
        ZDO[] portals = ZDOMan.instance.AllZDOs.Where(z => PortalPrefabHash.Contains(z.GetPrefab())).ToArray();
        foreach (ZDO zdo in portals)
        {
            ZDOID id = zdo.GetConnectionZDOID(portal);
            ZDO target = ZDOMan.instance.GetZDO(id);
            if (!id.IsNone() && (target == null || target.GetString(ZDOVars.s_tag) != zdo.GetString(ZDOVars.s_tag)
                    || target.GetConnectionZDOID(portal) != zdo.m_uid))
                zdo.UpdateConnection(portal, ZDOID.None);
        }
        foreach (ZDO zdo in portals)
        {
            string tag = zdo.GetString(ZDOVars.s_tag);
            if (tag == "" || !zdo.GetConnectionZDOID(portal).IsNone()) continue;
            ZDO other = portals.FirstOrDefault(o => o != zdo && o.GetConnectionZDOID(portal).IsNone() && o.GetString(ZDOVars.s_tag) == tag);
            if (other == null) continue;
            zdo.UpdateConnection(portal, other.m_uid);
            other.UpdateConnection(portal, zdo.m_uid);
        }
    }
}
