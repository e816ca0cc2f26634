using System;
using System.Collections.Generic;
using System.Globalization;

namespace IdolDrops;

/// <summary>
/// what a creature may drop. the class lists group a creature by how common it is, and a
/// class carries one chance at every tier; Overrides moves a creature to its own chance.
/// tier is the drop's level, 0 to 7
/// </summary>
internal static class DropRules
{
    /// <summary>the highest tier a creature can drop</summary>
    internal const int MaxTier = 7;

    /// <summary>the five classes, from most common to rarest</summary>
    internal static readonly string[] Classes = { "Swarm", "Common", "Uncommon", "Strong", "Rare" };
    /// <summary>
    /// Percent at 0 stars, in the order of Classes: Swarm 0.5% up to Rare 5%.
    /// </summary>
    internal static readonly float[] DefaultPercents = { 0.5f, 0.67f, 1f, 2.5f, 5f };

    /// <summary>
    /// the default class lists, one per class in the order of Classes, as Name:tier
    /// </summary>
    internal static readonly string[] DefaultLists =
    {
        // Swarm
        "Greyling:0, Neck:0, Leech:2, Bat_Swamp:2, Bat:3, Leech_cave:3, Tick:5, SeekerBrood:5, " +
            "Charred_Twitcher:6, BlobMorkMini:7",
        // Common
        "Boar:0, Skeleton_Meadows:0, Skeleton_Meadows_noarcher:0, Greydwarf:1, Skeleton:1, " +
            "Skeleton_NoArcher:1, Draugr:2, Draugr_sleeping:2, Draugr_Ranged:2, Draugr_Ranged_sleeping:2, " +
            "Skeleton_Swamps:2, Skeleton_Swamps_noarcher:2, Wolf:3, Skeleton_Mountains:3, " +
            "Skeleton_Mountains_noarcher:3, Goblin:4, GoblinArcher:4, Seeker:5, Charred_Melee:6, " +
            "Charred_Archer:6, Asksvin_hatchling:6, Elaking:7, Greydwarf_Frozen:7, Skeleton_DeepNorth:7, " +
            "GoblinDeepNorth:7",
        // Uncommon
        "Greydwarf_Shaman:1, Ghost:1, Ghost_sleeping:1, Blob:2, Surtling:2, Hatchling:3, Ulv:3, " +
            "BlobFrost:3, Deathsquito:4, GoblinShaman:4, BlobTar:4, Dverger:5, DvergerMage:5, " +
            "DvergerMageFire:5, DvergerMageIce:5, DvergerMageSupport:5, Asksvin:6, Volture:6, BlobLava:6, " +
            "DvergerAshlands:6, ElakingLantern:7, Greydwarf_Shaman_Frozen:7, ShadowPerson:7, BlobMork:7, " +
            "DvergerDeepNorth:7",
        // Strong
        "Greydwarf_Elite:1, Troll:1, Troll_sleeping:1, Bjorn:1, Bjorn_sleeping:1, " +
            "Draugr_Elite:2, Draugr_Elite_sleeping:2, BlobElite:2, Wraith:2, Serpent:2, " +
            "Fenring:3, Fenring_Cultist:3, GoblinBrute:4, Lox:4, Unbjorn:4, " +
            "Charred_Mage:6, BonemawSerpent:6, Barka:7, TrollFrost:7, ElakingMole:7, " +
            "FallenWarrior:7",
        // Rare
        "Skeleton_Poison:1, Skeleton_Hildir_nochest:1, Abomination:2, Writhan:2, BogWitchKvastur:2, " +
            "StoneGolem:3, Fenring_Cultist_Hildir_nochest:3, GoblinBruteBros_nochest:4, GoblinShaman_Hildir_nochest:4, " +
            "SeekerBrute:5, Gjall:5, Morgen:6, Morgen_NonSleeping:6, FallenValkyrie:6, Charred_Melee_Dyrnwyn:6, " +
            "JotunWarrior:7, JotunWarriorDualWield:7, JotunWitch:7",
    };

    /// <summary>creatures with a chance of their own instead of their class's, as Name:percent</summary>
    internal const string DefaultOverrides = "Tick:0.2, SeekerBrood:0.2";

    /// <summary>the bosses, each a certain drop at the tier of its arena, as "Name:tier"</summary>
    internal const string DefaultBosses =
        "Eikthyr:0, gd_king:1, Bonemass:2, Dragon:3, GoblinKing:4, SeekerQueen:5, Fader:6, " +
        "FrozenKing_p3:7, Skeleton_Hildir:1, Fenring_Cultist_Hildir:3, GoblinBrute_Hildir:4, " +
        "GoblinBruteBros:4, GoblinShaman_Hildir:4";

