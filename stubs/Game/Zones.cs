// Stand-in for the game's zone loading: a zone's objects leave and come back while their ZDOs stay.
using System.Linq;
using UnityEngine;

public partial class ZNetScene
{
    /// <summary>Destroys the loaded objects within radius of a point, keeping their ZDOs, as when their zone unloads.</summary>
    public void UnloadArea(Vector3 point, float radius)
    {
        foreach (var pair in m_instances.Where(p => Utils.DistanceXZ(p.Key.GetPosition(), point) <= radius).ToArray())
            if (pair.Value) Object.Destroy(pair.Value.gameObject);
    }

    /// <summary>Creates the objects of the ZDOs within radius of a point that have none, as when their zone loads.</summary>
    public void LoadArea(Vector3 point, float radius)
    {
        foreach (ZDO zdo in ZDOMan.instance.AllZDOs.Where(z => !m_instances.ContainsKey(z) && Utils.DistanceXZ(z.GetPosition(), point) <= radius).ToArray())
            CreateObject(zdo);
    }
}
