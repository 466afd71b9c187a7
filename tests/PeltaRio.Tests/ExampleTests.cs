/*
 * Runs the example program as a user would, with a game folder argument and a script as input, and
 * checks the printed health, HUD and card bar.
 */
using System.IO;
using PeltaRio.Example;
using Xunit;

namespace PeltaRio.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void TheExamplePlaysAHitAndShowsHealthAndTheHudRow()
        {
            StringWriter output = new StringWriter();
            // 30 taken gives 3 charge, and the 1 s wait adds 0.1 for time alive, so the HUD still
            // reads 3%.
            string script = "player -5 0\nplayer 5 0\nbox 0 -1 70 1\npick 0 Ground Zero: Nuke\nhit 1 0 30\nwait 1\nstatus\n";
            Program.Run(new[] { "--game", Game.Folder }, new StringReader(script), output);
            string text = output.ToString();
            Assert.Contains("player 0 team 0: health 70.00/100.00", text);
            Assert.Contains("player 1 team 1: health 100.00/100.00", text);
            Assert.Contains("HUD: GROUND ZERO: NUKE | 3% | ULTIMATE CHARGING", text);
            Assert.Contains("player 0 card bar: Ground Zero: Nuke", text);
        }
    }
}
