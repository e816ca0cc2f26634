/*
 * Checks what a listed creature and a boss drop, how the chance grows with stars and events, when
 * no idol drops, and how DropRules.Build turns the setting texts into rules and warnings. Like the
 * auto tests it shares one Game and starts from Reset, where a multiplier of 1000 makes every roll
 * a hit; the events list and a removed item are restored in a finally.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace IdolDrops.Tests;

[Collection("game")]
public class DropTests
{
    private readonly Game _game;

    public DropTests(Game game)
    {
        _game = game;
        game.Reset();
    }

    [Fact]
    public void ListedCreatureDropsItsTiersIdolAsTheSettingsSayAndABossAlways()
    {
        // Troll is listed at tier 1; WeaponShare 0 turns its idol to armor, and a multiplier of 0
        // stops it.
        Assert.Equal("Upgrader1Weapon", Game.Kill(_game.Creature("Troll")));
        Plugin.WeaponShare.Value = 0f;
        Assert.Equal("Upgrader1Armor", Game.Kill(_game.Creature("Troll")));
        Plugin.GlobalMultiplier.Value = 0f;
        Assert.Equal("", Game.Kill(_game.Creature("Troll")));

        // the boss is last hit by a wolf and the multiplier is still 0, yet it drops its tier 0
        // idol, as armor since WeaponShare is still 0.
        GameObject boss = _game.Creature("Eikthyr");
        boss.GetComponent<Character>().m_lastHit.m_attacker = _game.Creature("Wolf").GetComponent<Character>();
        Assert.Equal("Upgrader0Armor", Game.Kill(boss));
    }

    [Fact]
    public void ChanceCountsStarsUpToMaxStarsAndEvents()
    {
        Plugin.GlobalMultiplier.Value = Plugin.EventMultiplier.Value = Plugin.ChancePerStar.Value = 2f;
        Plugin.MaxStars.Value = 2;
        GameObject troll = _game.Creature("Troll");
        // level 5 is 4 stars, held to MaxStars 2: a base of 2.5% × 4 for stars × 2 global gives
        // 20%.
        troll.GetComponent<Character>().m_level = 5;
        Assert.Contains("2 star, tier 1, chance 20%, roll", Game.Logged(() => Game.Kill(troll)));

        GameObject summoned = _game.Creature("Troll");
        summoned.GetComponent<MonsterAI>().m_eventCreature = true;
        // at 0 stars the event ×2 and the global ×2 give 2.5% × 4 = 10%.
        Assert.Contains("0 star, tier 1, chance 10% (event)", Game.Logged(() => Game.Kill(summoned)));

        // the event's circle of radius 20 around 10, 0, 10 holds the origin, about 14.1 away,
        // where the creature dies.
        _game.Events.m_events.Add(new PersistentEventSystem.Event { m_position = new Vector3(10f, 0f, 10f), m_radius = 20f });
        try { Assert.Contains("chance 10% (event)", Game.Logged(() => Game.Kill(_game.Creature("Troll")))); }
        finally { _game.Events.m_events.Clear(); }
    }

    [Fact]
    public void NoIdolWhenTheModIsOffOrTheItemDatabaseLacksIt()
    {
        Plugin.Enabled.Value = false;
        Assert.Equal("", Game.Kill(_game.Creature("Troll")));

        Plugin.Enabled.Value = true;
        GameObject idol = _game.Items.GetItemPrefab("Upgrader1Weapon");
        // the idol is taken out of the item database to raise the warning, and put back whatever
        // happens.
        _game.Items.m_items.Remove(idol);
        try
        {
            string log = Game.Logged(() => Assert.Equal("", Game.Kill(_game.Creature("Troll"))));
            Assert.Contains("[Warning:IdolDrops] Troll: idol Upgrader1Weapon not found in the item database", log);
        }
        finally { _game.Items.m_items.Add(idol); }
    }

    [Fact]
    public void ChanceMultipliesPerStarEventAndGlobalWithinZeroToOne()
    {
        // percents become fractions, so 1% is 0.01; 2 stars at ×2 give 0.04, and -1 stars counts
        // as 0.
        Assert.Equal(0.01f, DropRules.Chance(1f, 0, 2f, false, 3f, 1f), 6);
        Assert.Equal(0.04f, DropRules.Chance(1f, 2, 2f, false, 3f, 1f), 6);
        Assert.Equal(0.01f, DropRules.Chance(1f, -1, 2f, false, 3f, 1f), 6);
        // the event ×3 on top gives 0.12; a global 0.5 halves 0.01; 50% × 4 × 3 is held at 1 and a
        // negative global at 0.
        Assert.Equal(0.12f, DropRules.Chance(1f, 2, 2f, true, 3f, 1f), 6);
        Assert.Equal(0.005f, DropRules.Chance(1f, 0, 2f, false, 3f, 0.5f), 6);
        Assert.Equal(1f, DropRules.Chance(50f, 2, 2f, true, 3f, 1f));
        Assert.Equal(0f, DropRules.Chance(1f, 0, 2f, false, 3f, -1f));
    }

    [Fact]
    public void BuildSkipsEachBadEntryWithAWarningAndABossReplacesItsClassRule()
    {
        var warnings = new List<string>();
        // the lists go by class index, so A:0 lands in the first list, Swarm, and its repeat in
        // Common is skipped; D and E come from the second and fourth lists.
        Dictionary<string, Rule> rules = DropRules.Build(new[] { "A:0, B:9, C", "A:1, D:2", "", "E:3", "" },
            DropRules.DefaultPercents, "D:4, X:1, E:abc", "E:5, Z:8", warnings);

        // warnings come in the order lists, overrides, bosses; a name in no class list takes no
        // override, and tiers above 7 are refused.
        Assert.Equal(new[]
        {
            "\"C\" is not Name:value, skipped", "Swarm: B has no tier from 0 to 7, skipped",
            "Common: A is already in another list, skipped", "Overrides: X is in no class list, skipped",
            "Overrides: E has no valid percent, skipped", "Bosses: Z has no tier from 0 to 7, skipped"
        }, warnings);
        Assert.Equal(new[] { "A", "D", "E" }, rules.Keys);
        // A keeps its list's default percent, D keeps tier 2 with the override's 4%, and E's boss
        // entry replaces its class rule with tier 5 and a certain drop.
        Assert.Equal(new Rule { Tier = 0, Percent = 0.5f }, rules["A"]);
        Assert.Equal(new Rule { Tier = 2, Percent = 4f }, rules["D"]);
        Assert.Equal(new Rule { Tier = 5, Percent = 100f, Boss = true }, rules["E"]);
    }
}