    /// <summary>
    /// creatures never added on their own: animals, summons, and creatures that are part
    /// of another. comma separated
    /// </summary>
    internal const string DefaultExcluded =
        "Deer, Deer_White, Chicken, Hen, Boar_piggy, Wolf_cub, Lox_Calf, Moose, Moose_calf, Seal, Seal_Pup, Hare, " +
            "Troll_Summoned, Charred_Twitcher_Summoned, Charred_Melee_Fader, Charred_Archer_Fader, Skeleton_aspect, BlobAspect, " + // animals, and summons
            "Skeleton_Friendly, Mistile, TentaRoot, Tendril, Tendril_back, DvergerTest, TrainingDummy, Hive, TheHive, " + // not combat, not theirs
            "Goblin_Gem, Ghost_Void, Ghost_old, TentaRoot_wild, FrozenKing_0, FrozenKing_p2, Aspect_Bonemass, Aspect_Eikthyr, Aspect_Elder, Aspect_Fader, Aspect_Moder, Aspect_SeekerQueen, Aspect_TentaRoot, Aspect_Yagluth";

    /// <summary>spawns an hour at or above which an auto-added creature is no rarer than Common</summary>
    internal const float CommonRate = 50f;
    internal const float SwarmRate = 300f;    // ... and Swarm at this rate
    internal static readonly float[] BaselineHealth = {30, 40, 100, 75, 175, 200, 400, 175}; // an ordinary creature's health at each tier
    /// <summary>
    /// Four steps give classes 0 to 4, one for each entry in Classes.
    /// </summary>
    internal static readonly float[] ClassRatios = { 0.4f, 1.1f, 2.5f, 20f }; // each ratio of health over the baseline reached raises it a class

    /// <summary>the health at which an auto-added boss drops at each tier</summary>
    internal static readonly float[] BossHealth = { 500, 2500, 5000, 7500, 10000, 12500, 25000, 30000 };

    /// <summary>
    /// the rules from the class lists, the overrides and the bosses; a bad entry is skipped
    /// with a warning
    /// </summary>
    internal static Dictionary<string, Rule> Build(string[] lists, float[] percents, string overrides,
        string bosses, List<string> warnings)
    {
        // Ordinal comparison, so a name must match the prefab name exactly, case included.
        var rules = new Dictionary<string, Rule>(StringComparer.Ordinal);
        // lists, percents and Classes share an index, so percents and Classes need at least as
        // many entries as lists.
        for (int i = 0; i < lists.Length; i++)
        {
            foreach (KeyValuePair<string, string> pair in ParsePairs(lists[i], warnings))
            {
                if (!TryTier(pair.Value, out int tier))
                {
                    warnings.Add($"{Classes[i]}: {pair.Key} has no tier from 0 to {MaxTier}, skipped");
                    continue;
                }
                // The first list a name appears in wins, and later duplicates are dropped.
                if (rules.ContainsKey(pair.Key))
                {
                    warnings.Add($"{Classes[i]}: {pair.Key} is already in another list, skipped");
                    continue;
                }
                rules[pair.Key] = new Rule { Tier = tier, Percent = percents[i] };
            }
        }

        // an override changes the chance of a creature already in a class list
        foreach (KeyValuePair<string, string> pair in ParsePairs(overrides, warnings))
        {
            if (!TryPercent(pair.Value, out float percent))
            {
                warnings.Add($"Overrides: {pair.Key} has no valid percent, skipped");
                continue;
            }
            // An override never adds a creature. It only changes the chance of one already listed.
            if (!rules.TryGetValue(pair.Key, out Rule rule))
            {
                warnings.Add($"Overrides: {pair.Key} is in no class list, skipped");
                continue;
            }
            rule.Percent = percent;
            rules[pair.Key] = rule;
        }

        // a boss is a certain drop at its tier, in place of any class rule
        foreach (KeyValuePair<string, string> pair in ParsePairs(bosses, warnings))
        {
            if (!TryTier(pair.Value, out int tier))
            {
                warnings.Add($"Bosses: {pair.Key} has no tier from 0 to {MaxTier}, skipped");
                continue;
            }
            // Bosses come last, replacing any class rule or override of the same name. A later
            // boss entry replaces an earlier one.
            rules[pair.Key] = new Rule { Tier = tier, Percent = 100f, Boss = true };
        }
        return rules;
    }

    /// <summary>
    /// the parses skip a bad pair and say so, so a half-edited list still does the rest
    /// </summary>
    internal static List<KeyValuePair<string, string>> ParsePairs(string value, List<string> warnings)
    {
        var pairs = new List<KeyValuePair<string, string>>();
        // Null reads as empty, and blanks between commas are passed over without a warning.
        foreach (string pair in (value ?? "").Split(','))
        {
            if (pair.Trim().Length == 0) continue;
            string[] parts = pair.Split(':');
            // Both "Troll" and "Troll:1:2" are rejected, since each must be exactly one name and
            // one value.
            if (parts.Length == 2 && parts[0].Trim().Length > 0 && parts[1].Trim().Length > 0)
                pairs.Add(new KeyValuePair<string, string>(parts[0].Trim(), parts[1].Trim()));
            else
                warnings.Add($"\"{pair.Trim()}\" is not Name:value, skipped");
        }
        return pairs;
    }

