// Stand-in for the TV service's API: the device registry, accounts, session tokens, favorites and
// the support code, all in memory. Accounts and the support code come only from a test's own call.
using System.Security.Cryptography;

namespace ApiServer;

public sealed record Account(string User, string Pass, string Code, string ClientName, DateTimeOffset? ExpiresAt, bool Unlimited)
{
    public bool Expired => !Unlimited && ExpiresAt is { } at && at < DateTimeOffset.UtcNow;
}

public sealed class StandInState
{
    private sealed class Device
    {
        public required string Secret { get; init; }
        public Account? Account { get; set; }
        public List<(string Kind, string ContentId)> Favorites { get; } = [];
    }

    private readonly object _lock = new();
    private readonly List<Account> _accounts = [];
    private readonly Dictionary<string, Device> _devices = new();
    private readonly Dictionary<string, string> _tokens = new();
    private string? _supportCode;

    /// <summary>Adds an account that activation can link a device to. Only tests call this.</summary>
    public void AddAccount(string user, string pass, string code, string clientName, DateTimeOffset? expiresAt, bool unlimited)
    {
        lock (_lock) _accounts.Add(new Account(user, pass, code, clientName, expiresAt, unlimited));
    }

    /// <summary>Sets the code that bench-auth accepts. Only tests call this.</summary>
    public void SetSupportCode(string code)
    {
        lock (_lock) _supportCode = code;
    }

    private static string StatusOf(Device d) => d.Account is null ? "pending" : d.Account.Expired ? "expired" : "active";

    private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>Null when the installation is known with another secret.</summary>
    public (string Secret, string Status)? Register(string installationId, string? secret)
    {
        lock (_lock)
        {
            if (_devices.TryGetValue(installationId, out var known))
                return known.Secret == secret ? (known.Secret, StatusOf(known)) : null;
            var device = new Device { Secret = NewSecret() };
            _devices[installationId] = device;
            return (device.Secret, StatusOf(device));
        }
    }

    /// <summary>Status null: unknown installation or wrong secret; a token only when active.</summary>
    public (string? Status, string? Token) Session(string installationId, string? secret)
    {
        lock (_lock)
        {
            if (!_devices.TryGetValue(installationId, out var d) || d.Secret != secret) return (null, null);
            var status = StatusOf(d);
            if (status != "active") return (status, null);
            var token = NewSecret();
            _tokens[token] = installationId;
            return (status, token);
        }
    }

    /// <summary>Links the device to the account that matches; null status when none does.</summary>
    public (bool KnownDevice, string? Status) Activate(string installationId, Func<Account, bool> match)
    {
        lock (_lock)
        {
            if (!_devices.TryGetValue(installationId, out var d)) return (false, null);
            var account = _accounts.FirstOrDefault(match);
            if (account is null) return (true, null);
            d.Account = account;
            return (true, StatusOf(d));
        }
    }

    public string? Status(string installationId)
    {
        lock (_lock) return _devices.TryGetValue(installationId, out var d) ? StatusOf(d) : null;
    }

    /// <summary>True when the token was issued by session to this installation.</summary>
    public bool Authorized(string? token, string? installationId)
    {
        lock (_lock) return token is not null && _tokens.TryGetValue(token, out var owner) && owner == installationId;
    }

    public Account? AccountOf(string installationId)
    {
        lock (_lock) return _devices.TryGetValue(installationId, out var d) ? d.Account : null;
    }

    public bool IsSupportCode(string? code)
    {
        lock (_lock) return _supportCode is not null && code?.Trim() == _supportCode;
    }

    public List<(string Kind, string ContentId)> Favorites(string installationId)
    {
        lock (_lock) return _devices.TryGetValue(installationId, out var d) ? d.Favorites.ToList() : [];
    }

    public void SetFavorite(string installationId, string kind, string contentId, bool add)
    {
        lock (_lock)
        {
            if (!_devices.TryGetValue(installationId, out var d)) return;
            d.Favorites.Remove((kind, contentId));
            if (add) d.Favorites.Add((kind, contentId));
        }
    }
}
