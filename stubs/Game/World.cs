// Stand-in for the game's world: zones, biomes, ground and water with a plain wave, and wet pieces.
// A plain game, not the real one.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class WearNTear : MonoBehaviour
{
    public EffectList m_destroyedEffect = new();
    public EffectList m_hitEffect = new();
    public bool m_noSupportWear = true;

    /// <summary>A piece standing in water is wet.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsWet() =>
        ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel;
}

public enum LiquidType { Water, Tar, All = 10 }

public class Floating : MonoBehaviour
{

    /// <summary>The water level at a point, with the world's plain wave on it.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null) return -10000f;
        return zones.m_waterLevel + waveFactor * zones.m_waveHeight * Mathf.Sin(Time.time * zones.m_waveSpeed + p.x * 0.1f);
    }
}

public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32,
        DeepNorth = 64, Ocean = 256, Mistlands = 512
    }

    public static Biome FindBiome(Vector3 point) => ZoneSystem.instance != null ? ZoneSystem.instance.GetBiome(point) : Biome.None;
}

public class ZoneSystem : MonoBehaviour
{
    /// <summary>A rectangle of the world map (x and z) with its biome and ground height.</summary>
    public class WorldArea
    {
        public float m_minX, m_minZ, m_maxX, m_maxZ;
        public Heightmap.Biome m_biome;
        public float m_groundHeight;
    }

    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public float m_waveHeight;
    public float m_waveSpeed = 1f;
    public Heightmap.Biome m_defaultBiome = Heightmap.Biome.Meadows;
    public float m_defaultGroundHeight = 32f;
    /// <summary>The world map; later areas lie over earlier ones.</summary>
    public List<WorldArea> m_worldMap = new();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private WorldArea AreaAt(Vector3 p) =>
        m_worldMap.LastOrDefault(a => p.x >= a.m_minX && p.x <= a.m_maxX && p.z >= a.m_minZ && p.z <= a.m_maxZ);

    public Heightmap.Biome GetBiome(Vector3 point) => AreaAt(point)?.m_biome ?? m_defaultBiome;

    public float GetGroundHeight(Vector3 p) => AreaAt(p)?.m_groundHeight ?? m_defaultGroundHeight;
}