    /// <summary>
    /// Invariant culture, so a tier parses the same on any system locale.
    /// </summary>
    private static bool TryTier(string text, out int tier) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out tier) &&
        tier >= 0 && tier <= MaxTier;

    /// <summary>
    /// "0.2" reads with a dot whatever the locale. Both 0 and 100 are allowed.
    /// </summary>
    private static bool TryPercent(string text, out float percent) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out percent) &&
        percent >= 0 && percent <= 100;

    // the chance at a number of stars, with the event and global multipliers, from 0 to 1
    internal static float Chance(float percent, int stars, float perStar, bool fromEvent,
        float eventMultiplier, float globalMultiplier)
    {
        // For example, 1% with 2 stars at 2 per star is 0.04. An event at 2× makes it 0.08, and a
        // global 1× leaves 8%. Negative stars count as 0.
        double chance = percent / 100.0 * Math.Pow(perStar, Math.Max(0, stars));
        if (fromEvent) chance *= eventMultiplier;
        chance *= globalMultiplier;
        // Clamped so large multipliers give a certain drop and negative ones give no chance.
        return (float)Math.Max(0.0, Math.Min(1.0, chance));
    }

    // "Upgrader5Weapon" or "Upgrader5Armor"
    internal static string IdolName(int tier, bool weapon) => $"Upgrader{tier}{(weapon ? "Weapon" : "Armor")}";

    /// <summary>
    /// why a creature gets no idol, from the game's own rule: loot counts for its killer
    /// unless the last thing that hit it had an attacker and that was no player. null when
    /// one did, with a note if the last hit had no attacker but a player hit it
    /// </summary>
    internal static string PlayerKillSkip(bool lastHitHasAttacker, bool lastHitByPlayer,
        int playersWhoHit, out string note)
    {
        note = null;
        // With an attacker on the last hit, that attacker alone decides.
        if (lastHitHasAttacker)
            return lastHitByPlayer ? null : "last hit not from a player";
        // A last hit without an attacker still counts when the game records any player hit.
        if (playersWhoHit <= 0) return "last hit had no attacker and no player hit it";
        note = "last hit without attacker (damage over time), a player hit it";
        return null;
    }

    /// <summary>names as given, minus blanks</summary>
    internal static HashSet<string> ParseNames(string value)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        // Case sensitive, and a repeated name is kept once.
        foreach (string name in (value ?? "").Split(','))
            if (name.Trim().Length > 0) set.Add(name.Trim());
        return set;
    }

    /// <summary>
    /// the tier of the lowest biome among Heightmap.Biome flags: Meadows 0, Black Forest 1,
    /// Swamp and Ocean 2, Mountain 3, Plains 4, Mistlands 5, Ashlands 6, Deep North 7
    /// </summary>
    internal static int BiomeTier(int biomes)
    {
        Heightmap.Biome[] bits =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Ocean,
            Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands,
            Heightmap.Biome.DeepNorth
        };
        // Lines up with bits by index, so Swamp and Ocean both give 2.
        int[] tiers = { 0, 1, 2, 2, 3, 4, 5, 6, 7 };
        for (int i = 0; i < bits.Length; i++)
            if ((biomes & (int)bits[i]) != 0) return tiers[i]; // first match only; tiers are from lowest up
        return -1; // no biome the mod knows: leave it alone
    }

    /// <summary>the highest tier whose BossHealth the health reaches</summary>
    internal static int BossHealthTier(float health)
    {
        // Health below every step gives 0. This needs BossHealth to rise; for example, 8000
        // reaches 7500 and gives tier 3.
        int tier = 0;
        for (int i = 0; i < BossHealth.Length; i++)
            if (health >= BossHealth[i]) tier = i;
        return tier;
    }

    /// <summary>
    /// a spawner's creatures an hour, from interval, chance % and the group size
    /// </summary>
    internal static float SpawnRate(float interval, float chance, int groupMin, int groupMax) =>
        interval <= 0f ? 0f :
        3600f / interval * (chance / 100f) * (groupMin + groupMax) / 2f;

    /// <summary>
    /// the class of an auto-added creature: a class up for each of ClassRatios its health
    /// reaches over its tier's baseline. one that spawns often is at most Common, or Swarm
    /// </summary>
    internal static int AutoClass(float health, int tier, float rate)
    {
        // The tier is clamped only for this lookup, so any tier finds a baseline.
        float ratio = health / BaselineHealth[Math.Max(0, Math.Min(MaxTier, tier))];
        int cls = 0;
        // For example, health 300 at tier 2 is a ratio of 3. That passes 0.4, 1.1 and 2.5, giving
        // class 3 (Strong).
        foreach (float at in ClassRatios) if (ratio >= at) cls++;
        // Spawn rate overrides health: 300 or more an hour is always Swarm, and 50 or more is at
        // most Common. The creature above at 60 an hour becomes Common.
        if (rate >= SwarmRate) cls = 0;
        else if (rate >= CommonRate) cls = Math.Min(cls, 1);
        return cls;
    }
}
