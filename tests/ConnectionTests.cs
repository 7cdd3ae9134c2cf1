using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Threading.Channels;
using Allalia.Desktop;
using Allalia.Desktop.Contracts;
using Microsoft.AspNetCore.Builder;
using Xunit;

/// <summary>Runs the website stand-in in stubs/ on a free loopback port for the connection tests.</summary>
public sealed class WebsiteStandIn : IAsyncLifetime
{
    readonly WebApplication website = Website.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
    public Uri Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        await website.StartAsync();
        Server = DesktopSettings.ServerUri(website.Urls.First());
    }

    public Task DisposeAsync() => website.StopAsync();
}

/// <summary>A DesktopConnection started as App starts it, with its events queued in order by type.</summary>
sealed class Listener : IAsyncDisposable
{
    public sealed record Revocation;
    readonly DesktopConnection connection = new();
    readonly ConcurrentDictionary<Type, Channel<object>> events = new();

    public Listener(DesktopSettings settings)
    {
        connection.Status += Add;
        connection.CallChanged += Add;
        connection.NotificationReceived += Add;
        connection.Revoked += () => Add(new Revocation());
        connection.Start(settings);
    }

    Channel<object> Of(Type type) => events.GetOrAdd(type, _ => Channel.CreateUnbounded<object>());

    void Add(object item) => Of(item.GetType()).Writer.TryWrite(item);

    public async Task<T> NextAsync<T>()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        return (T)await Of(typeof(T)).Reader.ReadAsync(timeout.Token);
    }

    public ValueTask DisposeAsync() => new(connection.StopAsync());
}

public class ConnectionTests(WebsiteStandIn website) : IClassFixture<WebsiteStandIn>
{
    HttpClient Site(string? token = null) => DesktopConnection.Client(website.Server, token);

