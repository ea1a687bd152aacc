/*
 * Writes a small station file and checks that LoadStations keeps only valid kHz,name lines,
 * converting kHz to Hz and trimming names, and returns nothing for a missing file.
 */
using Xunit;

namespace ValveRadioSdr.Tests;

public class BandPlanTests
{
    [Fact]
    public void StationsReadGoodLinesAndSkipBadOnes()
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, new[] { "# kHz,Name", "999,Radio Uno", "not a number,X", "1440,", "", "100300, Radio Tre " });
        var list = BandPlan.LoadStations(path);
        File.Delete(path);
        // The header, the unparseable number, the empty name and the blank line are all dropped;
        // 100300 kHz becomes 100.3 MHz.
        Assert.Equal(new[] { new Station(999e3, "Radio Uno"), new Station(100.3e6, "Radio Tre") }, list);
        Assert.Empty(BandPlan.LoadStations(path));   // a missing file leaves the dial without names
    }
}
