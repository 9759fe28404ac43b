using ApiServer;
using Microsoft.AspNetCore.Builder;
using ValsaRix.Diagnostics;
using ValsaRix.Identity;
using ValsaRix.Networking;
using ValsaRix.Persistence;
using Xunit;

namespace ValsaRix.Tests;

/// <summary>The stand-in API started in-process on a free loopback port; the app's classes reach it
/// through VALSARIX_API_BASE.</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    private WebApplication? _app;
    private int _accounts;
    public StandInState State { get; } = new();
    public string ApiBase { get; private set; } = "";

    public async Task InitializeAsync()
    {
        _app = StandInServer.Build(["--urls", "http://127.0.0.1:0"], State);
        await _app.StartAsync();
        ApiBase = _app.Urls.First() + "/api/public";
        Environment.SetEnvironmentVariable("VALSARIX_API_BASE", ApiBase);
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }

    /// <summary>Adds a fresh account through the stand-in's own state, as only a test may.</summary>
    public (string User, string Pass, string Code) AddAccount(DateTimeOffset? expiresAt = null, bool unlimited = false)
    {
        var n = Interlocked.Increment(ref _accounts);
        var account = ($"user{n}", $"pass{n}", $"CODE-{n}");
        State.AddAccount(account.Item1, account.Item2, account.Item3, $"Cliente {n}", expiresAt ?? DateTimeOffset.UtcNow.AddDays(30), unlimited);
        return account;
    }

    /// <summary>A new installation activated with ApiClient's own register, activate and session calls.</summary>
    public async Task<(ApiClient Api, InstallationIdentity Identity, DiagnosticsLog Log, LocalStore Store)> ActivatedClientAsync()
    {
        var log = new DiagnosticsLog();
        var store = new LocalStore(Directory.CreateTempSubdirectory("valsarix-").FullName);
        var identity = new InstallationIdentity(store);
        identity.Load();
        var api = new ApiClient(log);
        var (user, pass, _) = AddAccount();
        using var registered = await api.RegisterAsync(identity.InstallationId, identity.FriendlyCode, "");
        var secret = registered!.RootElement.GetProperty("device_secret").GetString()!;
        (await api.ActivateWithCredentialsAsync(identity.InstallationId, user, pass))!.Dispose();
        using var session = await api.SessionAsync(identity.InstallationId, secret);
        api.SessionToken = session!.RootElement.GetProperty("session_token").GetString();
        return (api, identity, log, store);
    }
}

[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandInFixture>;
