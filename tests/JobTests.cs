/*
 * Each test drives the shared start through a text script of level commands (floor, wall, point,
 * player, start, wait, status and the like) and then asserts on the log text that comes back.
 * `Run` returns the whole output and can take config text, a work folder or an asset folder.
 * `Statuses` splits that output into one string per `status` command, in script order, so `s[0]`
 * is the first snapshot. `Her`, `Distance`, `Turn` and `Count` pull positions, bone angles and
 * match counts out of those strings for the numeric checks.
 */
using System.IO;
using System.Linq;
using Xunit;
using static Sedimented.Tests.Start;

namespace Sedimented.Tests;

// One test a job, each run from the start with the example's level.
public class JobTests
{
    [Fact]
    public void Load_WritesTheConfigAndLoadsBundleSoundsAndPatches()
    {
        // The work folder is kept so the config file written during the run can be read back
        // afterwards.
        var work = NewWork();
        var output = Run(Level + "wait 0.2\n", work: work);
        Assert.Contains("[Info   :TheSedimented] TheSedimented 1.0.5 loaded; she is registered when the enemy director wakes up.", output);
        // All eight sounds must report loading; the missing-file test in `RuleTests` expects seven
        // when one is absent.
        Assert.Equal(8, Count(output, "sound loaded:"));
        Assert.Contains("registered in tier 2 with rarity 100", output);
        var cfg = File.ReadAllText(Path.Combine(work, Cfg));
        // Each key is matched with a leading newline and a trailing ` = `, so it must start its
        // own line as an assignment and cannot match inside another key's name.
        foreach (var key in new[] { "Health", "Tier", "SpawnRarity", "RarityRaised", "AlwaysSpawn", "RoamSpeed", "HuntSpeed2", "TouchDamage",
                     "GoldSheen", "TeleportToPlayers", "TeleportAfterSeconds", "Range", "GraceSeconds", "ShhGapMin", "ShhGapMax2", "BlackoutMin",
                     "BlackoutMax", "MoveThreshold", "InstantKill", "CaughtDamage", "FreezeOtherEnemies", "SettleSeconds", "SpottedToDeath",
                     "LightRadiusFactor", "ShadeStrength", "MusicVolume", "VoiceVolume" })
            Assert.Contains("\n" + key + " = ", cfg);
        // The rarity-raised flag is written on a first run, which is what lets
        // `Config_OldRarity80IsRaisedOnceAndRangesAreClamped` keep a later 80.
        Assert.Contains("RarityRaised = true", cfg);
    }

    [Fact]
    public void Register_EachDirectorGetsHerButSheIsBuiltOnce()
    {
        // Two levels are played in one run, so two directors wake while the enemy itself should be
        // built only on the first.
        var output = Run(Level + "wait 1\nlevel\n" + Level + "wait 1\n");
        Assert.Equal(1, Count(output, "built the Sedimented"));
        Assert.Equal(2, Count(output, "registered in tier 2 with rarity 100"));
        // The tier listing shows her with the same weight, 100, as the plain enemy.
        Assert.Equal(2, Count(output, "tier 2: Plain enemy (100), Enemy - Sedimented (100)"));
    }

    [Fact]
    public void ForcedSpawn_ReplacesTheNextQueuedEntry()
    {
        // `start 1 1 1` queues three plain entries. Her rarity is set to 1 so that only
        // `AlwaysSpawn` can put her in.
        var output = Run(Level.Replace("start 0 1 0", "start 1 1 1") + "wait 1\n", "[Spawning]\nAlwaysSpawn = true\nSpawnRarity = 1\n");
        // The queue still holds three and `totalAmount` stays 3: she took the first entry's place
        // rather than adding a fourth.
        Assert.Contains("director: queued Enemy - Sedimented, Plain enemy, Plain enemy; totalAmount 3", output);
        Assert.Contains("[game] Sedimented spawned", output);
    }

    [Fact]
    public void SpawnRoamMusic_SheWalksBetweenPointsToHerTheme()
    {
        var output = Run(Open + "wait 2\nstatus\nwait 6\nstatus\n");
        var s = Statuses(output);
        Assert.Contains("[speaker] Enemy: Sedimented music", output);
        Assert.Contains("playing: Sedimented music at volume 0.64", s[1]);
        // The snapshots at 2 s and 8 s must lie more than 3 m apart, so she moved during those 6
        // s.
        Assert.True(Distance(Her(s[0]), Her(s[1])) > 3f, output);
    }

