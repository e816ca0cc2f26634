/*
 * Binds the plugin's settings in Awake, builds the drop rules from the class lists, percents,
 * overrides and bosses through DropRules.Build, and passes the excluded text to AutoRules. A
 * change to any of those string or percent entries rebuilds both; a change to any other setting
 * rebuilds nothing. Harmony's patches go on last, once the first build has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace IdolDrops;

/// <summary>
/// the plugin BepInEx loads: the settings in eldero.IdolDrops.cfg, the rules built from
/// them, and the patches
/// </summary>
[BepInPlugin("eldero.IdolDrops", "IdolDrops", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// these stay null until Awake binds them, so reading a Value before then throws.
    /// </summary>
    internal static ConfigEntry<bool> Enabled, LogDrops, SummonsDrop, RequirePlayerKill, AutoAddCreatures;
    internal static ConfigEntry<float> WeaponShare, ChancePerStar, EventMultiplier, GlobalMultiplier;
    internal static ConfigEntry<int> MaxStars;
    internal static ConfigEntry<string> Overrides, Bosses, AutoExcluded;
    /// <summary>the class lists and their percents, in the order of DropRules.Classes</summary>
    internal static readonly ConfigEntry<string>[] Lists = new ConfigEntry<string>[DropRules.Classes.Length];
    /// <summary>
    /// both arrays are sized to DropRules.Classes when the type loads and filled in Awake; index i
    /// of each belongs to the same class.
    /// </summary>
    internal static readonly ConfigEntry<float>[] Percents = new ConfigEntry<float>[DropRules.Classes.Length];

    internal static ManualLogSource Log;
    /// <summary>the rules of the listed creatures and bosses, by name</summary>
    internal static Dictionary<string, Rule> Rules = new(StringComparer.Ordinal);

    /// <summary>a class's chance at 0 stars, in percent</summary>
    internal static float ClassPercent(int cls) => Percents[cls].Value;

    /// <summary>
    /// Log is set first because Rebuild warns through it, and every entry Rebuild reads must be
    /// bound before the first build.
    /// </summary>
    private void Awake()
    {
        Log = Logger;
        // Bind takes a value already in the settings file over the default given here.
        Enabled = Config.Bind("General", "Enabled", true, "add idols to what creatures drop");
        LogDrops = Config.Bind("General", "LogDrops", false, "log each roll, and why a creature got no idol");
        WeaponShare = Config.Bind("General", "WeaponShare", 50f, "percent of idols that are weapon idols; the rest are armor idols");
        ChancePerStar = Config.Bind("Chance", "ChancePerStar", 2f, "the chance is multiplied by this for each star");
        MaxStars = Config.Bind("Chance", "MaxStars", 2, "stars above this raise the chance no further");
        EventMultiplier = Config.Bind("Chance", "EventMultiplier", 2f, "the chance is multiplied by this for an event creature, or one that dies where an event runs");
        GlobalMultiplier = Config.Bind("Chance", "GlobalMultiplier", 1f, "every chance is multiplied by this");
        SummonsDrop = Config.Bind("Who drops", "SummonsDrop", false, "creatures spawned by another creature drop idols too");
        RequirePlayerKill = Config.Bind("Who drops", "RequirePlayerKill", true, "only creatures a player killed drop idols; bosses always do");
        AutoAddCreatures = Config.Bind("Who drops", "AutoAddCreatures", true, "a creature in no list gets a rule from where it spawns and its health, written to eldero.IdolDrops.auto.txt");
        AutoExcluded = Config.Bind("Who drops", "AutoExcluded", DropRules.DefaultExcluded, "creatures never auto-added, comma separated");
        // each class gets two entries in the Classes section, its list under the class name and
        // its percent under the name plus Percent.
        for (int i = 0; i < DropRules.Classes.Length; i++)
        {
            Lists[i] = Config.Bind("Classes", DropRules.Classes[i], DropRules.DefaultLists[i],
                $"the {DropRules.Classes[i]} creatures, as Name:tier, tier 0 to {DropRules.MaxTier}");
            Percents[i] = Config.Bind("Classes", DropRules.Classes[i] + "Percent", DropRules.DefaultPercents[i],
                $"the chance of a {DropRules.Classes[i]} creature at 0 stars, in percent");
        }
        Overrides = Config.Bind("Classes", "Overrides", DropRules.DefaultOverrides, "creatures with a chance of their own, as Name:percent");
        Bosses = Config.Bind("Classes", "Bosses", DropRules.DefaultBosses, "bosses, each a certain idol at the tier of its arena, as Name:tier");

        // the three single string entries are joined to the class lists so that one handler covers
        // every text the rules come from.
        foreach (ConfigEntry<string> entry in Lists.Concat(new[] { Overrides, Bosses, AutoExcluded }))
            entry.SettingChanged += Rebuild;
        // the percents are hooked in their own loop, since a ConfigEntry<float> can't join the
        // sequence of string entries above.
        foreach (ConfigEntry<float> entry in Percents) entry.SettingChanged += Rebuild;
        // the first build is run by hand, as no setting has changed yet.
        Rebuild(this, EventArgs.Empty);
        new Harmony("eldero.IdolDrops").PatchAll();
    }

    /// <summary>the rules and the excluded set from the settings, again after each change</summary>
    private static void Rebuild(object sender, EventArgs args)
    {
        var warnings = new List<string>();
        // list i and percent i go in together, and a new dictionary replaces Rules whole rather
        // than being changed in place.
        Rules = DropRules.Build(Lists.Select(list => list.Value).ToArray(),
            Percents.Select(percent => percent.Value).ToArray(), Overrides.Value, Bosses.Value, warnings);
        foreach (string warning in warnings) Log.LogWarning(warning);
        AutoRules.SetExcluded(AutoExcluded.Value);
    }
}
