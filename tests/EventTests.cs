using System.Text.RegularExpressions;
using Xunit;

namespace STC2.Tests
{
    // The other event types, crashes and damage, and two local players, from the start.
    public class EventTests
    {
        // Sign in and open the single race's event types
        const string ToEventTypes = "wait 10\nkey Return\nwait 3\nkey Escape\nwait 1.5\nkey DownArrow\nwait 0.3\nkey Space\nwait 1.5\n";

        // One lap (Y) on the first track, to the vehicle screen
        const string OneLapToVehicles = "key Space\nwait 1.5\nkey Backspace\nwait 0.5\nkey Space\nwait 1.5\n";

        // Past the loading screen (Start) and the briefing (A), through the countdown
        const string IntoTheRace = "key Return\nwait 1\nkey Space\nwait 4\n";

        [Fact]
        public void TwoPlayers_TheSecondJoinsCanLeaveAndRejoin_ThenSplitScreenWithTwoHUDs()
        {
            string[] shows = GameProcess.Shows(GameProcess.Play(ToEventTypes + OneLapToVehicles +
                "key Return\nwait 1\nkey L\nwait 0.5\nshow\nkey RightControl\nwait 0.5\nshow\nkey Return\nwait 0.5\n" +
                "key Space\nwait 1\nkey RightShift\nwait 2\n" + IntoTheRace + "hold UpArrow 4\nshow\n"));

            Assert.Contains("player2VehicleWidget/carNameLabel  \"Corvette\"", shows[0]);
            Assert.DoesNotContain("player2JoinMsg", shows[0]);
            Assert.Contains("player2JoinMsg/label  \"Press Start to join\"", shows[1]);
            Assert.DoesNotContain("player2VehicleWidget", shows[1]);
            Assert.Matches(@"car 1 Player 2 \(Keyboard\): place \d, lap 0, [6-9]\d km/h", shows[2]);
            Assert.Contains("camera RacingCamera on car 0: rect (x:0.00, y:0.50, width:1.00, height:0.50)", shows[2]);
            Assert.Contains("on car 1: rect (x:0.00, y:0.00, width:1.00, height:0.50)", shows[2]);
            Assert.Contains("screen HUDTwoPlayers", shows[2]);
            Assert.Contains("HUDTwoPlayers/player2HUD/lapsLabel  \"1/1\"", shows[2]);
        }
    }
}