    [Fact]
    public void Notice_SheChasesSwipesForTouchDamageAndLosesTrack()
    {
        // Seen at 9 m; then Ann is gone behind a wall: she goes to where Ann was, searches, gives up.
        var output = Run("floor -20 -20 20 20\nwall 0 -20 0 20\npoint -15 0\nplayer Ann -6 0 local\nstart 0 1 0\n"
                         + "wait 6\nstatus\nat Ann 10 0\nwait 2.5\nstatus\nwait 14\nstatus\n");
        // Snapshots come at 6 s, at 8.5 s after Ann jumped to (10, 0) across the wall at x = 0,
        // and at 22.5 s.
        var s = Statuses(output);
        Assert.Contains("[game] Ann hurt: health 100 -> 65", output);
        // At 8.5 s she is within 2.5 m of (-6, 0), the last place Ann was seen.
        Assert.True(Distance(Her(s[1]), (-6f, 0f)) < 2.5f, output);
        // By 22.5 s she has left that spot by more than 3 m, which means she gave up the search.
        Assert.True(Distance(Her(s[2]), (-6f, 0f)) > 3f, output);
        // In the example's level she starts her swipe at Ann, 2 m away, at about 1.5 s; the blow
        // lands after the 0.7 s wind-up, not before it.
        var swipe = Statuses(Run(Level + "wait 2\nstatus\nwait 0.5\nstatus\n"));
        // At 2 s the wind-up has begun but the blow has not landed, so Ann is still at full
        // health.
        Assert.Contains("Ann: at (10.0, 0.0, 4.0), health 100\n", swipe[0]);
        // By 2.5 s the blow has landed, taking the same 100 -> 65 as in the chase above.
        Assert.Contains("Ann: at (10.0, 0.0, 4.0), health 65\n", swipe[1]);
    }

    [Fact]
    public void HushAndBlackout_LightsDieNearHerAndComeBackWithAClap()
    {
        // A plain enemy is added at (6, -6) so the freeze of other enemies can be checked.
        // Snapshots come at 9 s, inside the blackout, and at 14 s, after it ends.
        var output = Run(Level + "enemy 6 -6\nwait 9\nstatus\nwait 5\nstatus\n", Quiet);
        var s = Statuses(output);
        Assert.Contains("[speaker] Voice: Sedimented shh", output);
        // Lamp 1 stays lit while Lamps 2 and 3 go dark, so only lights within her reach are
        // switched off.
        Assert.Contains("lights on: Lamp 1, Light\n", s[0]);
        Assert.Contains("lights off: Lamp 2, Lamp 3\n", s[0]);
        // The glowing list is empty during the dark and the glowing prop comes back afterwards.
        Assert.Contains("glowing: \n", s[0]);
        Assert.Contains("flashlight: hidden", s[0]);
        Assert.Contains("screen: shade RGBA(0.000, 0.000, 0.000, 0.920)", s[0]);
        Assert.Contains("frozen: Plain enemy", s[0]);
        Assert.Contains("level music: interrupted", s[0]);
        Assert.Contains("[speaker] Voice: Sedimented clap", output);
        Assert.Contains("lights on: Lamp 1, Lamp 2, Lamp 3, Light\n", s[1]);
        Assert.Contains("glowing: Glowing prop", s[1]);
        Assert.Contains("flashlight: on", s[1]);
        Assert.Contains("screen: clear", s[1]);
    }

    [Fact]
    public void Caught_MovingInTheDarkIsSeenAndKills()
    {
        // Ann moves at 8 s, in the dark. One snapshot is taken 0.3 s later and another 1.3 s
        // later.
        var output = Run(Level + "wait 8\ninput move\nwait 0.3\nstatus\nwait 1\nstatus\n", Quiet);
        var s = Statuses(output);
        Assert.Contains("caught Ann moving during the blackout", output);
        Assert.Contains("[speaker] Voice: Sedimented detected", output);
        // At first detection the screen turns to a red shade and the camera is held on her.
        Assert.Contains("screen: shade RGBA(0.700, 0.000, 0.000, 0.500)", s[0]);
        Assert.Contains("camera: aim at Enemy (held by Enemy)", s[0]);
        // The kill lands between the two snapshots: health is still 100 at the first and 0 at the
        // second.
        Assert.Contains("Ann: at (10.0, 0.0, 4.0), health 100\n", s[0]);
        Assert.Contains("Ann: at (10.0, 0.0, 4.0), health 0, dead", s[1]);
    }

