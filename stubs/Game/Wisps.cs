// Stand-in for the game's wisp lure, lured wisps and pickables: a plain game, not the real one.
using System.Collections.Generic;
using System.Linq;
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

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating(nameof(TrySpawn), m_spawnInterval, m_spawnInterval);
    }

    /// <summary>The lured wisps hovering near the spawn point.</summary>
    private int NearbyWisps() => LuredWisp.m_wisps.Count(w => w != null &&
        Utils.DistanceSqr(w.transform.position, m_spawnPoint.position) < m_nearbyTreshold * m_nearbyTreshold);

    /// <summary>The owner lures one more wisp, near the spawn point, while too few are near.</summary>
    private void TrySpawn()
    {
        if (m_wispPrefab == null || m_spawnPoint == null || m_nview == null || !m_nview.IsOwner() || NearbyWisps() >= m_maxSpawned) return;
        float angle = Random.Range(0f, 2f * Mathf.PI), distance = Random.Range(0f, m_spawnDistance);
        Vector3 offset = new Vector3(System.MathF.Cos(angle) * distance, 0f, System.MathF.Sin(angle) * distance);
        Instantiate(m_wispPrefab, m_spawnPoint.position + offset, Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(GetComponent<Piece>().m_name +
        "\n( $piece_wisplure_wisp " + (m_spawnPoint != null ? NearbyWisps() : 0) + "/" + m_maxSpawned + " )");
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

    /// <summary>The player picks it by hand: its item goes to the player's inventory and it is gone.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (repeat || nview == null || !nview.IsValid()) return false;
        if (!character.GetInventory().AddItem(Utils.GetPrefabName(m_itemPrefab), m_amount, 1)) return false;
        nview.ClaimOwnership();
        nview.Destroy();
        return true;
    }
}
