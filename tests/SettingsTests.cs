/*
 * Checks that every setting is written to the config file with a description and a default, that a
 * hand edit is read when the plugin next loads, and that a change made while the game runs updates
 * the rules and the file.
 */
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace IdolDrops.Tests;

[Collection("game")]
public class SettingsTests
{
    [Fact]
    public void SettingsFileIsWrittenReadAtTheNextLoadAndFollowedWhileTheGameRuns()
    {
        string path = Path.Combine(Game.Folder, "eldero.IdolDrops.cfg");
        string text = File.ReadAllText(path);
        // Each key must come right after a "## " description line and a default-value line.
        foreach (string key in new[] { "Enabled", "LogDrops", "WeaponShare", "ChancePerStar", "MaxStars",
                     "EventMultiplier", "GlobalMultiplier", "SummonsDrop", "RequirePlayerKill", "AutoAddCreatures",
                     "AutoExcluded", "Swarm", "SwarmPercent", "Common", "CommonPercent", "Uncommon", "UncommonPercent",
                     "Strong", "StrongPercent", "Rare", "RarePercent", "Overrides", "Bosses" })
            Assert.Matches($"## .+\n# Default value: .*\n{key} = ", text);

        // Bad:9 is outside the allowed tiers, so only Fox and Wolfling should become rules.
        File.WriteAllText(path, Regex.Replace(text, "\nRare = .*", "\nRare = Fox:2, Bad:9, Wolfling:3"));
        string log = Game.Logged(() => new GameObject("BepInEx").AddComponent<Plugin>());
        Assert.Contains("Rare: Bad has no tier from 0 to 7, skipped", log);
        Assert.Equal(2, Plugin.Rules["Fox"].Tier);
        Assert.Equal(5f, Plugin.Rules["Wolfling"].Percent);
        Assert.False(Plugin.Rules.ContainsKey("Morgen"));

        // Lists[4] is the Rare list, as the file check below shows. Restoring its default at
        // runtime replaces Fox with Morgen and saves the new value to the file.
        Plugin.Lists[4].Value = DropRules.DefaultLists[4];
        Assert.Equal(6, Plugin.Rules["Morgen"].Tier);
        Assert.False(Plugin.Rules.ContainsKey("Fox"));
        Assert.Contains("Rare = Skeleton_Poison:1", File.ReadAllText(path));
    }
}
