using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ValsaRix.Diagnostics;

namespace ValsaRix.Networking;

/// <summary>
/// Cliente HTTP contra la API de ValsaRix. Es tolerante: toda la red se trata como poco
/// confiable; los errores o respuestas malformadas NO lanzan excepciones a la UI, sino
/// que devuelven <c>null</c>.
/// </summary>
public sealed class ApiClient
{
  /// <summary>
  /// When set, this goes out as a Bearer Authorization header on every request built afterwards.
  /// Null or blank sends no header.
  /// </summary>
  public string? SessionToken { get; set; }

  /// <summary>
  /// Último motivo de rechazo devuelto por la API, tomado del campo "error" de la respuesta
  /// para poder mostrarlo al usuario en vez de un genérico. Se limpia al
  /// inicio de cada <see cref="SendAsync"/> y se rellena dentro de SendAsync cuando la
  /// respuesta no es correcta. Esas cadenas vienen del servidor, nunca del cliente.
  /// </summary>
  public string? LastError { get; private set; }
  private readonly HttpClient _http;
  // Diagnóstico SÓLO LOCAL: jamás se envía al servidor. Se registran estado HTTP, URL,
  // cuerpo y motivo de error, siempre saneados por el log. Toda la red se trata como poco
  // confiable: los errores devuelven null y NUNCA lanzan a la UI.
  private readonly DiagnosticsLog _log;

  public ApiClient(DiagnosticsLog log, HttpClient? http = null)
  {
    _log = log;
    // An injected client keeps its own timeout; only the default client gets 20 seconds.
    // BaseAddress is overwritten in both cases.
    _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    // Every request path starts with "/", so it replaces this base path instead of being appended
    // to it. That is why each path repeats "/api/public".
    // VALSARIX_API_BASE, when set, points the app at another server, such as the stand-in on this
    // machine.
    var apiBase = Environment.GetEnvironmentVariable("VALSARIX_API_BASE");
    _http.BaseAddress = new Uri(string.IsNullOrWhiteSpace(apiBase) ? "https://api.tvservice.example/api/public" : apiBase);
  }

