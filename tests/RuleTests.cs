/*
 * Checks the rules behind the jobs: config migration and clamping, a missing bundle or sound,
 * appending a forced spawn, rarity odds, caught damage, waking by grab and the limits on
 * despawning and noises. It uses the same script runner and output helpers as `JobTests`. The
 * config tests reuse one work folder across two runs so the rewritten file carries over.
 */
using System.IO;
using Xunit;
using static Sedimented.Tests.Start;

namespace Sedimented.Tests;

// The rules and error paths that the jobs rest on.
public class RuleTests
{
    [Fact]
    public void Config_OldRarity80IsRaisedOnceAndRangesAreClamped()
    {
        var work = NewWork("[Spawning]\nSpawnRarity = 80\nTier = 7\nHealth = 10\n");
        // Tier 7 is clamped to 3, and rarity 80 is raised to 100 on this first run.
        Assert.Contains("registered in tier 3 with rarity 100", Run(Level, work: work));
        var cfg = File.ReadAllText(Path.Combine(work, Cfg));
        Assert.Contains("SpawnRarity = 100", cfg);
        Assert.Contains("Tier = 3", cfg);
        // Health 10 is clamped up to 50.
        Assert.Contains("Health = 50", cfg);
        // Once raised, a player who picks 80 keeps it.
        File.WriteAllText(Path.Combine(work, Cfg), cfg.Replace("SpawnRarity = 100", "SpawnRarity = 80"));
        // The rarity-raised flag is now set, so the same 80 written by hand is kept.
        Assert.Contains("registered in tier 3 with rarity 80", Run(Level, work: work));
    }

    [Fact]
    public void Load_WithoutTheBundleLogsItAndRegistersNothing()
    {
        var output = Run(Level + "wait 1\n", folder: FolderWithout("sedimented"));
        Assert.Contains("[Error  :TheSedimented] asset bundle not found: ", output);
        Assert.DoesNotContain("registered", output);
        // Without the bundle the director queues only the plain enemy.
        Assert.Contains("director: queued Plain enemy; totalAmount 1", output);
    }

    [Fact]
    public void Sounds_AMissingFileIsAWarningAndTheOthersLoad()
    {
        var output = Run(Level + "wait 1\n", folder: FolderWithout("shh.wav"));
        Assert.Contains("[Warning:TheSedimented] sound not loaded: ", output);
        // Shown as a warning for `shh.wav`, the load error is the only failure; the run goes on.
        Assert.Contains("shh.wav (Cannot connect to destination host)", output);
        Assert.Equal(7, Count(output, "sound loaded:"));
    }

    [Fact]
    public void ForcedSpawn_AppendsAndCountsHerWhenNothingIsQueued()
    {
        // `start 0 0 0` queues nothing, so she is appended and the total becomes 1 instead of
        // replacing an entry.
        var output = Run(Level.Replace("start 0 1 0", "start 0 0 0") + "wait 1\n", "[Spawning]\nAlwaysSpawn = true\n");
        Assert.Contains("director: queued Enemy - Sedimented; totalAmount 1", output);
        Assert.Contains("[game] Sedimented spawned", output);
    }

    [Theory]
    [InlineData("100", 12, 28)]
    [InlineData("1", 0, 2)]
    public void SpawnRarity_DecidesHowOftenSheWinsHerTiersRoll(string rarity, int least, int most)
    {
        // Forty one-point levels are played, each with one plain enemy queued. At equal weight 100
        // against 100 she should win about 20 of them; at weight 1 she should win about 0.4.
        var levels = string.Concat(System.Linq.Enumerable.Repeat("level\nfloor -5 -5 5 5\npoint 0 0\nstart 0 1 0\nwait 0.05\n", 40));
        int spawned = Count(Run(levels, "[Spawning]\nSpawnRarity = " + rarity + "\n"), "[game] Sedimented spawned");
        Assert.InRange(spawned, least, most);
    }

    [Fact]
    public void Caught_WithoutInstantKillTheHitIsCaughtDamage_AndOnlyRoundPlayersCount()
    {
        // Cy is added before the start, then Cy moves at 8 s and Ann at 9 s, both in the dark.
        var output = Run(Level.Replace("start", "player Cy -14 -9\nstart") + "wait 8\ntoggle Cy\nwait 1\ntoggle Ann\nwait 1\nstatus\n",
            Quiet + "InstantKill = false\nCaughtDamage = 30\n");
        Assert.DoesNotContain("caught Cy", output);
        Assert.Contains("caught Ann moving during the blackout", output);
        // With `InstantKill` off, the catch takes `CaughtDamage`: 100 - 30 = 70.
        Assert.Contains("Ann: at (10.0, 0.0, 4.0), health 70\n", output);
    }

    [Fact]
    public void Noticing_AGrabWakesHerWhereSightDoesNot()
    {
        // Ann stands 15 m from the point and `Range` is 5, so sight alone does not wake her.
        var output = Run("floor -20 -20 20 20\npoint -15 0\nplayer Ann 0 0 local\nstart 0 1 0\nwait 4\nstatus\ngrab Ann\nwait 10\n", "[Game]\nRange = 5\n");
        // The first status line divides the log into before and after the grab.
        var grabbed = output.IndexOf("status at");
        Assert.DoesNotContain("Ann hurt", output.Substring(0, grabbed));
        Assert.Contains("[game] Ann hurt: health 100 -> 65", output.Substring(grabbed));
    }

    [Fact]
    public void Despawn_WhileSheHasATargetSheStays()
    {
        // She has Ann as a target at 2 s, so the despawn order is not carried out in the 10 s that
        // follow.
        var output = Run(Level + "wait 2\ndespawn\nwait 10\nstatus\n", Quiet);
        Assert.DoesNotContain("despawned", output);
    }

    [Fact]
    public void Investigate_ANoiseOffTheNavMeshIsIgnored()
    {
        var s = Statuses(Run(Open + "wait 2\nstatus\nnoise 24 0\nwait 0.1\nstatus\n"));
        // After the noise at (24, 0), she is no more than 0.5 m nearer that spot than she was
        // before it.
        Assert.True(Distance(Her(s[1]), (24f, 0f)) >= Distance(Her(s[0]), (24f, 0f)) - 0.5f, s[1]);
    }
}
