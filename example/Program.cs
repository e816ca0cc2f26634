// the host's part: the world as the game sets it up, the plugin loaded as BepInEx loads it,
// then a player kills each creature named on the command line, as Name or Name:stars
using System;
using System.Linq;
using IdolDrops;
using UnityEngine;

var items = new GameObject("ObjectDB").AddComponent<ObjectDB>();
// a weapon and an armor idol for each tier 0 to 7
for (int tier = 0; tier <= 7; tier++)
    foreach (string kind in new[] { "Weapon", "Armor" })
        items.m_items.Add(new GameObject($"Upgrader{tier}{kind}"));
new GameObject("Meadows").AddComponent<Heightmap>().m_biome = Heightmap.Biome.Meadows;
new GameObject("SpawnSystem").AddComponent<SpawnSystem>();

new GameObject("BepInEx").AddComponent<Plugin>();

Player player = new GameObject("Player").AddComponent<Player>();
foreach (string arg in args)
{
    string[] parts = arg.Split(':');
    var creature = new GameObject(parts[0]);
    Humanoid character = creature.AddComponent<Humanoid>();
    // level is stars plus one: Name:2 is level 3, a bare name level 1
    character.m_level = parts.Length > 1 ? int.Parse(parts[1]) + 1 : 1;
    character.m_health = 100f;
    character.m_defaultItems = new[] { new GameObject("attack") };
    // a player's kill, which RequirePlayerKill asks for
    character.m_lastHit = new HitData { m_attacker = player };
    creature.AddComponent<MonsterAI>();
    creature.AddComponent<ZNetView>();
    var dropped = creature.AddComponent<CharacterDrop>().OnDeath();
    Console.WriteLine($"{arg}: {(dropped.Count == 0 ? "nothing" : string.Join(", ", dropped.Select(Utils.GetPrefabName)))}");
}
