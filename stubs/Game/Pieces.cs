// Stand-in for the game's pieces, effects, sound zones, wards and world (zones, biomes, water):
// a plain game, not the real one.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using System.Runtime.CompilerServices;

public partial class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public string m_category = "Misc";
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new();
    public bool m_waterPiece;
    public bool m_noInWater;
    public bool m_groundPiece;
    public bool m_groundOnly;
    private bool m_invalidPlacementHighlight;

    public void SetInvalidPlacementHeightlight(bool enabled) => m_invalidPlacementHighlight = enabled;
    public bool IsInvalidPlacementHeightlighted() => m_invalidPlacementHighlight;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
}

public class GuidePoint : MonoBehaviour
{
    public GameObject m_ravenPrefab;
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// Parent, scale and variant are ignored and every enabled effect is spawned at the given pose;
    /// the game attaches effects to the parent, scales them and picks them by variant.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) =>
        m_effectPrefabs.Where(e => e != null && e.m_enabled && e.m_prefab != null)
            .Select(e => Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;

    private void Start() => Invoke(nameof(DestroyNow), m_timeout);

    private void DestroyNow() => Object.Destroy(gameObject);
}

public class Switch : MonoBehaviour
{
}

public class SmokeSpawner : MonoBehaviour
{
}

public class ZSFX : MonoBehaviour
{
    public int m_hash;
    public int m_maxConcurrentSources;
    public float m_volume = 1f;
    private float m_volumeModifier = 1f;
    private bool m_concurrencyEnabled;
    private AudioSource m_audioSource;

    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
        AudioMan.instance?.m_loopingSfx.Add(this);
        UpdateVolume();
    }

    private void OnDestroy() => AudioMan.instance?.m_loopingSfx.Remove(this);

    public void ConcurrencyEnable() => m_concurrencyEnabled = true;

    public void SetVolumeModifier(float v)
    {
        m_volumeModifier = v;
        UpdateVolume();
    }

    private void UpdateVolume()
    {
        if (m_audioSource != null) m_audioSource.volume = m_volume * m_volumeModifier;
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;
    public List<ZSFX> m_loopingSfx = new();

    private void Awake()
    {
        instance = this;
        m_masterMixer = GameData.Load().LoadAsset<AudioMixer>("Master");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class EffectFade : MonoBehaviour
{
    public AudioSource m_audioSource;
    public float m_baseVolume = 1f;

    private void Update()
    {
        if (m_audioSource != null) m_audioSource.volume = m_baseVolume;
    }
}

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new();
    public float m_radius = 10f;
    public bool m_enabledByDefault = true;
    /// <summary>The players (by player ID) the ward lets in.</summary>
    public List<long> m_permitted = new();

    private void Awake() => m_allAreas.Add(this);

    private void OnDestroy() => m_allAreas.Remove(this);

    private bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    /// <summary>
    /// Only the permitted list grants access in this stub; the game also lets in the player who
    /// built the ward.
    /// </summary>
    private bool HaveLocalAccess() =>
        Player.m_localPlayer != null && m_permitted.Contains(Player.m_localPlayer.GetPlayerID());

    /// <summary>False when an enabled ward covers the point and does not let the local player in.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !m_allAreas.Any(a => a.m_enabledByDefault && a.IsInside(point, radius) && !a.HaveLocalAccess());
}

