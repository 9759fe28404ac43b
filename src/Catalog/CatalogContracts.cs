namespace ValsaRix.Catalog;

/// <summary>
/// Un ítem de catálogo entregado por el servidor.
/// </summary>
public sealed record CatalogItem(
  string Id,
  string Title,
  string ImageUrl,
  string Kind, // live | vod | series
  string CategoryId,
  string Container);

/// <summary>Una categoría entregada por el servidor.</summary>
public sealed record CatalogCategory(string Id, string Name);

/// <summary>Resultado de una página de búsqueda o de categoría.</summary>
public sealed record CatalogPage(
  System.Collections.Generic.IReadOnlyList<CatalogItem> Items,
  int Page,
  bool HasMore,
  int Total);