  private HttpRequestMessage Build(HttpMethod method, string path, object? body = null)
  {
    var req = new HttpRequestMessage(method, path);
    if (!string.IsNullOrWhiteSpace(SessionToken))
      req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SessionToken);
    if (body != null)
      req.Content = JsonContent.Create(body);
    return req;
  }

  private async Task<JsonDocument?> SendAsync(HttpRequestMessage request, CancellationToken ct)
  {
    // El motivo del rechazo (si la respuesta no es correcta) se expone en LastError para que
    // la UI muestre mensajes específicos en vez de uno genérico. Se limpia
    // al inicio de CADA llamada: así nunca persiste un motivo viejo de una llamada
    // anterior. Éxito devuelve el JsonDocument; cualquier fallo devuelve null. No lanza a la UI.
    LastError = null;
    try
    {
      // An HttpClient timeout surfaces as TaskCanceledException, an OperationCanceledException.
      // Like caller cancellation, it returns null and writes no log entry.
      using var resp = await _http.SendAsync(request, ct).ConfigureAwait(false);
      // The body is read before the status check so that an error body can feed LastError and the
      // log.
      var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
      if (!resp.IsSuccessStatusCode)
      {
        // Los 4xx traen a veces un motivo en el campo "error". Se conserva
        // esa cadena; NO cambia el control de flujo: igual devuelve null.
        try
        {
          using var err = JsonDocument.Parse(body);
          if (err.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
            LastError = e.GetString();
        }
        catch (JsonException) { LastError = "El servidor devolvió una respuesta no válida."; }
        // Se registran el estado HTTP, la URL y el cuerpo, todo saneado y acotado por el log
        // (la sanitización redacta host/URLs/IPs/credenciales).
        _log.Add("ERROR", $"http status={(int)resp.StatusCode} " +
          $"url={request.RequestUri} " +
          $"body={DiagnosticsLog.Sanitize(body)}");
        return null;
      }
      // A success status with a blank body counts as a failure, just like an error status.
      if (string.IsNullOrWhiteSpace(body))
      {
        _log.Add("ERROR", $"empty_response url={request.RequestUri}");
        return null;
      }
      try
      {
        // The caller owns the returned JsonDocument and must dispose it.
        return JsonDocument.Parse(body);
      }
      catch (JsonException ex)
      {
        _log.Add("ERROR", $"invalid_json url={request.RequestUri} " +
          $"reason={DiagnosticsLog.Sanitize(ex.Message)}");
        return null;
      }
    }
    catch (OperationCanceledException) { return null; }
    // El mensaje se registra SIEMPRE saneado (puede llevar URL/host).
    // HttpRequestException y el caso genérico se registran distinto.
    catch (HttpRequestException ex)
    {
      _log.Add("ERROR", "network_http reason=" + DiagnosticsLog.Sanitize(ex.Message));
      return null;
    }
    catch (Exception ex) { _log.Add("ERROR", "network reason=" + DiagnosticsLog.Sanitize(ex.Message)); return null; }
  }

  public Task<JsonDocument?> RegisterAsync(string installationId, string friendlyCode, string deviceSecret, CancellationToken ct = default)
  {
    // A blank deviceSecret is sent as JSON null. app_version and plan_version are fixed values.
    var req = Build(HttpMethod.Post, "/api/public/device/register", new
    {
      installation_id = installationId,
      device_secret = string.IsNullOrWhiteSpace(deviceSecret) ? null : deviceSecret,
      platform = IdentityPlatform,
      friendly_code = friendlyCode,
      app_version = "0.2.1-beta",
      plan_version = 3
    });
    return SendAsync(req, ct);
  }

  /// <summary>Consulta una línea ya emparejada para renovar su sesión.</summary>
  public Task<JsonDocument?> SessionAsync(string installationId, string deviceSecret, CancellationToken ct = default)
  {
    var req = Build(HttpMethod.Post, "/api/public/device/session", new { installation_id = installationId, device_secret = deviceSecret });
    return SendAsync(req, ct);
  }

  public Task<JsonDocument?> ActivateWithCodeAsync(string installationId, string code, CancellationToken ct = default)
  {
    var req = Build(HttpMethod.Post, "/api/public/device/activate", new { installation_id = installationId, mode = "code", code = code.Trim() });
    return SendAsync(req, ct);
  }

  public Task<JsonDocument?> ActivateWithCredentialsAsync(string installationId, string user, string pass, CancellationToken ct = default)
  {
    var req = Build(HttpMethod.Post, "/api/public/device/activate", new { installation_id = installationId, mode = "manual", user, pass });
    return SendAsync(req, ct);
  }

  public Task<JsonDocument?> StatusAsync(string installationId, CancellationToken ct = default)
  {
    // The id is escaped because it goes into the query string unencoded otherwise.
    var req = Build(HttpMethod.Get, $"/api/public/device/status?installation_id={Uri.EscapeDataString(installationId)}");
    return SendAsync(req, ct);
  }

  public Task<JsonDocument?> HealthAsync(CancellationToken ct = default)
    => SendAsync(Build(HttpMethod.Get, "/api/public/device/health"), ct);

  public Task<JsonDocument?> BenchAuthAsync(string installationId, string code, CancellationToken ct = default)
  {
    var req = Build(HttpMethod.Post, "/api/public/device/bench-auth", new
    {
      installation_id = installationId,
      code = code.Trim()
    });
    return SendAsync(req, ct);
  }

  public Task<JsonDocument?> ContentAsync(string installationId, string kind, string query = "", CancellationToken ct = default)
  {
    // Para kind=vod|series se pide explícitamente el orden added_desc
    // (lo último añadido) cuando la consulta no trae ya un sort propio;
    // así el comportamiento no depende del orden por defecto del servidor.
    var extraQ = query ?? "";
    // Example: kind "vod" with query "" gives "...&kind=vod&sort=added_desc". Any query containing
    // "sort=" is left alone. The query is appended verbatim, so it must start with "&" and carry
    // escaped values.
    if ((string.Equals(kind, "vod", StringComparison.OrdinalIgnoreCase) ||
         string.Equals(kind, "series", StringComparison.OrdinalIgnoreCase)) &&
        extraQ.IndexOf("sort=", StringComparison.OrdinalIgnoreCase) < 0)
    {
      extraQ += "&sort=added_desc";
    }
    var req = Build(HttpMethod.Get,
        $"/api/public/device/content" +
        $"?installation_id={Uri.EscapeDataString(installationId)}&kind={Uri.EscapeDataString(kind)}" +
        $"{extraQ}");
    return SendAsync(req, ct);
  }

  public Task<JsonDocument?> HomeAsync(string installationId, CancellationToken ct = default)
    => ContentAsync(installationId, "home", "", ct);

  public Task<JsonDocument?> FavoritesAsync(string installationId, CancellationToken ct = default)
    => SendAsync(Build(HttpMethod.Get, $"/api/public/device/favorites?installation_id={Uri.EscapeDataString(installationId)}"), ct);

  public Task<JsonDocument?> ToggleFavoriteAsync(string installationId, string kind, string contentId, bool favorite, CancellationToken ct = default)
  {
    var req = Build(HttpMethod.Post, "/api/public/device/favorites", new
    {
      installation_id = installationId,
      kind,
      content_id = contentId,
      action = favorite ? "add" : "remove"
    });
    return SendAsync(req, ct);
  }

  /// <summary>
  /// This matches InstallationIdentity.Platform; the two values must stay equal.
  /// </summary>
  private const string IdentityPlatform = "windows";
}
