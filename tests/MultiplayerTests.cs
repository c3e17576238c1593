using System.Threading.Tasks;
using Xunit;
using static Sedimented.Tests.Start;

namespace Sedimented.Tests;

// Two peers of the start on loopback: the host decides, the joiner sees it and reports itself.
public class MultiplayerTests
{
    private const string Config = "[Movement]\nTouchDamage = 0\n[Game]\nGraceSeconds = 1\nShhGapMin = 1\nShhGapMax2 = 1\n";
    private const string Room = "floor -20 -20 20 20\npoint 0 6\nlamp 2 2\n";

    private static (string host, string join) Play(string hostPlayers, string joinPlayers)
    {
        int port = FreePort();
        var host = Launch(Room + hostPlayers + "wait 1\nstart 0 1 0\nwait 4\nstatus\nwait 6\nstatus\n", NewWork(Config), args: "--host " + port);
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
        Assert.DoesNotContain("[camera] CameraAim", host);
    }

    [Fact]
    public void Multiplayer_TheHostRefusesAReportForAViewItsSenderDoesNotOwn()
    {
        // The joiner claims Ann, whom the host owns, and moves as her in the dark.
        var (host, join) = Play("player Ann 0 0 local\n", "player Ann 0 0 local\n");
        Assert.Contains("[speaker] Voice: Sedimented shh", join);
        Assert.DoesNotContain("caught", host);
        Assert.DoesNotContain("died", host + join);
    }
}
