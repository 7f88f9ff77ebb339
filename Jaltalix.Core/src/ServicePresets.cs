/*
 * Derives and migrates preset-based rules on a Preferences object, mutating its lists in place.
 * Applications adds a process rule when every DiscordDomains entry is present. RefreshGames merges
 * catalog process names into games that have no Executable set. Upgrade performs a one-time domain
 * migration gated by ServicePresetsVersion.
 */
namespace Jaltalix.Core;

public static class ServicePresets
{
    public static readonly string[] DiscordDomains = ["discord.com","discord.gg","discordapp.com","discordapp.net","discord.media"];

    public static IReadOnlyList<ApplicationRule> Applications(Preferences preferences)
    {
        var result = preferences.Games.ToList();
        if (DiscordDomains.All(domain => preferences.Domains.Any(rule => rule.Domain == domain)))
            result.Add(new("service-discord", "Discord", ["Discord","DiscordCanary","DiscordPTB"], preferences.Domains.First(rule => rule.Domain == "discord.media").Exit, null));
        return result;
    }

    public static bool RefreshGames(Preferences preferences, IReadOnlyList<Game> catalog)
    {
        var changed = false;
        for (var index = 0; index < preferences.Games.Count; index++)
        {
            var rule = preferences.Games[index];
            var catalogGame = catalog.FirstOrDefault(item => item.Id == rule.Id);
            if (rule.Executable is not null || catalogGame is null) continue;
            var merged = rule.Processes.Concat(catalogGame.Processes).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Twelve matches the per-game process limit enforced by Validation.Settings, so a
            // merge that would exceed it is skipped.
            if (merged.Length <= 12 && merged.Length != rule.Processes.Length)
            {
                preferences.Games[index] = rule with { Processes = merged };
                changed = true;
            }
        }
        return changed;
    }

    public static PresetUpgrade Upgrade(Preferences preferences)
    {
        if (preferences.ServicePresetsVersion >= 1) return PresetUpgrade.Unchanged;
        var domains = preferences.Domains;
        var hadCoreDiscord = DiscordDomains.Take(4).All(domain => domains.Any(rule => rule.Domain == domain));
        if (hadCoreDiscord)
        {
            if (domains.Any(rule => rule.Domain == "discord.media"))
            {
                preferences.ServicePresetsVersion = 1;
                return PresetUpgrade.Recorded;
            }
            // Thirty-two is the domain cap in Validation.Settings; returning without recording the
            // version lets a later run retry once space is freed.
            if (domains.Count >= 32) return PresetUpgrade.NeedsSpace;
            domains.Add(new("discord.media", domains.First(rule => rule.Domain == "discord.com").Exit));
            preferences.ServicePresetsVersion = 1;
            return PresetUpgrade.DiscordVoiceAdded;
        }
        preferences.ServicePresetsVersion = 1;
        return PresetUpgrade.Recorded;
    }
}
