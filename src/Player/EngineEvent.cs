/*
 * Immutable event records describing a player session's lifecycle, from connecting through
 * playback, pausing, buffering and progress to failure or end, each carrying the session it
 * concerns.
 */
using System;

namespace ValsaRix.Player;

/// <summary>
/// Consumers tell events apart by their nested type, and record equality compares the session and
/// any payload by value.
/// </summary>
public abstract record EngineEvent(PlayerSessionId Session)
{
    public sealed record Connecting(PlayerSessionId Session) : EngineEvent(Session);

    public sealed record FirstFrame(PlayerSessionId Session) : EngineEvent(Session);

    public sealed record PlayingConfirmed(PlayerSessionId Session) : EngineEvent(Session);

    /// <summary>
    /// The unsigned types rule out negative dimensions, but zero is still allowed.
    /// </summary>
    public sealed record VideoDimensions(PlayerSessionId Session, uint Width, uint Height) : EngineEvent(Session);

    public sealed record Paused(PlayerSessionId Session) : EngineEvent(Session);

    public sealed record Buffering(PlayerSessionId Session) : EngineEvent(Session);

    public sealed record Progress(PlayerSessionId Session, double Position, double Duration) : EngineEvent(Session);

    public sealed record Failed(PlayerSessionId Session, string SanitizedReason) : EngineEvent(Session);

    public sealed record Ended(PlayerSessionId Session) : EngineEvent(Session);
}
