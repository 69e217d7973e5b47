using System;
using System.IO;
using System.Numerics;
using Xunit;

namespace STC2.Tests
{
    // The career from the start: the garage, a cup and its abandoning, a cup event raced and its progress.
    public class CareerTests
    {
        // Sign in, career: the welcome and the first car's tutorial dismissed, on the shop
        const string ToShop = GameProcess.SignIn + "key Space\nwait 1.5\nkey Space\nwait 1\nkey Space\nwait 1\n";

        // Buy the first car (the Buggy) and go back to the career menu
        const string BuyFirstCar = ToShop + "key Space\nwait 1\nkey Space\nwait 1.5\nkey Escape\nwait 1.5\n";

        static readonly Vector2[] Bedroom = GameProcess.CentreLine("Track_Bedroom");

        [Fact]
        public void Garage_BuyACar_NotOneWithoutTheMoney_ThenAnUpgrade()
        {
            string[] shows = GameProcess.Shows(GameProcess.Play(ToShop + "show\nkey Space\nwait 1\nshow\nkey Space\nwait 2\nshow\n" +
                "key Space\nwait 2\nkey Space\nwait 1\nshow\nkey Escape\nwait 1.5\nkey DownArrow\nwait 0.5\nkey Space\nwait 2\nkey Space\nwait 1\n" +
                "key Space\nwait 1\nkey Space\nwait 2\nshow\n"));

            Assert.Contains("vehicleNameLabel  \"Buggy\"", shows[0]);
            Assert.Contains("moneyLabel  \"10000\"", shows[0]);
            Assert.Contains("confirmBuyCarMsgLabel  \"Buy the Buggy for 6000?\"", shows[1]);
            Assert.Contains("moneyLabel  \"4000\"", shows[2]);
            Assert.Contains("screen CareerGarageMenuScreen", shows[2]);
            Assert.Contains("vehicleNameLabel  \"Corvette\"", shows[3]);
            Assert.DoesNotContain("confirmBuyCarMsgLabel", shows[3]);
            Assert.Contains("moneyLabel  \"4000\"", shows[3]);
            Assert.Contains("upgradeLevelLabel  \"Level 2/4\"", shows[4]);
            Assert.Contains("moneyLabel  \"3400\"", shows[4]);
        }

        [Fact]
        public void ACupStarts_ALockedOneSaysWhy_AbandoningAsksFirst()
        {
            string[] shows = GameProcess.Shows(GameProcess.Play(BuyFirstCar +
                "key Space\nwait 2\nkey Space\nwait 1\nkey RightArrow\nwait 1\nkey RightArrow\nwait 1\nshow\nkey LeftArrow\nwait 1\nkey Space\nwait 3\nkey Space\nwait 1\nshow\n" +
                "key X\nwait 1.5\nshow\nkey Escape\nwait 3\nkey X\nwait 1.5\nkey Space\nwait 2\nshow\n"));

            Assert.Contains("\"Points required to unlock: 40\"", shows[0]);
            Assert.Contains("screen CareerContinueCupScreen", shows[1]);
            Assert.Contains("screen CareerConfirmAbandonCupScreen", shows[2]);
            Assert.Contains("screen CareerMainMenuScreen", shows[3]);
            Assert.Contains("selectCupButton  \"Select cup\"", shows[3]);
        }

        [Fact]
        public void ACupEventRaced_TheProgressShowsStandingsAndMoney_AndTheStatsAreKept()
        {
            string data = GameProcess.NewDataFolder();
            string toEvent = BuyFirstCar + "key Space\nwait 2\nkey Space\nwait 1\nkey RightArrow\nwait 1\nkey Space\nwait 3\nkey Space\nwait 1\nkey Space\nwait 3\n" +
                             "key Space\nwait 1\nkey Space\nwait 3\nkey Return\nwait 1\nkey Space\n";
            string[] shows = GameProcess.Shows(GameProcess.PlayAndDriveLaps(toEvent, Bedroom, 3, "wait 5\nkey Space\nwait 4\nshow\n", data));
            string progress = shows[shows.Length - 1];

            Assert.Contains("screen CareerProgressScreen", progress);
            Assert.Matches(@"CareerProgressScreen/pointLabel0  ""\d+""", progress);
            Assert.Matches(@"CareerProgressScreen/nameLabel\d  ""root""", progress);
            Assert.Contains("CareerProgressScreen/userMoneyTitle  \"Your money\"", progress);
            Assert.Contains("total_races_played 1", File.ReadAllText(Path.Combine(data, "steam_stats.txt")));
        }
    }
}
