namespace FenneFen.Producers;

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Moves a floating producer up and down with the water surface, around the height it
/// had when it awoke.
/// </summary>
internal sealed class WaveBobber : MonoBehaviour
{
    // Child holding the float meshes; their renderer bounds give the float line.
    internal const string FloatsChildName = "floats";

    // Cached float line offsets, keyed by root prefab name.
    private static readonly Dictionary<string, float> FloatLineOffsets = new Dictionary<string, float>();

    // Cap on the wave displacement either way.
    private const float MaxWaveOffset = 3f;

    private ZNetView _nview;
    private float _restY;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        // The rest height is taken once at Awake; later waves are offsets from it and do not add
        // up over frames.
        _restY = transform.position.y;
    }

    // Per-frame water-surface sample: the liquid level's height above sea level, capped,
    // is added to the rest height. Without a liquid level the object stays at rest.
    private void Update()
    {
        if (_nview == null || !_nview.IsValid() || ZoneSystem.instance == null)
        {
            return;
        }

        Vector3 position = transform.position;
        float waterLevel = ZoneSystem.instance.m_waterLevel;

        // Sample just below sea level at this spot.
        float liquidLevel = Floating.GetLiquidLevel(new Vector3(position.x, waterLevel - 0.5f, position.z),
            1f, LiquidType.All);
        // A result of -10000 or lower means no liquid was found here; the object then stays at its
        // rest height.
        float waveOffset = liquidLevel > -10000f
            ? Mathf.Clamp(liquidLevel - waterLevel, -MaxWaveOffset, MaxWaveOffset)
            : 0f;

        // The offset is always measured from _restY, so a wave of 1.2 above sea level puts the
        // object 1.2 above rest.
        position.y = _restY + waveOffset;
        transform.position = position;
    }

    // Height of the float meshes' centre above the prefab's root, cached per prefab name;
    // 0 when the prefab has no float meshes.
    internal static float GetFloatLineOffset(GameObject root)
    {
        string name = Utils.GetPrefabName(root);
        if (FloatLineOffsets.TryGetValue(name, out float cached))
        {
            return cached;
        }

        float offset = 0f;
        GameObject floats = ProducerVisuals.FindChildRecursive(root.transform, FloatsChildName);
        Renderer[] renderers = floats != null
            ? floats.GetComponentsInChildren<Renderer>(true)
            : new Renderer[0];
        if (renderers.Length > 0)
        {
            // The bounds start from the first renderer; starting from a default Bounds would also
            // take in the world origin.
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }
            // World-space bounds, so the result is only right for a root whose transform is where
            // it is meant to be.
            offset = bounds.center.y - root.transform.position.y;
        }

        // A missing float child is cached as 0 too, so the child search runs once per prefab name.
        FloatLineOffsets[name] = offset;
        return offset;
    }
}
