using System.Security.Cryptography;
using System.Text;
using ValsaRix.Persistence;

namespace ValsaRix.Identity;

/// <summary>
/// Identidad ÚNICA de la instalación Windows. El GUID
/// se genera al primer arranque y persiste en LocalStore:
/// dos instalaciones registran dos líneas distintas. El código
/// de 6 caracteres para soporte humano se DERIVA del GUID con
/// SHA-256 — así no hay que persistirlo por separado y siempre
/// coincide con el GUID guardado.
/// </summary>
public sealed class InstallationIdentity
{
  private const string KeyInstallationId = "installation_id";
  /// <summary>
  /// 32 symbols, with no I, O, 0 or 1. Because 256 is a multiple of 32, every symbol is equally
  /// likely from a hash byte.
  /// </summary>
  private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

  private readonly LocalStore _store;

  public string InstallationId { get; private set; } = "";
  public string FriendlyCode { get; private set; } = "";

  public InstallationIdentity(LocalStore store)
  {
    _store = store;
  }

  /// <summary>
  /// Carga o crea la identidad. Seguro para invocar cada vez que se
  /// enciende la app.
  /// </summary>
  public void Load()
  {
    var id = _store.GetString(KeyInstallationId);
    // A blank stored value counts as absent. A new GUID replaces it, and FriendlyCode changes with
    // it.
    if (string.IsNullOrWhiteSpace(id))
    {
      id = Guid.NewGuid().ToString("D");
      _store.SetString(KeyInstallationId, id);
    }
    InstallationId = id;
    FriendlyCode = DeriveFriendlyCode(id);
  }

  /// <summary>
  /// Deriva un código de soporte distinguible a partir del GUID,
  /// usando SHA-256 reducido a 6 letras/dígitos con prefijo "WIN-";
  /// es corto, NO contiene usuario/clave y solo identifica la
  /// instalación frente al panel.
  /// </summary>
  public static string DeriveFriendlyCode(string installationId)
  {
    // The fixed prefix is part of the hash input; changing it changes the code of every existing
    // installation.
    var bytes = SHA256.HashData(Encoding.UTF8.GetBytes("priromex-win:" + installationId));
    var sb = new StringBuilder("WIN-");
    // Only the first six hash bytes are used. Example: byte 71 gives 71 % 32 = 7, which is 'H'.
    // The result is always "WIN-" plus 6 symbols, 10 characters in all.
    for (int i = 0; i < 6; i++)
      sb.Append(Alphabet[bytes[i] % Alphabet.Length]);
    return sb.ToString();
  }

  /// <summary>Identidad de plataforma fija: siempre "windows".</summary>
  public static string Platform => "windows";
}
