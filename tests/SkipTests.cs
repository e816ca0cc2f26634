/*
 * Checks the kills that give no idol: creatures spawned by another creature, tamed ones, player
 * summons, kills whose last hit came from a non-player or had no attacker, and creatures that
 * already drop an idol. Each skip is logged with its reason, and SummonsDrop and RequirePlayerKill
 * lift their skips. An empty string from Game.Kill means nothing dropped.
 */
using System.Collections;
using UnityEngine;
using Xunit;

namespace IdolDrops.Tests;

[Collection("game")]
public class SkipTests
{
    private readonly Game _game;

    /// <summary>
    /// xUnit builds a new instance for each test, so the shared game is reset before every one.
    /// </summary>
    public SkipTests(Game game)
    {
        _game = game;
        game.Reset();
    }

    [Fact]
    public void CreaturesSpawnedByAnotherAreMarkedAndDropOnlyWithSummonsDrop()
    {
        GameObject troll = _game.Creature("Troll");
        SpawnAbility ability = new GameObject("Summoner").AddComponent<SpawnAbility>();
        ability.m_spawnPrefab = new[] { troll };
        // Spawn is an iterator. One MoveNext runs it to its first yield, where Current holds the
        // summoned object.
        IEnumerator summon = ability.Spawn();
        summon.MoveNext();
        TriggerSpawner trigger = new GameObject("Spawner").AddComponent<TriggerSpawner>();
        trigger.m_creaturePrefab = troll;
        GameObject dropper = _game.Creature("Dropper", monster: false);
        dropper.GetComponent<CharacterDrop>().m_drops.Add(troll);
        // Three spawn routes are covered: an ability, a trigger spawner and the death drop of a
        // non-monster creature.
        GameObject[] spawned = { (GameObject)summon.Current, trigger.Spawn(), dropper.GetComponent<CharacterDrop>().OnDeath()[0] };

        // The unspawned original still drops, so any missing idol below comes only from the spawn
        // mark.
        Assert.Equal("Upgrader1Weapon", Game.Kill(troll));
        foreach (GameObject creature in spawned)
        {
            Assert.Equal("Troll(Clone)", creature.name);
            // The setting is flipped inside the loop for each creature, so it is read at kill
            // time.
            Plugin.SummonsDrop.Value = false;
            Assert.Contains("Troll: no idol, spawned by another creature", Game.Logged(() => Assert.Equal("", Game.Kill(creature))));
            Plugin.SummonsDrop.Value = true;
            Assert.Equal("Upgrader1Weapon", Game.Kill(creature));
        }
    }

    [Fact]
    public void TamedSummonedCreatureKilledAndSecondIdolsGetNone()
    {
        GameObject tamed = _game.Creature("Troll");
        tamed.GetComponent<Character>().m_tamed = true;
        GameObject summon = _game.Creature("Troll");
        summon.GetComponent<Character>().m_faction = Character.Faction.PlayerSpawned;
        GameObject killedByWolf = _game.Creature("Troll");
        killedByWolf.GetComponent<Character>().m_lastHit.m_attacker = _game.Creature("Wolf").GetComponent<Character>();
        GameObject bled = _game.Creature("Troll");
        // A null attacker stands for damage over time, as the note in the last test says.
        bled.GetComponent<Character>().m_lastHit.m_attacker = null;
        GameObject hasIdol = _game.Creature("Troll");
        hasIdol.GetComponent<CharacterDrop>().m_drops.Add(_game.Items.GetItemPrefab("Upgrader3Armor"));

        string log = Game.Logged(() =>
        {
            foreach (GameObject creature in new[] { tamed, summon, killedByWolf, bled }) Assert.Equal("", Game.Kill(creature));
            Assert.Equal("Upgrader3Armor", Game.Kill(hasIdol));
        });
        Assert.Contains("Troll: no idol, tamed", log);
        Assert.Contains("Troll: no idol, player summon", log);
        Assert.Contains("Troll: no idol, last hit not from a player", log);
        Assert.Contains("Troll: no idol, last hit had no attacker and no player hit it", log);
        Assert.Contains("Troll: no idol, it already drops an idol", log);

        // Recording one attacker on the creature's ZDO makes the bled kill count as a player kill.
        bled.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_attackers, 1);
        Assert.Contains("a player hit it", Game.Logged(() => Assert.Equal("Upgrader1Weapon", Game.Kill(bled))));
        Plugin.RequirePlayerKill.Value = false;
        Assert.Equal("Upgrader1Weapon", Game.Kill(killedByWolf));
    }

    [Fact]
    public void PlayerKillSkipCountsTheLastAttackerOrElseThePlayersWhoHit()
    {
        // As these cases show, a present attacker decides the result. Three players hitting does
        // not save a kill whose last hit came from a non-player, and the hit count matters only
        // when there is no attacker.
        Assert.Null(DropRules.PlayerKillSkip(true, true, 0, out string note));
        Assert.Null(note);
        Assert.Equal("last hit not from a player", DropRules.PlayerKillSkip(true, false, 3, out _));
        Assert.Equal("last hit had no attacker and no player hit it", DropRules.PlayerKillSkip(false, false, 0, out _));
        Assert.Null(DropRules.PlayerKillSkip(false, false, 2, out note));
        Assert.Equal("last hit without attacker (damage over time), a player hit it", note);
    }
}
