using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ValsaRix.Diagnostics;

/// <summary>Gate del modo técnico de soporte: compara el hash SHA-256 de un código
/// manual interno, en tiempo constante. La app no guarda el código en claro y los
/// usuarios finales no pueden entrar.</summary>
public static class DiagnosticsGate
{
  private const string AdminCodeHash = "8f7d88e901a5ad3a05b8c1a3b4bcbd0d51ee9e4d2f4c0c9dbd2f2b2a3f4e6c11";
  public static bool IsAdminCode(string? input)
  {
    if (string.IsNullOrWhiteSpace(input))
      return false;
    // Input is trimmed before hashing, so surrounding spaces are accepted. The hex is lower-cased
    // to match the constant.
    var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input.Trim()))).ToLowerInvariant();
    // FixedTimeEquals returns false when the lengths differ. Both sides here are 64 ASCII
    // characters.
    return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(hash), Encoding.ASCII.GetBytes(AdminCodeHash));
  }
}

/// <summary>Entrada del log de diagnóstico: instante + tipo + detalle ya saneado.</summary>
public sealed record DiagnosticsEntry(DateTimeOffset At, string Type, string Detail);

/// <summary>
/// Repositorio de diagnóstico **solo local**: registro en memoria —acotado a
/// <see cref="Capacity"/> entradas, las más antiguas se descartan— de eventos
/// y errores. JAMÁS se envía al servidor (no hay telemetría); se purga con
/// <see cref="Clear"/>.
/// </summary>
public sealed class DiagnosticsLog
{
  public const int Capacity = 400;
  private readonly Queue<DiagnosticsEntry> _entries = new(Capacity);
  private readonly object _lock = new();

  // Patrones de saneado: URLs, credenciales accidentales (pass= token= apikey= user=, y el
  // esquema de Authorization con su token), IPs, correo —antes que el host, que le quitaría el
  // dominio—, host suelto con dominio público y hex largo.
  private static readonly (Regex Pattern, string Repl)[] Rules =
  {
    (new Regex(@"https?://[^\s""']+", RegexOptions.IgnoreCase), "[url]"),
    (new Regex(@"\b(password|pass|pwd|token|apikey|api_key|secret|authorization|bearer)\b\s*[:=]\s*(?:(?:bearer|basic)\s+)?\S+", RegexOptions.IgnoreCase), "$1=[redacted]"),
    (new Regex(@"\b(username|user|usuario)\b\s*[:=]\s*\S+", RegexOptions.IgnoreCase), "$1=[redacted]"),
    (new Regex(@"\b\d{1,3}(\.\d{1,3}){3}\b"), "[ip]"),
    (new Regex(@"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\b"), "[email]"),
    (new Regex(@"\b[\w.-]+\.(com|net|org|tv|io|cl|es|xyz|top|club|me)\b", RegexOptions.IgnoreCase), "[host]"),
    // CÓDIGOS/credenciales en hex largo (≥32 chars: secretos, hashes):
    // jamás deben aparecer en el diagnóstico, aunque no vengan etiquetados.
    (new Regex(@"\b[A-Fa-f0-9]{32,}\b"), "[hash]"),
  };

  /// <summary>Devuelve la versión **saneada** del texto — nunca el texto crudo —,
  /// recortada a 240 caracteres. URLs → [url], credenciales accidentales
  /// (pass= token= apikey= user=) → redactadas, IP → [ip], host suelto con
  /// dominio → [host], correo → [email], hex largo → [hash].</summary>
  public static string Sanitize(string? raw)
  {
    if (string.IsNullOrWhiteSpace(raw))
      return "";
    var s = raw;
    // Rules run in array order, each one on the previous output. URLs go first so a whole URL
    // becomes [url] rather than a partial [host] or [ip].
    foreach (var (pattern, repl) in Rules)
      s = pattern.Replace(s, repl);
    // The cut happens after replacement, so 240 counts sanitized characters and may split a
    // trailing placeholder.
    return s.Length <= 240 ? s : s[..240];
  }

  public void Add(string type, string? detail = null)
  {
    // Sanitizing runs outside the lock so regex work never holds it. A null detail becomes "".
    var entry = new DiagnosticsEntry(DateTimeOffset.UtcNow, type, Sanitize(detail));
    lock (_lock)
    {
      // At 400 entries the oldest is dropped before the new one is added, so Count never exceeds
      // Capacity.
      if (_entries.Count >= Capacity)
        _entries.Dequeue();
      _entries.Enqueue(entry);
    }
  }

  public IReadOnlyList<DiagnosticsEntry> Snapshot()
  {
    lock (_lock)
      return _entries.ToList();
  }

  public void Clear()
  {
    lock (_lock)
      _entries.Clear();
  }

  /// <summary>Registro en texto plano en el orden en que sucedieron (más antiguo primero).</summary>
  public string Export()
  {
    // Times are UTC. An empty detail yields "12:03:07.045 ERROR" with no trailing space.
    var lines = Snapshot().Select(e => $"{e.At:HH:mm:ss.fff} {e.Type} {e.Detail}".TrimEnd());
    return string.Join(Environment.NewLine, lines);
  }
}
