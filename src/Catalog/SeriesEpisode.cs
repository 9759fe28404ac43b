/*
 * Immutable episode entry; only Id and Title are required, others may be null.
 */
namespace ValsaRix.Catalog;

public sealed record SeriesEpisode(
    string Id, string Title, int? EpisodeNumber, string? Container, string? Plot, string? ImageUrl);
