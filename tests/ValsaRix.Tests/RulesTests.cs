using ValsaRix.Diagnostics;
using ValsaRix.Identity;
using ValsaRix.Persistence;
using ValsaRix.Player;
using Xunit;

namespace ValsaRix.Tests;

public class RulesTests
{
    private static string NewFolder() => Directory.CreateTempSubdirectory("valsarix-").FullName;

    [Fact]
    public void Identity_is_created_once_and_kept_across_reloads()
    {
        var folder = NewFolder();
        var identity = new InstallationIdentity(new LocalStore(folder));
        identity.Load();
        Assert.True(Guid.TryParse(identity.InstallationId, out _));
        Assert.Matches("^WIN-[ABCDEFGHJKLMNPQRSTUVWXYZ23456789]{6}$", identity.FriendlyCode);

        var again = new InstallationIdentity(new LocalStore(folder));
        again.Load();
        Assert.Equal(identity.InstallationId, again.InstallationId);
        Assert.Equal(identity.FriendlyCode, again.FriendlyCode);
    }

    [Fact]
    public void Identity_replaces_a_blank_stored_id()
    {
        var store = new LocalStore(NewFolder());
        store.SetString("installation_id", "  ");
        var identity = new InstallationIdentity(store);
        identity.Load();
        Assert.True(Guid.TryParse(identity.InstallationId, out _));
        Assert.Equal(identity.InstallationId, store.GetString("installation_id"));
    }

    [Fact]
    public void Sanitize_hides_addresses_credentials_and_secrets_and_cuts_at_240()
    {
        var s = DiagnosticsLog.Sanitize(
            "GET https://api.example.com/x?a=1 pass=hunter2 user=ana from 10.1.2.3 at cdn.provider.tv mail ana@mail.test " +
            new string('a', 40));
        Assert.Equal("GET [url] pass=[redacted] user=[redacted] from [ip] at [host] mail [email] [hash]", s);
        Assert.Equal("auth authorization=[redacted] from [email]",
            DiagnosticsLog.Sanitize("auth authorization: Bearer eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxIn0.c2ln from ana.perez@gmail.com"));
        Assert.Equal("", DiagnosticsLog.Sanitize("   "));
        Assert.Equal(240, DiagnosticsLog.Sanitize(new string('x', 500)).Length);
    }

    [Fact]
    public void Log_drops_the_oldest_entry_at_capacity_and_exports_one_line_each()
    {
        var log = new DiagnosticsLog();
        for (int i = 0; i <= DiagnosticsLog.Capacity; i++) log.Add("EVENT", "n=" + i);
        var entries = log.Snapshot();
        Assert.Equal(DiagnosticsLog.Capacity, entries.Count);
        Assert.Equal("n=1", entries[0].Detail);

        log.Clear();
        log.Add("ERROR");
        log.Add("HOME", "sections=3");
        var lines = log.Export().Split(Environment.NewLine);
        Assert.Matches(@"^\d{2}:\d{2}:\d{2}\.\d{3} ERROR$", lines[0]);
        Assert.Matches(@"^\d{2}:\d{2}:\d{2}\.\d{3} HOME sections=3$", lines[1]);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("1234")]
    public void Diagnostics_gate_refuses_blank_and_wrong_codes(string? code)
        => Assert.False(DiagnosticsGate.IsAdminCode(code));

    [Fact]
    public void Store_with_a_corrupt_file_starts_empty_and_rewrites_it()
    {
        var folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "state.json"), "{ not json");
        var store = new LocalStore(folder);
        Assert.Null(store.GetString("installation_id"));
        store.SetString("k", "v");
        Assert.Equal("v", new LocalStore(folder).GetString("k"));
    }

    [Fact]
    public void Resume_removes_the_last_15_seconds_and_throttles_only_tracking()
    {
        var folder = NewFolder();
        var resume = new ResumeStore(new LocalStore(folder));
        resume.Track("movie:1", 30, 600);
        resume.Track("movie:1", 40, 600);
        Assert.Equal(40, resume.Get("movie:1")!.Position);
        Assert.Equal(30, new ResumeStore(new LocalStore(folder)).Get("movie:1")!.Position);

        resume.Commit("movie:1", 50, 600);
        Assert.Equal(50, new ResumeStore(new LocalStore(folder)).Get("movie:1")!.Position);

        resume.Track("movie:1", 585, 600);
        Assert.Null(resume.Get("movie:1"));
        Assert.Null(new ResumeStore(new LocalStore(folder)).Get("movie:1"));
    }

    [Theory]
    [InlineData(GeometryMode.Ajustar, 1280, 720)]
    [InlineData(GeometryMode.Llenar, 1820.44, 1024)]
    [InlineData(GeometryMode.Zoom, 1472, 828)]
    [InlineData(GeometryMode.Original, 1920, 1080)]
    public void Geometry_computes_each_mode(GeometryMode mode, double width, double height)
    {
        var geometry = new GeometryController();
        geometry.SetMode(mode);
        var (w, h) = geometry.Compute(1920, 1080, 1280, 1024);
        Assert.Equal(width, w, 2);
        Assert.Equal(height, h, 2);
    }

    [Fact]
    public void Geometry_clamps_zoom_and_fills_the_surface_while_a_size_is_unknown()
    {
        var geometry = new GeometryController();
        geometry.SetZoom(3.0);
        Assert.Equal(GeometryController.MaxZoom, geometry.Zoom);
        geometry.SetZoom(0.5);
        Assert.Equal(GeometryController.MinZoom, geometry.Zoom);
        Assert.Equal((1280d, 1024d), geometry.Compute(0, 0, 1280, 1024));
    }
}