    [Fact]
    public void Investigate_SheGoesToANoise()
    {
        var output = Run(Open + "wait 2\nnoise 10 -5\nwait 8\nstatus\n");
        // The noise is made at 2 s, and by 10 s she must be within 2 m of it.
        Assert.True(Distance(Her(Statuses(output)[0]), (10f, -5f)) < 2f, output);
    }

    [Fact]
    public void Teleport_NearALonelyPlayerOutOfSight()
    {
        // The wall from x = 25 to x = 35 at y = 20 stands between the point (30, 17) and Ann at
        // (30, 30), and the other two points are far from her. `TeleportAfterSeconds = 12` lets a
        // 20 s run cross the threshold.
        var output = Run("floor -40 -40 40 40\nwall 25 20 35 20\npoint -30 -30\npoint -30 30\npoint 30 17\nplayer Ann 30 30 local\nstart 0 1 0\nwait 20\n",
            "[Movement]\nTeleportAfterSeconds = 12\n[Game]\nRange = 5\n");
        Assert.Contains("teleported near Ann", output);
        Assert.Contains("[speaker] Voice: Sedimented teleport", output);
    }

    [Fact]
    public void StunHurtDeath_SlumpFlashShakeAndDespawn()
    {
        var output = Run(Open + "wait 2\nhurt 50\nwait 0.05\nstatus\nstun 2\nwait 1\nstatus\nwait 3\nhurt 400\nwait 1\nstatus\n");
        var s = Statuses(output);
        // 50 damage leaves 350, so she starts at 400; the later `hurt 400` is therefore more than
        // enough to kill her.
        Assert.Contains("health 350, glow 0.6", s[0]);
        Assert.Contains("[speaker] Voice: Sedimented stun", output);
        Assert.Contains("stun: slump begins", output);
        // One second into the 2 s stun, the chest bone is turned more than 25 degrees.
        Assert.True(Turn(s[1], "Chest") > 25, s[1]);
        Assert.Contains("stun: upright after", output);
        Assert.Contains("[speaker] Voice: Sedimented death", output);
        Assert.Contains("[camera] CameraShake: shake 5", output);
        Assert.Contains("[game] Sedimented despawned", output);
        Assert.Contains("her: not in the level", s[2]);
    }

    [Fact]
    public void DespawnOrderAndForcedLeave()
    {
        var output = Run(Open + "wait 3\nstatus\nleave\nwait 4\nstatus\ndespawn\nwait 3\nstatus\n");
        var s = Statuses(output);
        // Ann is at (60, 60): she leaves for the point furthest from her.
        Assert.True(Distance(Her(s[1]), (-15f, -15f)) < Distance(Her(s[0]), (-15f, -15f)) - 4f, output);
        Assert.Contains("[game] Sedimented despawned", output);
        Assert.Contains("her: not in the level", s[2]);
    }

    [Fact]
    public void Animation_BreathesSwipesAndHoldsStillInTheDark()
    {
        var output = Run(Level + "wait 0.5\nstatus\nwait 0.5\nstatus\nwait 1.2\nstatus\n");
        var s = Statuses(output);
        // The text after `pose` differs between 0.5 s and 1 s, showing that the idle pose moves.
        Assert.NotEqual(s[0].Split("pose")[1].Split('\n')[0], s[1].Split("pose")[1].Split('\n')[0]);
        // The right upper arm is under 10 degrees at 0.5 s and over 30 degrees at 2.2 s, during
        // the swipe.
        Assert.True(Turn(s[0], "UpperArm_R") < 10 && Turn(s[2], "UpperArm_R") > 30, output);
        var dark = Statuses(Run(Level + "wait 9\nstatus\nwait 1\nstatus\n", Quiet));
        // Poses at 9 s and 10 s, both in the blackout, must match exactly.
        Assert.Equal(dark[0].Split("pose")[1].Split('\n')[0], dark[1].Split("pose")[1].Split('\n')[0]);
    }

    [Fact]
    public void GameLook_TheFresnelShaderWithHerAtlas()
    {
        var output = Run(Level + "wait 1\n");
        Assert.Contains("using shader \"Custom/Enemy Fresnel Opaque\": _BaseTexture", output);
        Assert.Contains("material set: texture sedimented_atlas 2048x2048", output);
        Assert.Contains("mat=Custom/Enemy Fresnel Opaque tex=ok", output);
    }
}
