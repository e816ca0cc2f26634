/*
 * Checks how a creature in no list gets a rule of its own, what keeps one out, and the helpers
 * that pick its tier, class and boss tier. Every test shares one Game through the "game"
 * collection and starts from Reset; a setting Reset leaves alone, such as a class percent or
 * AutoExcluded, is put back in a finally so the next test finds its default.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace IdolDrops.Tests;

[Collection("game")]
public class AutoTests
{
    private readonly Game _game;

    public AutoTests(Game game)
    {
        _game = game;
        game.Reset();
    }

    [Fact]
    public void CreatureInNoListGetsItsRuleFromTheSpawnListsOrTheBiomeItDiesIn()
    {
        // Spawnling spawns in Plains or BlackForest, whose lowest tier is 1, and its spawn data of
        // a 100 s interval, chance 100 and a group of one is written as 36 per hour.
        GameObject spawner = _game.Creature("Spawnling", 30f);
        _game.Spawns.m_spawners.Add(new SpawnSystem.SpawnData
        {
            m_prefab = spawner, m_biome = Heightmap.Biome.Plains | Heightmap.Biome.BlackForest, m_spawnInterval = 100f
        });
        GameObject lost = _game.Creature("Lostling");
        lost.transform.position = new Vector3(1000f, 0f, 1000f);

        // with the global multiplier at 1 and Common's percent at 100, the 0-star chance comes out
        // at exactly 100%.
        Plugin.GlobalMultiplier.Value = 1f;
        Plugin.Percents[1].Value = 100f;
        try
        {
            Assert.Contains("Spawnling: drops Upgrader1Weapon, 0 star, tier 1, chance 100%",
                Game.Logged(() => Game.Kill(spawner)));
        }
        finally { Plugin.Percents[1].Value = DropRules.DefaultPercents[1]; }
        // Biomeling is in no spawn list and dies at the origin inside the Meadows heightmap, so
        // its tier comes from there; Lostling dies at 1000, 1000 outside every heightmap and gets
        // no rule. Two Biomeling kills still write one line.
        Plugin.GlobalMultiplier.Value = 1000f;
        Assert.Contains("(auto, tier from death biome)", Game.Logged(() =>
        {
            Assert.Equal("Upgrader0Weapon", Game.Kill(_game.Creature("Biomeling")));
            Assert.Equal("Upgrader0Weapon", Game.Kill(_game.Creature("Biomeling")));
            Assert.Equal("", Game.Kill(lost));
        }));

        // the boss drops even at a multiplier of 0, and its 5000 health gives tier 2.
        Plugin.GlobalMultiplier.Value = 0f;
        GameObject boss = _game.Creature("Bossling", 5000f);
        boss.GetComponent<Character>().m_boss = true;
        Assert.Equal("Upgrader2Weapon", Game.Kill(boss));

        // the auto file lands in the fixture's folder beside the settings file.
        string[] written = File.ReadAllLines(Path.Combine(Game.Folder, "eldero.IdolDrops.auto.txt"));
        Assert.Single(written, line => line.StartsWith("Common: Spawnling:1 ") && line.Contains("spawn rate 36 per hour, tier from spawn list"));
        Assert.Single(written, line => line.StartsWith("Strong: Biomeling:0 ") && line.Contains("tier from death biome"));
        Assert.Single(written, line => line.StartsWith("Bosses: Bossling:2 "));
        Assert.DoesNotContain(written, line => line.Contains("Lostling"));
    }

    [Fact]
    public void SkipReasonsAndAutoExcludedKeepACreatureOut()
    {
        GameObject animal = _game.Creature("Grazer");
        animal.GetComponent<Character>().m_faction = Character.Faction.AnimalsVeg;
        GameObject passive = _game.Creature("Sleeper");
        passive.GetComponent<MonsterAI>().m_passiveAggresive = true;
        GameObject baby = _game.Creature("Babyling");
        baby.AddComponent<Growup>();
        GameObject unarmed = _game.Creature("Unarmed");
        unarmed.GetComponent<Humanoid>().m_defaultItems = new GameObject[0];

        string log = Game.Logged(() =>
        {
            // Wanderer is made without a MonsterAI.
            foreach (GameObject creature in new[] { animal, _game.Creature("Wanderer", monster: false), passive, baby, unarmed })
                Assert.Equal("", Game.Kill(creature));
        });
        Assert.Contains("Grazer: not auto-added, faction AnimalsVeg", log);
        Assert.Contains("Wanderer: not auto-added, no monster AI (an animal)", log);
        Assert.Contains("Sleeper: not auto-added, passive until attacked", log);
        Assert.Contains("Babyling: not auto-added, a baby that grows up", log);
        Assert.Contains("Unarmed: not auto-added, no attacks", log);

        // Excludling is a new creature each time under one name: it drops once auto-added, drops
        // nothing once its name joins AutoExcluded, and drops again when the default list is back.
        Assert.Equal("Upgrader0Weapon", Game.Kill(_game.Creature("Excludling")));
        Plugin.AutoExcluded.Value = "Deer, Excludling";
        try { Assert.Equal("", Game.Kill(_game.Creature("Excludling"))); }
        finally { Plugin.AutoExcluded.Value = DropRules.DefaultExcluded; }
        Assert.Equal("Upgrader0Weapon", Game.Kill(_game.Creature("Excludling")));
    }

    [Fact]
    public void AutoRulesTakeTheLowestBiomeHealthClassesSpawnRatesAndBossHealth()
    {
        // a creature of several biomes takes the lowest tier among them; 128 names no biome here
        // and gives -1.
        Assert.Equal(1, DropRules.BiomeTier((int)(Heightmap.Biome.Plains | Heightmap.Biome.BlackForest | Heightmap.Biome.Mountain)));
        Assert.Equal(2, DropRules.BiomeTier((int)(Heightmap.Biome.Ocean | Heightmap.Biome.DeepNorth)));
        Assert.Equal(5, DropRules.BiomeTier((int)(Heightmap.Biome.Mistlands | Heightmap.Biome.AshLands)));
        Assert.Equal(-1, DropRules.BiomeTier(128));

        // health alone sets the class, but a high spawn rate pulls 600 health down from class 4 to
        // 1 at 50 per hour and to 0 at 300.
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, new[] { 11f, 12f, 33f, 75f, 600f }.Select(h => DropRules.AutoClass(h, 0, 0f)));
        Assert.Equal(2, DropRules.AutoClass(200f, 9, 0f));
        Assert.Equal(1, DropRules.AutoClass(600f, 0, 50f));
        Assert.Equal(0, DropRules.AutoClass(600f, 0, 300f));

        // both cases fit 3600 / interval × chance / 100 × the average group size, as 36 × 0.5 × 2
        // = 36; a zero interval gives 0.
        Assert.Equal(36f, DropRules.SpawnRate(100f, 50f, 1, 3));
        Assert.Equal(0f, DropRules.SpawnRate(0f, 50f, 1, 3));

        // 2499 health still gives tier 0, and a very large health is held at tier 7.
        Assert.Equal(new[] { 0, 0, 2, 7 }, new[] { 100f, 2499f, 5000f, 1e6f }.Select(DropRules.BossHealthTier));
    }
}
