// Stand-in for the game's loading of the objects around the reference position and its check that an
// area has loaded: a plain game, not the real one.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNetScene
{
    /// <summary>Objects whose ZDOs lie this far (x and z) from the reference position are loaded.</summary>
    public const float m_loadRadius = 64f;
    /// <summary>At most this many objects are created in one frame.</summary>
    public const int m_maxCreatedPerFrame = 4;

    private bool Loadable(ZDO zdo, Vector3 point) =>
        zdo.IsValid() && GetPrefab(zdo.GetPrefab()) != null && Utils.DistanceXZ(zdo.GetPosition(), point) <= m_loadRadius;

    /// <summary>Creates, a few per frame, the objects of ZDOs near the reference position that have none yet.</summary>
    private void Update()
    {
        if (ZNet.instance == null || ZDOMan.instance == null) return;
        Vector3 reference = ZNet.instance.GetReferencePosition();
        foreach (ZDO zdo in ZDOMan.instance.AllZDOs.Where(z => Loadable(z, reference) && FindInstance(z) == null)
                     .Take(m_maxCreatedPerFrame).ToArray())
            CreateObject(zdo);
    }

    /// <summary>Collects the ZDOs around the point into m_tempCurrentObjects; ready once each has its object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAreaReady(Vector3 point)
    {
        m_tempCurrentObjects.Clear();
        if (ZDOMan.instance == null) return true;
        m_tempCurrentObjects.AddRange(ZDOMan.instance.AllZDOs.Where(z => Loadable(z, point)));
        return m_tempCurrentObjects.All(z => FindInstance(z) != null);
    }
}