    /// <summary>The HTTP steps of App.PairAsync, with the approval made on the Link page.</summary>
    async Task<DesktopSettings> PairAsync(string account, string extension)
    {
        using var http = Site();
        using var begin = await http.PostAsJsonAsync("Desktop/Begin", new PairingRequest("Reception PC"));
        await DesktopHttp.EnsureSuccessAsync(begin);
        var request = (await begin.Content.ReadFromJsonAsync<PairingStart>())!;
        async Task<PairingResult> PollAsync()
        {
            using var poll = await http.PostAsJsonAsync("Desktop/Poll", new PairingPoll(request.Code, request.PollSecret));
            await DesktopHttp.EnsureSuccessAsync(poll);
            return (await poll.Content.ReadFromJsonAsync<PairingResult>())!;
        }
        Assert.Equal("pending", (await PollAsync()).Status);
        Assert.Contains("Reception PC", await http.GetStringAsync("Desktop/Link?code=" + Uri.EscapeDataString(request.Code)));
        using var approve = await http.PostAsync("Desktop/Link", new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = request.Code, ["account"] = account, ["extension"] = extension }));
        approve.EnsureSuccessStatusCode();
        var result = await PollAsync();
        Assert.Equal("approved", result.Status);
        return new DesktopSettings { ServerUrl = website.Server.AbsoluteUri, Token = result.Token! };
    }

    /// <summary>Waits for the connected status and for the site to count the live connection.</summary>
    async Task<string> ConnectedAsync(Listener listener, DesktopSettings settings)
    {
        string status;
        do status = await listener.NextAsync<string>();
        while (!status.StartsWith(DesktopText.ConnectedPrefix, StringComparison.Ordinal));
        using var http = Site(settings.Token);
        while ((await http.GetFromJsonAsync<DesktopDiagnostics>("Desktop/Diagnostics"))!.ActiveConnections == 0)
            await Task.Delay(50);
        return status;
    }

    [Fact]
    public async Task PairingApprovedOnTheLinkPageConnectsWithItsToken()
    {
        var settings = await PairAsync("سارا", "201");
        await using var listener = new Listener(settings);
        Assert.Equal("متصل به سارا — داخلی: \u200E201\u200E", await ConnectedAsync(listener, settings));
    }

    [Fact]
    public async Task CallsArriveAsTheyChange()
    {
        var settings = await PairAsync("calls", "202");
        await using var listener = new Listener(settings);
        await ConnectedAsync(listener, settings);
        using var http = Site();
        CallNotification ringing = new("c1", "ringing", "202", "09121234567", "مهدی", "Clients/7", DateTime.UtcNow);
        foreach (var call in new[] { ringing, ringing with { State = "ended" } })
        {
            (await http.PostAsJsonAsync("Stub/Call", call)).EnsureSuccessStatusCode();
            Assert.Equal(call, await listener.NextAsync<CallNotification>());
        }
    }

    [Fact]
    public async Task NotificationsArriveOnceAndARestartResumesFromTheSavedCursors()
    {
        var settings = await PairAsync("notes", "203");
        using var http = Site();
        async Task Feed(DesktopNotification notification, bool live = false) =>
            (await http.PostAsJsonAsync($"Stub/Notification?extension=203&live={live}", notification)).EnsureSuccessStatusCode();
        DesktopNotification note = new("n1", "اعلان", "", "notification", "Notes/1"), referral = new("f1", "ارجاع", "", "referral", "Referrals/1"),
            reminder = new("r1", "یادآوری", "", "reminder", "Reminders/1"), later = new("n2", "اعلان دوم", "", "notification", "Notes/2");
        foreach (var item in new[] { note, referral, reminder })
            await Feed(item);
        await using (var listener = new Listener(settings))
        {
            foreach (var item in new[] { note, referral, reminder })
                Assert.Equal(item, await listener.NextAsync<DesktopNotification>());
            await ConnectedAsync(listener, settings);
            await Feed(note with { Id = "live" }, live: true);
            Assert.Equal("live", (await listener.NextAsync<DesktopNotification>()).Id);
        }
        await Feed(later);
        await using (var listener = new Listener(settings))
        {
            Assert.Equal(later, await listener.NextAsync<DesktopNotification>());
            await ConnectedAsync(listener, settings);
            await Feed(note with { Id = "live-2" }, live: true);
            Assert.Equal("live-2", (await listener.NextAsync<DesktopNotification>()).Id);
        }
    }

    [Fact]
    public async Task DiagnosticsReportTheConnectionAndTheTestPopupArrives()
    {
        var settings = await PairAsync("diagnostics", "204");
        await using var listener = new Listener(settings);
        await ConnectedAsync(listener, settings);
        using var http = Site(settings.Token);
        (await http.PostAsJsonAsync("Stub/Call", new CallNotification("c2", "ringing", "204", "", "", "", DateTime.UtcNow))).EnsureSuccessStatusCode();
        await listener.NextAsync<CallNotification>();
        var report = (await http.GetFromJsonAsync<DesktopDiagnostics>("Desktop/Diagnostics"))!;
        Assert.Equal(("204", true, "ringing", 1), (report.Extension, report.ListenerConnected, report.LastAmiEventType, report.ActiveConnections));
        Assert.NotNull(report.LastRingingUtc);
        Assert.NotNull(report.LastSentUtc);
        (await http.PostAsync("Desktop/TestPopup", null)).EnsureSuccessStatusCode();
        var test = await listener.NextAsync<CallNotification>();
        Assert.Equal(("ringing", "204"), (test.State, test.Extension));
    }

    [Fact]
    public async Task DisconnectARevokeOnTheDevicesPageAndAnUnknownTokenRevokeTheDevice()
    {
        var disconnected = await PairAsync("revoked", "205");
        await using (var listener = new Listener(disconnected))
        {
            await ConnectedAsync(listener, disconnected);
            using var http = Site(disconnected.Token);
            (await http.PostAsync("Desktop/Disconnect", null)).EnsureSuccessStatusCode();
            await listener.NextAsync<Listener.Revocation>();
        }
        var listed = await PairAsync("listed", "206");
        await using (var listener = new Listener(listed))
        {
            await ConnectedAsync(listener, listed);
            using var http = Site();
            var page = await http.GetStringAsync("Desktop/Devices");
            var id = System.Text.RegularExpressions.Regex.Match(page, "name=\"device\" value=\"([^\"]+)\">Reception PC — listed").Groups[1].Value;
            (await http.PostAsync("Desktop/Devices", new FormUrlEncodedContent(new Dictionary<string, string> { ["device"] = id }))).EnsureSuccessStatusCode();
            await listener.NextAsync<Listener.Revocation>();
        }
        await using (var listener = new Listener(new DesktopSettings { ServerUrl = website.Server.AbsoluteUri, Token = "never-issued" }))
            await listener.NextAsync<Listener.Revocation>();
    }
}
