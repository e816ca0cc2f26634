using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace IdolDrops.Tests;

/// <summary>the world, and the plugin loaded once in it as BepInEx loads it</summary>
public sealed class Game
{
    /// <summary>
    /// a new folder per run, so no settings file from an earlier run is read back
    /// </summary>
    internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "IdolDrops.Tests." + Guid.NewGuid());
    internal readonly ObjectDB Items;
    internal readonly SpawnSystemList Spawns;
    internal readonly PersistentEventSystem Events;
    internal readonly Player Player;

    public Game()
    {
        // before the plugin is made, as its constructor builds the settings path from this
        Paths.ConfigPath = Folder;
        Items = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        for (int tier = 0; tier <= DropRules.MaxTier; tier++)
        {
            Items.m_items.Add(new GameObject(DropRules.IdolName(tier, true)));
            Items.m_items.Add(new GameObject(DropRules.IdolName(tier, false)));
        }
        new GameObject("Meadows").AddComponent<Heightmap>().m_biome = Heightmap.Biome.Meadows;
        Events = new GameObject("Events").AddComponent<PersistentEventSystem>();
        Spawns = new GameObject("Spawns").AddComponent<SpawnSystemList>();
        new GameObject("SpawnSystem").AddComponent<SpawnSystem>().m_spawnLists.Add(Spawns);
        Player = new GameObject("Player").AddComponent<Player>();
        // the fixture is made once per run, so the plugin loads and patches once
        new GameObject("BepInEx").AddComponent<Plugin>();
    }

    /// <summary>what each test starts from: idols on, every roll a hit, weapon idols, logged</summary>
    internal void Reset()
    {
        Plugin.Enabled.Value = Plugin.LogDrops.Value = Plugin.RequirePlayerKill.Value = true;
        Plugin.SummonsDrop.Value = false;
        // 1000 times any base chance of 0.1% or more reaches the cap of 1
        Plugin.GlobalMultiplier.Value = 1000f;
        Plugin.WeaponShare.Value = 100f;
    }

    /// <summary>a creature as the game has it, last hit by the player</summary>
    internal GameObject Creature(string name, float health = 100f, bool monster = true)
    {
        var creature = new GameObject(name);
        Humanoid character = creature.AddComponent<Humanoid>();
        character.m_health = health;
        // an attack, without which the creature is never auto-added
        character.m_defaultItems = new[] { new GameObject("attack") };
        // the player's hit satisfies RequirePlayerKill
        character.m_lastHit = new HitData { m_attacker = Player };
        if (monster) creature.AddComponent<MonsterAI>();
        creature.AddComponent<ZNetView>();
        creature.AddComponent<CharacterDrop>();
        return creature;
    }

    /// <summary>the creature dies: the names of what it drops</summary>
    internal static string Kill(GameObject creature) =>
        string.Join(", ", creature.GetComponent<CharacterDrop>().OnDeath().Select(Utils.GetPrefabName));

    /// <summary>what the mod logs while an action runs</summary>
    internal static string Logged(Action action)
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }
}

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<Game>
{
}
