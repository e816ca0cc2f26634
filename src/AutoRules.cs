using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace IdolDrops;

/// <summary>
/// a creature with no rule of its own gets one from where it turns up. this is learned
/// from the spawn lists on its first death, or else taken from the biome it dies in. a
/// boss is a certain idol, at least at the tier its health reaches
/// </summary>
internal static class AutoRules
{
    /// <summary>
    /// One record per creature name, kept until SetExcluded clears the cache. The death biome is
    /// never stored here, because it depends on where each creature dies.
    /// </summary>
    private class Info
    {
        /// <summary>why it gets no idol at all, or null</summary>
        public string Skip;
        /// <summary>the tier from the spawn lists, or -1 where none has it</summary>
        public int SpawnTier = -1;
        public bool Boss;
        public float Health;
        /// <summary>
        /// The highest spawns an hour from any single spawner that has the creature, not the sum
        /// across spawners.
        /// </summary>
        public float Rate;
    }

    /// <summary>
    /// Null if the field is not found. In that case Learn sees no lists and keeps returning null.
    /// </summary>
    private static readonly FieldInfo SpawnInstances =
        HarmonyLib.AccessTools.Field(typeof(SpawnSystem), "m_instances");

    private static readonly Dictionary<string, Info> Cache = new(StringComparer.Ordinal);
    // creatures already in the auto list, so each is written once
    private static readonly HashSet<string> Written = new(StringComparer.Ordinal);
    // AutoExcluded, parsed, re-read whenever the value changes
    private static HashSet<string> _excluded = new(StringComparer.Ordinal);

    internal static void SetExcluded(string value)
    {
        _excluded = DropRules.ParseNames(value);
        Cache.Clear(); // a creature no longer excluded gets a rule on its next death
    }

    internal static bool TryGet(Character character, string name, out Rule rule, out string source)
    {
        rule = default;
        source = null;
        // Exclusion is checked before the cache, so an excluded name never reaches Learn.
        if (!Plugin.AutoAddCreatures.Value || _excluded.Contains(name)) return false;

        // A null from Learn is not cached, so a creature that died before the lists loaded is
        // asked about again.
        if (!Cache.TryGetValue(name, out Info info))
        {
            info = Learn(character, name);
            if (info == null) return false; // still loading; look again next death
            Cache[name] = info;
        }
        if (info.Skip != null) return false;

        // The spawn list tier wins. The biome of the death position is used only when no spawn
        // list has the creature.
        int tier = info.SpawnTier;
        source = "spawn list";
        if (tier < 0)
        {
            tier = DropRules.BiomeTier((int)Heightmap.FindBiome(character.transform.position));
            source = "death biome";
        }
        if (tier < 0) return false; // no biome the mod knows: no idol

        if (info.Boss)
        {
            // A boss drops at least at the tier where it spawns or dies, raised when its health
            // reaches a higher BossHealth step. For example, health 6000 in a tier 1 biome gives
            // tier 2.
            tier = Math.Max(tier, DropRules.BossHealthTier(info.Health));
            rule = new Rule { Tier = tier, Percent = 100f, Boss = true };
            Write(name, $"Bosses: {name}:{tier}", info, source);
            return true;
        }

        // The rule is built on every death from the cached facts, so a changed class percent
        // applies without clearing the cache.
        int cls = DropRules.AutoClass(info.Health, tier, info.Rate);
        rule = new Rule { Tier = tier, Percent = Plugin.ClassPercent(cls) };
        Write(name, $"{DropRules.Classes[cls]}: {name}:{tier}", info, source);
        return true;
    }

