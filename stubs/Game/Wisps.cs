// Stand-in for the game's wisp lure, lured wisps and pickables: a plain game, not the real one.
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.CompilerServices;

public partial class WispSpawner : MonoBehaviour
{
    public GameObject m_wispPrefab;
    public Transform m_spawnPoint;
    public float m_nearbyTreshold = 5f;
    public float m_spawnInterval = 5f;
    public int m_maxSpawned = 3;
    public float m_spawnDistance = 2f;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "";
}

public class LuredWisp : MonoBehaviour
{
    public static List<LuredWisp> m_wisps = new();
    public ZNetView m_nview;
    public EffectList m_despawnEffects = new();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_wisps.Add(this);
    }

    private void OnDestroy() => m_wisps.Remove(this);
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
}
