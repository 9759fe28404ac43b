/*
 * Immutable record describing one stream to play; start position defaults to zero, and alternate
 * URLs default to null rather than an empty list.
 */
using System.Collections.Generic;

namespace ValsaRix.Player;

public sealed record StreamTarget(
    StreamKind Kind,
    string ContentId,
    string ResolvedUrl,
    string Title,
    double StartPositionSeconds = 0,
    IReadOnlyList<string>? AlternateUrls = null);