    /// <summary>
    /// what a creature is, and where it spawns, if it can be learned now; null while the
    /// spawn lists have not loaded. nothing is learned before the first world does
    /// </summary>
    private static Info Learn(Character character, string name)
    {
        var info = new Info
        {
            Boss = character.IsBoss(),
            Health = character.m_health
        };

        // who it fights: players, animals, player summons and training dummies never count
        Character.Faction faction = character.m_faction;
        // Faction is tested first, so a player summon is reported by faction even if it has
        // monster AI.
        if (faction == Character.Faction.Players || faction == Character.Faction.AnimalsVeg ||
            faction == Character.Faction.PlayerSpawned || faction == Character.Faction.TrainingDummy)
            info.Skip = $"faction {faction}";
        else if (!(character.GetBaseAI() is MonsterAI ai))
            info.Skip = "no monster AI (an animal)";
        else if (ai.m_passiveAggresive && !info.Boss)
            info.Skip = "passive until attacked";
        else if (character.GetComponent<Growup>())
            info.Skip = "a baby that grows up";
        else if (character is Humanoid h && !info.Boss &&
                 Count(h.m_defaultItems) + Count(h.m_randomWeapon) + Count(h.m_randomSets) == 0)
            info.Skip = "no attacks";

        if (info.Skip != null)
        {
            if (Plugin.LogDrops.Value)
                Plugin.Log.LogInfo($"{name}: not auto-added, {info.Skip}");
            // A skipped creature is cached as well, so its reason is logged once per name until
            // the exclusions change.
            return info;
        }

        // where it appears, read through SpawnSystem.m_instances
        var all = SpawnInstances?.GetValue(null) as List<SpawnSystem>;
        // Takes the first instance Unity still counts as alive, passing over destroyed ones.
        SpawnSystem system = all?.FirstOrDefault(s => s);
        if (!system) return null; // the lists have not loaded yet

        int biomes = 0;
        foreach (SpawnSystemList list in system.m_spawnLists)
        {
            if (!list) continue;
            foreach (SpawnSystem.SpawnData spawn in list.m_spawners)
            {
                if (spawn == null || !spawn.m_enabled || !spawn.m_prefab || spawn.m_prefab.name != name)
                    continue;
                // a spawn gated behind an event only turns up while that event runs
                if (!string.IsNullOrEmpty(spawn.m_requiredPersistentEvent)) continue;
                // Biomes from every matching spawner are merged, and BiomeTier then takes the
                // lowest of them.
                biomes |= (int)spawn.m_biome;
                // For example, an interval of 600 s, a 50% chance and groups of 1 to 3 give
                // 3600/600 × 0.5 × 2 = 6 an hour.
                info.Rate = Math.Max(info.Rate, DropRules.SpawnRate(spawn.m_spawnInterval, spawn.m_spawnChance,
                    spawn.m_groupSizeMin, spawn.m_groupSizeMax));
            }
        }
        info.SpawnTier = DropRules.BiomeTier(biomes);
        return info;
    }

    private static int Count(Array items) => items?.Length ?? 0;

    /// <summary>
    /// logs a creature added on its own and appends it to the auto list, once per creature
    /// </summary>
    private static void Write(string name, string entry, Info info, string source)
    {
        string path = Path.Combine(BepInEx.Paths.ConfigPath, "eldero.IdolDrops.auto.txt");
        // The file is read on the first write so names from earlier sessions are not written
        // again. While the set stays empty it is read again on each write.
        if (Written.Count == 0) LoadWritten(path);
        // The name is taken before writing, so a failed write is not retried this session.
        if (!Written.Add(name)) return;

        // The entry is padded to 40 characters so the details line up in the file.
        string line = $"{entry,-40} health {info.Health:0}, spawn rate {info.Rate:0.#} per hour, tier from {source}";
        Plugin.Log.LogInfo($"auto-added {line}");
        try
        {
            if (!File.Exists(path))
                File.WriteAllText(path, "# creatures IdolDrops added on its own. copy an entry into a list " +
                                        "in eldero.IdolDrops.cfg to change it\n");
            File.AppendAllText(path, line + "\n");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"could not write the auto list: {e.Message}"); }
    }

    private static void LoadWritten(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                // An entry "Bosses: Name:tier" splits into Bosses, Name and tier, so the second
                // part is the name. Header lines starting with # are ignored.
                string[] parts = line.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && !line.StartsWith("#")) Written.Add(parts[1]);
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"could not read the auto list: {e.Message}"); }
    }
}
