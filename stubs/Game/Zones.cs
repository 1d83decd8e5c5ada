// Stand-in for the game's zone unloading: a zone's objects leave while their ZDOs stay.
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
}
