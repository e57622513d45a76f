/*
 * Checks a meter fed Windows Installer progress strings, where field 1 selects reset (0), action
 * info (1), report (2) or added total (3). Reports add ticks toward the reset total, scaled to the
 * ceiling given to the constructor. The shown value never drops.
 */
using RenvaZa.Setup;
using Xunit;

namespace RenvaZa.Setup.Tests;

public class ProgressMeterTests
{
    [Fact]
    public void AFullRunsTicksReachItsEndAndNoFurther()
    {
        var meter = new ProgressMeter(0.85);
        meter.Feed("1: 0 2: 1000 3: 0 4: 0 ");
        // 500 of 1000 ticks is half of 0.85. A further 900 overshoots the total, so the value
        // stops at 0.85.
        Assert.Equal(0.425, meter.Feed("1: 2 2: 500 3: 0 4: 0 "), 6);
        Assert.Equal(0.85, meter.Feed("1: 2 2: 900 3: 0 4: 0 "), 6);
    }

    [Fact]
    public void AnAppOnlyRunFillsTheBar()
    {
        var meter = new ProgressMeter(1);
        meter.Feed("1: 0 2: 200 3: 0 4: 0");
        meter.Feed("1: 1 2: 50 3: 1"); // action info doesn't move it
        Assert.Equal(0, meter.Value);
        Assert.Equal(1, meter.Feed("1: 2 2: 200"), 6);
    }

    [Fact]
    public void BuildingTheScriptLeavesTheBarStill()
    {
        var meter = new ProgressMeter(1);
        // A 1 in field 4 marks script building, during which reports move nothing. After a real
        // reset, 30 of 100 gives 0.3.
        meter.Feed("1: 0 2: 100 3: 0 4: 1");
        Assert.Equal(0, meter.Feed("1: 2 2: 90"));
        meter.Feed("1: 0 2: 100 3: 0 4: 0");
        Assert.Equal(0.3, meter.Feed("1: 2 2: 30"), 6);
    }

    [Fact]
    public void TicksAddedToTheTotalSlowIt()
    {
        var meter = new ProgressMeter(1);
        meter.Feed("1: 0 2: 100 3: 0 4: 0");
        meter.Feed("1: 2 2: 50");
        // The total grows to 200 ticks. 50 of 200 would be 0.25, so 0.5 holds until 150 of 200
        // gives 0.75.
        meter.Feed("1: 3 2: 100");
        Assert.Equal(0.5, meter.Value, 6); // 50 of 200 is less than it shows: it holds
        Assert.Equal(0.75, meter.Feed("1: 2 2: 100"), 6);
    }

    [Fact]
    public void APinnedValueHoldsAgainstALaterLowerMessage()
    {
        var meter = new ProgressMeter(0.85);
        meter.Feed("1: 0 2: 100 3: 0 4: 0");
        // Set can pin a value above the ceiling, and a later backward reset cannot pull it down.
        meter.Set(0.93);
        Assert.Equal(0.93, meter.Feed("1: 2 2: 100"), 6);
        meter.Feed("1: 0 2: 100 3: 1 4: 0"); // rollback runs backward
        Assert.Equal(0.93, meter.Feed("1: 2 2: 60"), 6);
    }
}
