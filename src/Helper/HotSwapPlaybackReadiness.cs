/*
 * Counts playback as ready only after a run of forward clock movement. A new run starts on a
 * backward step, on a jump above max(1, speed*0.75), or after 750 ms without any advance.
 */
using System;

namespace DalroTia.Resources.Helper;

/// <summary>
/// Requires a stable, forward clock movement before treating playback as ready,
/// instead of trusting a one-shot state or position read.
/// </summary>
internal sealed class HotSwapPlaybackReadiness
{
    private DateTime? _since;
    private DateTime _lastAdvance;
    private double _startPosition;
    private double _lastPosition;

    public void Reset()
    {
        _since = default;
    }

    public bool Observe(DateTime now, double position, bool ready, double speed)
    {
        if (!ready || !double.IsFinite(position) || position < 0)
        {
            Reset();
            return false;
        }

        if (_since == null || position < _lastPosition ||
            position - _lastPosition > Math.Max(1, speed * .75) ||
            now - _lastAdvance > TimeSpan.FromMilliseconds(750))
        {
            _since = now;
            _lastAdvance = now;
            _startPosition = position;
            _lastPosition = position;
            return false;
        }

        if (position > _lastPosition + 0.001) _lastAdvance = now;
        _lastPosition = position;
        // Example at speed 1: ready once the run is at least 1 s old, has advanced within the last
        // 500 ms, and has moved at least 0.5 past its start position.
        return now - _since.Value >= TimeSpan.FromSeconds(1) &&
               now - _lastAdvance < TimeSpan.FromMilliseconds(500) &&
               position - _startPosition >= Math.Max(.1, speed * .5);
    }
}
