/*
 * Session ids come from a process-wide atomic counter and print as "S1", "S2", and so on.
 */
using System.Threading;

namespace ValsaRix.Player;

public readonly record struct PlayerSessionId(long Value)
{
    private static long _seq;

    public static PlayerSessionId Next() => new(Interlocked.Increment(ref _seq));

    public override string ToString() => $"S{Value}";
}
