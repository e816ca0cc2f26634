// a plain stand-in for Valheim: the game's types that IdolDrops reads, holding the state the
// host sets, and the game's three ways of making a creature from another, each through
// Object.Instantiate<GameObject>, the call IdolDrops' transpilers swap
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, PlayerSpawned, TrainingDummy }

    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 10f;
    public HitData m_lastHit;
    public bool m_boss;
    public bool m_tamed;
    public int m_level = 1;

    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public int GetLevel() => m_level;
    public bool IsPlayer() => this is Player;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomSets = new GameObject[0];
}

public class Player : Humanoid
{
}

/// <summary>a hit, and who dealt it; none for damage over time</summary>
public class HitData
{
    public Character m_attacker;

    public bool HaveAttacker() => m_attacker;
    public Character GetAttacker() => m_attacker;
}

public class BaseAI : MonoBehaviour
{
}

public class MonsterAI : BaseAI
{
    public bool m_passiveAggresive;
    public bool m_eventCreature;

    public bool IsEventCreature() => m_eventCreature;
}

public class Growup : MonoBehaviour
{
}

/// <summary>an object's link to its networked data, its own for each copy</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO();

    public ZDO GetZDO() => m_zdo;
}

/// <summary>an object's networked data: values by the hash of their name</summary>
public class ZDO
{
    private readonly Dictionary<int, int> m_ints = new();

    /// <summary>
    /// names are hashed with string.GetHashCode here, which can differ between runs; Valheim uses a
    /// stable hash
    /// </summary>
    public void Set(string name, bool value) => Set(name.GetHashCode(), value ? 1 : 0);
    public void Set(int hash, int value) => m_ints[hash] = value;
    public bool GetBool(string name, bool defaultValue) => GetInt(name.GetHashCode(), defaultValue ? 1 : 0) != 0;
    public int GetInt(int hash, int defaultValue) => m_ints.TryGetValue(hash, out int value) ? value : defaultValue;
}

public static class ZDOVars
{
    /// <summary>how many players have hit the creature</summary>
    public static readonly int s_attackers = "attackers".GetHashCode();
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => gameObject.name.Replace("(Clone)", "");
}

/// <summary>the item database</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item.name == name);
}

/// <summary>a square of terrain in one biome, centred on its position</summary>
public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32,
        DeepNorth = 64, Ocean = 256, Mistlands = 512
    }

    private static readonly List<Heightmap> s_heightmaps = new();
    public Biome m_biome;
    public float m_width = 64f;

    private void Awake() => s_heightmaps.Add(this);

    /// <summary>the biome of the heightmap placed at a point, None elsewhere</summary>
    public static Biome FindBiome(Vector3 point)
    {
        Heightmap map = s_heightmaps.FirstOrDefault(h =>
            System.Math.Abs(point.x - h.transform.position.x) <= h.m_width / 2f &&
            System.Math.Abs(point.z - h.transform.position.z) <= h.m_width / 2f);
        return map ? map.m_biome : Biome.None;
    }
}

/// <summary>the events that run in the world, each over a round area</summary>
public class PersistentEventSystem : MonoBehaviour
{
    public class Event
    {
        public Vector3 m_position;
        public float m_radius;
    }

    public static PersistentEventSystem instance;
    public List<Event> m_events = new();

    private void Awake() => instance = this;

    /// <summary>a running event whose area holds the point, or null</summary>
    public Event GetActiveEvent(Vector3 point) => m_events.FirstOrDefault(e =>
        (point.x - e.m_position.x) * (point.x - e.m_position.x) +
        (point.z - e.m_position.z) * (point.z - e.m_position.z) <= e.m_radius * e.m_radius);
}

/// <summary>what spawns in the world, and where</summary>
public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
        public string m_requiredPersistentEvent = "";
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
    }

    private static readonly List<SpawnSystem> m_instances = new();
    public List<SpawnSystemList> m_spawnLists = new();

    private void Awake() => m_instances.Add(this);
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new();
}

/// <summary>what a creature drops when it dies</summary>
public class CharacterDrop : MonoBehaviour
{
    private Character m_character;
    /// <summary>its own drops, one of each</summary>
    public List<GameObject> m_drops = new();

    private void Awake() => m_character = GetComponent<Character>();

    /// <summary>
    /// each drop comes once, always; the game rolls each drop's chance and amount
    /// </summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList() =>
        m_drops.Select(drop => new KeyValuePair<GameObject, int>(drop, 1)).ToList();

    /// <summary>makes the drops at a place, and returns what it made</summary>
    public static List<GameObject> DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos)
    {
        var made = new List<GameObject>();
        foreach (KeyValuePair<GameObject, int> drop in drops)
            for (int i = 0; i < drop.Value; i++)
                made.Add(Object.Instantiate(drop.Key, centerPos, Quaternion.identity));
        return made;
    }

    /// <summary>the creature's death: what it drops, made where it died</summary>
    public List<GameObject> OnDeath() => DropItems(GenerateDropList(), m_character.transform.position);
}

/// <summary>an attack that brings in creatures, such as a summon</summary>
public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];

    /// <summary>a coroutine; yields each creature it makes</summary>
    public IEnumerator Spawn()
    {
        foreach (GameObject prefab in m_spawnPrefab)
            yield return Object.Instantiate(prefab, transform.position, Quaternion.identity);
    }
}

/// <summary>a spawner set off by a player nearby</summary>
public class TriggerSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;

    public GameObject Spawn() => Object.Instantiate(m_creaturePrefab, transform.position, Quaternion.identity);
}
