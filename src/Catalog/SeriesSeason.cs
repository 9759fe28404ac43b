/*
 * Immutable record grouping one season number with its read-only episode list.
 */
using System.Collections.Generic;

namespace ValsaRix.Catalog;

public sealed record SeriesSeason(int SeasonNumber, IReadOnlyList<SeriesEpisode> Episodes);
