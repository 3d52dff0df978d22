/*
 * Feeds HotSwapPlaybackReadiness a scripted series of poll ticks from a fixed UTC start and
 * records what Observe returns at each tick. Steady ticks 250 ms apart, with the position moving
 * 0.25 s each time, become ready on the fifth tick, one second after the first. A stall, a jump, a
 * rewind, a pause or an invalid position resets that count.
 */
using DalroTia.Resources.Helper;
using Xunit;

namespace DalroTia.Tests;

public class HotSwapPlaybackReadinessTests
{
    private static readonly DateTime T0 = new(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    // Window poll ticks: (ms since T0, pending position in seconds, playing), at rate 1.
    private static bool[] Feed(params (int ms, double pos, bool playing)[] ticks)
    {
        var readiness = new HotSwapPlaybackReadiness();
        return ticks.Select(t => readiness.Observe(T0.AddMilliseconds(t.ms), t.pos, t.playing, 1)).ToArray();
    }

    [Fact]
    public void StallingClockIsNotReadyAndALongStallStartsTheCountAgain()
    {
        var ready = Feed((0, 10, true), (250, 10.25, true), (500, 10.5, true), (1100, 10.5, true),
            (1400, 10.8, true), (1650, 11.05, true), (1900, 11.3, true), (2150, 11.55, true), (2400, 11.8, true));

        // From 500 to 1100 ms the position stays at 10.5. Even at 2150 ms, more than a second
        // after that stalled tick, readiness is still false; only the 2400 ms tick reports true.
        Assert.Equal(new[] { false, false, false, false, false, false, false, false, true }, ready);
    }

    [Fact]
    public void JumpOrRewindOfTheClockStartsTheCountAgain()
    {
        var jumped = Feed((0, 10, true), (250, 10.25, true), (500, 10.5, true), (750, 10.75, true),
            (1000, 12.5, true), (1250, 12.75, true), (1500, 13, true), (1750, 13.25, true), (2000, 13.5, true));
        var rewound = Feed((0, 10, true), (250, 10.25, true), (500, 10.5, true), (750, 10.75, true),
            (1000, 10.2, true), (1250, 10.45, true), (1500, 10.7, true));

        Assert.Equal(new[] { false, false, false, false, false, false, false, false, true }, jumped);
        // After the rewind to 10.2 at 1000 ms, only 500 ms of steady ticks follow, which is too
        // few to become ready.
        Assert.DoesNotContain(true, rewound);
    }

    [Fact]
    public void NotPlayingOrAnInvalidPositionResetsReadiness()
    {
        var ready = Feed((0, 10, true), (250, 10.25, true), (500, 10.5, true), (750, 10.75, false),
            (1000, 11, true), (1250, double.NaN, true), (1500, 11.5, true), (1750, 11.75, true), (2000, 12, true), (2250, 12.25, true));

        // After the NaN at 1250 ms, only 750 ms of steady ticks follow, which is short of the
        // second needed.
        Assert.DoesNotContain(true, ready);
    }
}
