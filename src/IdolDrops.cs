using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace IdolDrops;

/// <summary>
/// one idol a creature can drop, with its chance at 0 stars
/// </summary>
internal struct Rule
{
    /// <summary>
    /// From 0 to DropRules.MaxTier.
    /// </summary>
    public int Tier;
    /// <summary>
    /// Chance at 0 stars. It is 100 for a boss, which needs no roll.
    /// </summary>
    public float Percent;
    public bool Boss;
}

/// <summary>
/// adds an idol to what a creature drops. a creature with a rule rolls its chance, raised
/// per star and during events; a boss always drops one
/// </summary>
[HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
internal static class AddIdol
{
    /// <summary>
    /// Typed accessors for private fields, so each death avoids a reflection lookup.
    /// </summary>
    private static readonly AccessTools.FieldRef<CharacterDrop, Character> CharacterOf =
        AccessTools.FieldRefAccess<CharacterDrop, Character>("m_character");
    private static readonly AccessTools.FieldRef<Character, HitData> LastHitOf =
        AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

    // after the others', so the drops other mods added are already in the list
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(CharacterDrop __instance,
        List<KeyValuePair<GameObject, int>> __result)
    {
        if (!Plugin.Enabled.Value || __result == null) return;
        Character character = CharacterOf.Invoke(__instance);
        if (!character) return;

        string creature = Utils.GetPrefabName(__instance.gameObject);
        string autoSource = null;
        // A rule from the config comes first. autoSource stays null unless the auto rules supplied
        // one, and the log uses that to tell the two apart.
        if (!Plugin.Rules.TryGetValue(creature, out Rule rule) &&
            !AutoRules.TryGet(character, creature, out rule, out autoSource)) return;

        // This runs only after a rule is found, so a creature with no rule logs nothing.
        string skip = SkipReason(character, rule.Boss, out string note);
        // a creature that already drops an idol gets no second one
        if (skip == null && __result.Any(d => d.Key && d.Key.name.StartsWith("Upgrader")))
            skip = "it already drops an idol";
        if (skip != null)
        {
            if (Plugin.LogDrops.Value) Plugin.Log.LogInfo($"{creature}: no idol, {skip}");
            return;
        }

        // weapon or armor idol, rolled once per drop
        bool weapon = UnityEngine.Random.value * 100f < Plugin.WeaponShare.Value;
        string how = autoSource == null ? "" : $" (auto, tier from {autoSource})";
        // A boss ignores stars, events and the multipliers.
        if (rule.Boss)
        {
            // a boss is a certain drop at its arena tier
            Add(__result, creature, rule.Tier, weapon, "boss" + how);
            return;
        }

        // Level 1 is 0 stars and level 3 is 2 stars, capped at MaxStars.
        int stars = Mathf.Clamp(character.GetLevel() - 1, 0, Plugin.MaxStars.Value);
        bool fromEvent = FromEvent(character);
        float chance = DropRules.Chance(rule.Percent, stars, Plugin.ChancePerStar.Value, fromEvent,
            Plugin.EventMultiplier.Value, Plugin.GlobalMultiplier.Value);
        float roll = UnityEngine.Random.value;
        string detail =
            $"{stars} star, tier {rule.Tier}, chance {chance * 100f:0.###}%{(fromEvent ? " (event)" : "")}, " +
            $"roll {roll * 100f:0.###}{how}{(note == null ? "" : $", {note}")}";
        // The roll runs from 0 to 1 against the chance, so a chance of 0 never drops.
        if (roll < chance) Add(__result, creature, rule.Tier, weapon, detail);
        else if (Plugin.LogDrops.Value) Plugin.Log.LogInfo($"{creature}: no idol, {detail}");
    }

    /// <summary>
    /// why a creature gets no idol, or null, with a note on how a player kill was counted.
    /// tamed creatures and player summons never drop one, nor, unless SummonsDrop is on, a
    /// creature another spawned. a boss needs no player kill
    /// </summary>
    private static string SkipReason(Character character, bool boss, out string note)
    {
        note = null;
        // The tamed and summon checks come before the boss test, so they apply to bosses too.
        if (character.IsTamed()) return "tamed";
        if (character.m_faction == Character.Faction.PlayerSpawned) return "player summon";
        if (!Plugin.SummonsDrop.Value && SummonMark.IsMarked(character)) return "spawned by another creature";
        if (boss || !Plugin.RequirePlayerKill.Value) return null;

        HitData last = LastHitOf.Invoke(character);
        bool hasAttacker = last != null && last.HaveAttacker();
        Character attacker = hasAttacker ? last.GetAttacker() : null;
        // The hit counter is read only when the last hit had no attacker. Otherwise that hit alone
        // decides.
        return DropRules.PlayerKillSkip(hasAttacker, attacker && attacker.IsPlayer(),
            hasAttacker ? 0 : PlayersWhoHit(character), out note);
    }

    /// <summary>how many players have credit for the creature's damage</summary>
    private static int PlayersWhoHit(Character character)
    {
        ZNetView view = character.GetComponent<ZNetView>();
        var zdo = view ? view.GetZDO() : null;
        // With no network view or ZDO this is 0, which counts as no player having hit it.
        return zdo?.GetInt(ZDOVars.s_attackers, 0) ?? 0;
    }

    /// <summary>an event creature, or one that dies where an event runs</summary>
    private static bool FromEvent(Character character)
    {
        if (character.GetBaseAI() is MonsterAI ai && ai.IsEventCreature()) return true;
        var events = PersistentEventSystem.instance;
        // With no event system present, only the creature's own AI can mark it as an event
        // creature.
        return events && events.GetActiveEvent(character.transform.position) != null;
    }

    private static void Add(List<KeyValuePair<GameObject, int>> drops, string creature,
        int tier, bool weapon, string detail)
    {
        string idol = DropRules.IdolName(tier, weapon);
        // With no database loaded, or no item by that name, there is a warning and nothing is
        // added.
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(idol) : null;
        if (!prefab)
        {
            Plugin.Log.LogWarning($"{creature}: idol {idol} not found in the item database");
            return;
        }
        // Always one idol per death.
        drops.Add(new KeyValuePair<GameObject, int>(prefab, 1));
        if (Plugin.LogDrops.Value) Plugin.Log.LogInfo($"{creature}: drops {idol}, {detail}");
    }
}

/// <summary>
/// marks a creature spawned by another, so SummonsDrop can keep it from dropping an idol
/// </summary>
internal static class SummonMark
{
    /// <summary>
    /// Stored on the creature's ZDO, which IsMarked reads back at its death.
    /// </summary>
    internal const string Key = "IdolDrops_summoned";

    /// <summary>the game's own call, with the marker set straight after</summary>
    internal static GameObject Instantiate(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        // Same parameters and return type as the replaced call, so swapping the call leaves the
        // stack as it was.
        GameObject clone = UnityEngine.Object.Instantiate(prefab, position, rotation);
        // Only clones with a Character are marked. Other objects pass through unchanged.
        if (clone && clone.GetComponent<Character>())
        {
            ZNetView view = clone.GetComponent<ZNetView>();
            var zdo = view ? view.GetZDO() : null;
            zdo?.Set(Key, true);
        }
        return clone;
    }

    internal static bool IsMarked(Character character)
    {
        ZNetView view = character.GetComponent<ZNetView>();
        var zdo = view ? view.GetZDO() : null;
        // A creature with no ZDO, or with no marker, counts as not spawned by another.
        return zdo != null && zdo.GetBool(Key, false);
    }

    /// <summary>Object.Instantiate&lt;GameObject&gt;(prefab, position, rotation), the call swapped for Instantiate above</summary>
    internal static readonly MethodInfo Original = typeof(UnityEngine.Object)
        .GetMethods(BindingFlags.Static | BindingFlags.Public)
        .First(m => m.Name == nameof(UnityEngine.Object.Instantiate) && m.IsGenericMethodDefinition &&
                    m.GetParameters().Length == 3 && m.GetParameters()[1].ParameterType == typeof(Vector3) &&
                    m.GetParameters()[2].ParameterType == typeof(Quaternion))
        .MakeGenericMethod(typeof(GameObject));

    internal static readonly MethodInfo Wrapper =
        AccessTools.Method(typeof(SummonMark), nameof(Instantiate));

    internal static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> code)
    {
        foreach (CodeInstruction instruction in code)
        {
            // Only the generic Instantiate closed over GameObject with position and rotation is
            // replaced. Other overloads and other types are left alone.
            if (instruction.Calls(Original))
            {
                // Any call form becomes a plain static call, since the wrapper is static.
                instruction.opcode = OpCodes.Call;
                instruction.operand = Wrapper;
            }
            yield return instruction;
        }
    }
}

/// <summary>
/// creatures a spawn ability brings in, such as summons, are marked
/// </summary>
[HarmonyPatch]
internal static class MarkAbilitySpawns
{
    /// <summary>
    /// Spawn is an iterator, so its body lives in the MoveNext of its state machine.
    /// </summary>
    private static MethodBase TargetMethod() =>
        AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(SpawnAbility), "Spawn"));

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) =>
        SummonMark.Swap(code);
}

/// <summary>
/// Creatures a trigger spawner makes are marked too.
/// </summary>
[HarmonyPatch(typeof(TriggerSpawner), "Spawn")]
internal static class MarkTriggerSpawns
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) =>
        SummonMark.Swap(code);
}

/// <summary>
/// A drop that is itself a creature is marked when it is created here.
/// </summary>
[HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.DropItems))]
internal static class MarkDeathSpawns
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) =>
        SummonMark.Swap(code);
}
