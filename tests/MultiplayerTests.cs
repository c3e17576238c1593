/*
 * Runs two copies of the start at once on a free loopback port, one with `--host` and one with
 * `--join`, and compares their logs. Both peers load the same room and the same config. Only the
 * host's script queues an enemy; the joiner's `start 0 0 0` queues none, so anything the joiner
 * shows of her must come from the host. `Task.WaitAll` waits for both processes before their
 * outputs are read.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using static Sedimented.Tests.Start;

namespace Sedimented.Tests;

// Two peers of the start on loopback: the host decides, the joiner sees it and reports itself.
public class MultiplayerTests
{
    /// <summary>
    /// `TouchDamage = 0` keeps deaths down to blackout catches, and the 1 s grace and 1 s gaps
    /// bring the first hush early.
    /// </summary>
    private const string Config = "[Movement]\nTouchDamage = 0\n[Game]\nGraceSeconds = 1\nShhGapMin = 1\nShhGapMax2 = 1\n";
    private const string Room = "floor -20 -20 20 20\npoint 0 6\nlamp 2 2\n";

    private static (string host, string join) Play(string hostPlayers, string joinPlayers)
    {
        int port = FreePort();
        // The host starts the round at 1 s and takes snapshots at 5 s and 11 s.
        var host = Launch(Room + hostPlayers + "wait 1\nstart 0 1 0\nwait 4\nstatus\nwait 6\nstatus\n", NewWork(Config), args: "--host " + port);
        // The joiner moves at 4.5 s, inside the first blackout, so the catch is reported through
        // the host.
        var join = Launch(Room + joinPlayers + "start 0 0 0\nwait 4.5\nstatus\ninput move\nwait 6\nstatus\n", NewWork(Config), args: "--join " + port);
        Task.WaitAll(host, join);
        return (host.Result, join.Result);
    }

    [Fact]
    public void Multiplayer_TheJoinerSeesHerRoundsAndIsCaughtThroughTheHost()
    {
        var (host, join) = Play("player Ann 0 0 local\nplayer Bob 3 0\n", "player Ann 0 0\nplayer Bob 3 0 local\n");
        foreach (var peer in new[] { host, join })
        {
            // Spawn, music, hush, blackout, catch, death and clap must all appear in both logs.
            Assert.Contains("[game] Sedimented spawned at (0.0, 0.0, 6.0)", peer);
            Assert.Contains("[speaker] Enemy: Sedimented music", peer);
            Assert.Contains("[speaker] Voice: Sedimented shh", peer);
            Assert.Contains("lights off: Lamp 1", peer);
            Assert.Contains("[speaker] Voice: Sedimented detected", peer);
            Assert.Contains("[game] Bob died", peer);
            Assert.Contains("[speaker] Voice: Sedimented clap", peer);
        }
        Assert.Contains("caught Bob moving during the blackout", host);
        Assert.Contains("screen: shade RGBA(0.000, 0.000, 0.000, 0.920)", join);
        Assert.Contains("[camera] CameraAim: aim at Enemy", join);
        // Only the joiner's log shows the camera aiming, since its local player Bob is the one
        // caught.
        Assert.DoesNotContain("[camera] CameraAim", host);
    }

    [Fact]
    public void Multiplayer_TheHostRefusesAReportForAViewItsSenderDoesNotOwn()
    {
        // The joiner claims Ann, whom the host owns, and moves as her in the dark.
        var (host, join) = Play("player Ann 0 0 local\n", "player Ann 0 0 local\n");
        Assert.Contains("[speaker] Voice: Sedimented shh", join);
        // The host catches no one and nobody dies on either peer, while the joiner still hears the
        // hush.
        Assert.DoesNotContain("caught", host);
        Assert.DoesNotContain("died", host + join);
    }

    [Fact]
    public void Multiplayer_AScareOutsideTheDarkIsABriefRedFlash()
    {
        // Ann is in the first round, then out of its range behind a wall; in the second round Bob
        // moves and is caught, which Ann's screen shows as a scare.
        const string room = "floor -40 -40 40 40\nwall -40 -20 40 -20\npoint 0 6\nlamp 2 2\n";
        // Gaps of 3 s and blackouts of 2 s give a second round after the host moves Ann at 9 s.
        const string config = "[Movement]\nTouchDamage = 0\n[Game]\nGraceSeconds = 1\nShhGapMin = 3\nShhGapMax2 = 3\nBlackoutMin = 2\nBlackoutMax = 2\n";
        int port = FreePort();
        // Ann is moved to (0, -35), past the wall at y = -20. Forty snapshots, taken 0.1 s apart,
        // then cover the 4 s that follow.
        var host = Launch(room + "player Ann 0 0 local\nplayer Bob 3 0\nwait 1\nstart 0 1 0\nwait 8\nat Ann 0 -35\nwait 2.5\n"
                          + string.Concat(Enumerable.Repeat("wait 0.1\nstatus\n", 40)), NewWork(config), args: "--host " + port);
        var join = Launch(room + "player Ann 0 0\nplayer Bob 3 0 local\nstart 0 0 0\nwait 10\ninput move\nwait 8\n", NewWork(config), args: "--join " + port);
        Task.WaitAll(host, join);
        // Only screens logged after the catch line are read. Group 1 is the red channel and group
        // 2 is the alpha.
        var screens = Regex.Matches(host.Result.Split("caught Bob moving")[1], @"screen: shade RGBA\(([\d.]+), [\d.]+, [\d.]+, ([\d.]+)\)");
        // At least one screen has some red in it.
        Assert.Contains(screens, m => float.Parse(m.Groups[1].Value) > 0f);
        // No screen passes 0.4 alpha, so Ann never gets the 0.92 dark shade or the 0.5 caught
        // shade.
        Assert.All(screens, m => Assert.True(float.Parse(m.Groups[2].Value) <= 0.4f, m.Value));
    }
}
