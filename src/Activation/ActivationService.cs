/*
 * Takes the device through registration, activation and opening a session against the service API,
 * and exposes the last resulting state. The device secret returned at registration is kept in the
 * local store under one key, and both the register call and the session call read it back.
 * BootstrapAsync, ActivateWithCodeAsync and ActivateWithCredentialsAsync all turn the server's
 * "status" into a state through FromStatusAsync. Only "active" leads to a session request, whose
 * token is set on the ApiClient. Every outcome except a refused activation passes through Finish,
 * which records State and logs it.
 */
using System.Text.Json;
using ValsaRix.Diagnostics;
using ValsaRix.Identity;
using ValsaRix.Networking;
using ValsaRix.Persistence;

namespace ValsaRix.Activation;

/// <summary>
/// Pending also covers any status other than "active" or "expired", including a missing one.
/// </summary>
public enum ActivationState { Pending, Active, Expired, Offline }

/// <summary>Resultado de cada llamada de activación: el estado y un mensaje para mostrar.</summary>
public sealed record ActivationResult(ActivationState State, string Message);

/// <summary>Registro del dispositivo, activación con código o usuario y apertura de la sesión. La
/// suscripción la decide el servidor: sin estado "active" no hay token ni contenido.</summary>
public sealed class ActivationService
{
    /// <summary>
    /// Store key for the secret the register call returns; it is read back for the next register
    /// call and for every session call.
    /// </summary>
    private const string KeyDeviceSecret = "device_secret";
    private readonly ApiClient _api;
    private readonly InstallationIdentity _identity;
    private readonly LocalStore _store;
    private readonly DiagnosticsLog _log;

    public ActivationService(ApiClient api, InstallationIdentity identity, LocalStore store, DiagnosticsLog log)
    {
        _api = api;
        _identity = identity;
        _store = store;
        _log = log;
    }

    /// <summary>
    /// Changes only inside Finish; a refused activation leaves it as it was.
    /// </summary>
    public ActivationState State { get; private set; } = ActivationState.Pending;

    /// <summary>Registra la instalación con su clave guardada (ninguna la primera vez) y, si está
    /// activa, abre la sesión.</summary>
    public async Task<ActivationResult> BootstrapAsync(CancellationToken ct)
    {
        // With no secret stored yet, an empty string is sent.
        using var doc = await _api.RegisterAsync(_identity.InstallationId, _identity.FriendlyCode, _store.GetString(KeyDeviceSecret) ?? "", ct).ConfigureAwait(false);
        // LastError may be null, in which case Finish supplies its default Offline text.
        if (doc is null) return Finish(ActivationState.Offline, _api.LastError);
        var secret = Str(doc, "device_secret");
        // A blank or missing secret keeps the one stored earlier. The secret has to be saved
        // before FromStatusAsync, because the session call reads it from the store.
        if (!string.IsNullOrWhiteSpace(secret)) _store.SetString(KeyDeviceSecret, secret);
        return await FromStatusAsync(Str(doc, "status"), ct).ConfigureAwait(false);
    }

    public async Task<ActivationResult> ActivateWithCodeAsync(string code, CancellationToken ct = default)
        => await ActivatedAsync(await _api.ActivateWithCodeAsync(_identity.InstallationId, code, ct).ConfigureAwait(false), ct).ConfigureAwait(false);

    public async Task<ActivationResult> ActivateWithCredentialsAsync(string user, string pass, CancellationToken ct = default)
        => await ActivatedAsync(await _api.ActivateWithCredentialsAsync(_identity.InstallationId, user, pass, ct).ConfigureAwait(false), ct).ConfigureAwait(false);

    private async Task<ActivationResult> ActivatedAsync(JsonDocument? doc, CancellationToken ct)
    {
        // A using on a null document is allowed; it disposes only when a document was returned.
        using (doc)
        {
            // A refusal leaves the state as it was; the server's own text is the message.
            if (doc is null)
            {
                _log.Add("ACTIVATION_REFUSED", $"state={State}");
                return new ActivationResult(State, _api.LastError ?? "No fue posible activar el dispositivo.");
            }
            return await FromStatusAsync(Str(doc, "status"), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Comparisons are exact and case-sensitive. For example, "Active" or a null status gives
    /// Pending, and only "expired" gives Expired.
    /// </summary>
    private async Task<ActivationResult> FromStatusAsync(string? status, CancellationToken ct)
    {
        if (status == "expired") return Finish(ActivationState.Expired);
        if (status != "active") return Finish(ActivationState.Pending);

        using var session = await _api.SessionAsync(_identity.InstallationId, _store.GetString(KeyDeviceSecret) ?? "", ct).ConfigureAwait(false);
        var token = session is null ? null : Str(session, "session_token");
        // A null session or a blank token gives Offline even though the server reported "active".
        if (string.IsNullOrWhiteSpace(token)) return Finish(ActivationState.Offline, _api.LastError);
        // The token is set before State becomes Active, so later API calls can use it.
        _api.SessionToken = token;
        return Finish(ActivationState.Active);
    }

    /// <summary>
    /// An explicit message replaces the default text, but the state is recorded either way.
    /// </summary>
    private ActivationResult Finish(ActivationState state, string? message = null)
    {
        State = state;
        _log.Add("ACTIVATION_STATE", $"state={state}");
        return new ActivationResult(state, message ?? state switch
        {
            ActivationState.Active => "Dispositivo activado.",
            ActivationState.Expired => "La suscripción de esta cuenta está vencida.",
            ActivationState.Offline => "No hay conexión con el servicio.",
            _ => "El dispositivo está pendiente de activación."
        });
    }

    /// <summary>
    /// Gives null unless the root is an object and the property is a JSON string. For example,
    /// {"status": 1} yields null, which FromStatusAsync treats as Pending.
    /// </summary>
    private static string? Str(JsonDocument doc, string name)
        => doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
