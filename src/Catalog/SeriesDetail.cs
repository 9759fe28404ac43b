/*
 * Immutable series record: optional text fields may be null, and seasons hold the episodes.
 */
namespace ValsaRix.Catalog;

public sealed record SeriesDetail(
    string Id, string Name, string? Poster, string? Backdrop,
    string? Year, string? Genre, string? Rating, string? Plot,
    System.Collections.Generic.IReadOnlyList<SeriesSeason> Seasons);
