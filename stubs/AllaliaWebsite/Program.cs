// Stand-in for the portal website, which can't be had here. It serves, with its state in memory, what
// Allalia Desktop calls: pairing (Begin, the Link page, Poll), Identity, Notifications, the
// desktopcallhub SignalR hub, Disconnect, Diagnostics, TestPopup and the Devices page. The Stub/
// endpoints play the phone system (Stub/Call) and the site's notification sources (Stub/Notification).
using System.Net;
using System.Security.Cryptography;
using Allalia.Desktop.Contracts;
using Microsoft.AspNetCore.SignalR;

Website.Build(args).Run();

public static class Website
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<Site>();
        var app = builder.Build();
        var site = app.Services.GetRequiredService<Site>();
        // The hub takes only a token this site issued, as the Desktop/ calls below do.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/desktopcallhub") && site.DeviceOf(context) is null)
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            else
                await next();
        });
        app.MapHub<CallHub>("/desktopcallhub");

        app.MapPost("Desktop/Begin", (PairingRequest request) => site.Begin(request.DeviceName));
        app.MapGet("Desktop/Link", (string? code) => Page(site.LinkPage(code)));
        app.MapPost("Desktop/Link", async (HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync();
            return Page(site.Approve(form["code"].ToString(), form["account"].ToString(), form["extension"].ToString()));
        });
        app.MapPost("Desktop/Poll", (PairingPoll poll) => site.Poll(poll) is { } result ? Results.Ok(result) : Results.StatusCode(StatusCodes.Status403Forbidden));
        app.MapGet("Desktop/Identity", (HttpContext context) => site.DeviceOf(context) is { } device
            ? Results.Ok(new DesktopIdentity(device.Account.Name, device.Account.Extension, device.ExpiresUtc)) : Results.Unauthorized());
        app.MapGet("Desktop/Notifications", (HttpContext context, int notificationCursor, int referralCursor) => site.DeviceOf(context) is { } device
            ? Results.Ok(site.Feed(device.Account, notificationCursor, referralCursor)) : Results.Unauthorized());
        app.MapPost("Desktop/Disconnect", async (HttpContext context) =>
        {
            if (site.DeviceOf(context) is not { } device) return Results.Unauthorized();
            await site.RevokeAsync(device);
            return Results.Ok();
        });
        app.MapGet("Desktop/Diagnostics", (HttpContext context) => site.DeviceOf(context) is { } device ? Results.Ok(site.Diagnostics(device)) : Results.Unauthorized());
        app.MapPost("Desktop/TestPopup", async (HttpContext context) =>
        {
            if (site.DeviceOf(context) is not { } device) return Results.Unauthorized();
            if (device.Connections == 0) return Results.Conflict();
            await site.SendAsync([device], "CallChanged", new CallNotification("test-" + Guid.NewGuid().ToString("N"), "ringing", device.Account.Extension, "", "تماس آزمایشی", null!, DateTime.UtcNow));
            return Results.Ok();
        });
        // The connected-computers page opens in a browser, which carries no device token.
        app.MapGet("Desktop/Devices", () => Page(site.DevicesPage()));
        app.MapPost("Desktop/Devices", async (HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync();
            if (site.DeviceById(form["device"].ToString()) is { } device)
                await site.RevokeAsync(device);
            return Page(site.DevicesPage());
        });

        app.MapPost("Stub/Call", async (CallNotification call) => Results.Ok(await site.CallAsync(call)));
        app.MapPost("Stub/Notification", async (DesktopNotification notification, string extension, bool? live) =>
            await site.NotifyAsync(notification, extension, live == true) ? Results.Ok() : Results.NotFound());
        app.MapDelete("Stub/Notification/{id}", (string id) => site.EndReminder(id));
        return app;
    }

    static IResult Page(string body) => Results.Content(
        $"<!doctype html><html dir=\"rtl\" lang=\"fa\"><head><meta charset=\"utf-8\"><title>افرا</title></head><body>{body}</body></html>", "text/html; charset=utf-8");
}

public sealed class Account(string name, string extension)
{
    public string Name { get; } = name;
    public string Extension { get; set; } = extension;
    public List<DesktopNotification> Notifications { get; } = [];
    public List<DesktopNotification> Referrals { get; } = [];
    public Dictionary<string, DesktopNotification> Reminders { get; } = [];
}

public sealed class Device(string id, string token, string name, Account account)
{
    public string Id { get; } = id;
    public string Token { get; } = token;
    public string Name { get; } = name;
    public Account Account { get; } = account;
    public DateTime ExpiresUtc { get; } = DateTime.UtcNow.AddYears(1);
    public int Connections { get; set; }
    public DateTime? LastSentUtc { get; set; }
}

public sealed class Site(IHubContext<CallHub> hub)
{
    sealed record Pairing(string Code, string PollSecret, string DeviceName, DateTime ExpiresUtc)
    {
        public Account? Account { get; set; }
    }

    readonly Lock gate = new();
    readonly Dictionary<string, Pairing> pairings = [];
    readonly Dictionary<string, Device> devices = [];
    readonly Dictionary<string, Account> accounts = [];
    readonly Dictionary<string, DateTime> lastRinging = [];
    int deviceNumber;
    DateTime? lastEventUtc;
    string? lastEventType;

    public Device? DeviceOf(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        lock (gate)
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && devices.TryGetValue(header["Bearer ".Length..], out var device)
                && device.ExpiresUtc > DateTime.UtcNow ? device : null;
    }

    public Device? DeviceById(string id)
    {
        lock (gate)
            return devices.Values.FirstOrDefault(device => device.Id == id);
    }

    public PairingStart Begin(string deviceName)
    {
        lock (gate)
        {
            string code;
            do code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            while (pairings.ContainsKey(code));
            var pairing = new Pairing(code, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), deviceName, DateTime.UtcNow.AddMinutes(5));
            pairings[code] = pairing;
            return new(pairing.Code, pairing.PollSecret, pairing.ExpiresUtc);
        }
    }

    Pairing? Pending(string? code) => code is not null && pairings.TryGetValue(code, out var pairing) && pairing.ExpiresUtc > DateTime.UtcNow ? pairing : null;

    public string LinkPage(string? code)
    {
        lock (gate)
            return Pending(code) is not { } pairing ? "<p>کد اتصال نامعتبر است یا مهلت آن گذشته است.</p>" :
                $"<h1>اتصال رایانه {WebUtility.HtmlEncode(pairing.DeviceName)}</h1><p>کد اتصال: <b dir=\"ltr\">{pairing.Code}</b></p>" +
                $"<form method=\"post\" action=\"Link\"><input type=\"hidden\" name=\"code\" value=\"{pairing.Code}\">" +
                "<label>حساب <input name=\"account\" required></label> <label>داخلی <input name=\"extension\" dir=\"ltr\"></label> <button>تأیید اتصال</button></form>";
    }

    public string Approve(string code, string name, string extension)
    {
        lock (gate)
        {
            if (Pending(code) is not { } pairing || string.IsNullOrWhiteSpace(name)) return LinkPage(null);
            if (!accounts.TryGetValue(name, out var account)) accounts[name] = account = new(name, extension);
            account.Extension = extension;
            pairing.Account = account;
            return "<p>اتصال تأیید شد. به برنامه افرا دسکتاپ برگردید.</p>";
        }
    }

    /// <summary>Null refuses a wrong secret. An approved pairing hands out its token once and is then gone.</summary>
    public PairingResult? Poll(PairingPoll poll)
    {
        lock (gate)
        {
            if (!pairings.TryGetValue(poll.Code, out var pairing)) return new("expired");
            if (pairing.PollSecret != poll.PollSecret) return null;
            if (pairing.ExpiresUtc <= DateTime.UtcNow) { pairings.Remove(poll.Code); return new("expired"); }
            if (pairing.Account is null) return new("pending");
            pairings.Remove(poll.Code);
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            devices[token] = new((++deviceNumber).ToString(), token, pairing.DeviceName, pairing.Account);
            return new("approved", token);
        }
    }

    public DesktopNotificationFeed Feed(Account account, int notificationCursor, int referralCursor)
    {
        lock (gate)
            return new([.. account.Notifications.Skip(notificationCursor), .. account.Referrals.Skip(referralCursor), .. account.Reminders.Values],
                account.Notifications.Count, account.Referrals.Count);
    }

    public DesktopDiagnostics Diagnostics(Device device)
    {
        lock (gate)
            return new(device.Account.Extension, lastEventUtc is not null,
                lastEventUtc is null ? "هنوز رویدادی از مرکز تلفن دریافت نشده است." : "مرکز تلفن رویدادها را به وب‌سایت می‌فرستد.",
                lastEventUtc, lastEventType, lastRinging.TryGetValue(device.Account.Extension, out var ringing) ? ringing : null, device.LastSentUtc, device.Connections);
    }

    public string DevicesPage()
    {
        lock (gate)
            return "<h1>رایانه‌های متصل</h1>" + (devices.Count == 0 ? "<p>رایانه‌ای متصل نیست.</p>" : string.Concat(devices.Values.Select(device =>
                $"<form method=\"post\" action=\"Devices\"><input type=\"hidden\" name=\"device\" value=\"{device.Id}\">{WebUtility.HtmlEncode(device.Name)} — " +
                $"{WebUtility.HtmlEncode(device.Account.Name)} (<span dir=\"ltr\">{WebUtility.HtmlEncode(device.Account.Extension)}</span>), اتصال فعال: {device.Connections} <button>لغو اتصال</button></form>")));
    }

    public async Task RevokeAsync(Device device)
    {
        lock (gate)
            devices.Remove(device.Token);
        await hub.Clients.Group(device.Id).SendAsync("DeviceRevoked");
    }

    public void Count(Device device, int change)
    {
        lock (gate)
            device.Connections += change;
    }

    public async Task SendAsync(IEnumerable<Device> targets, string method, object message)
    {
        foreach (var device in targets)
        {
            lock (gate)
                device.LastSentUtc = DateTime.UtcNow;
            await hub.Clients.Group(device.Id).SendAsync(method, message);
        }
    }

    Device[] DevicesOf(string extension)
    {
        lock (gate)
            return [.. devices.Values.Where(device => device.Account.Extension == extension)];
    }

    /// <summary>Plays the phone system: the call goes to the devices whose account has its extension.</summary>
    public async Task<int> CallAsync(CallNotification call)
    {
        lock (gate)
        {
            lastEventUtc = DateTime.UtcNow;
            lastEventType = call.State;
            if (call.State == "ringing") lastRinging[call.Extension] = lastEventUtc.Value;
        }
        var targets = DevicesOf(call.Extension);
        await SendAsync(targets, "CallChanged", call);
        return targets.Length;
    }

    /// <summary>Adds a notification to the feed of the account with this extension by its kind, or pushes it live.</summary>
    public async Task<bool> NotifyAsync(DesktopNotification notification, string extension, bool live)
    {
        lock (gate)
        {
            if (accounts.Values.FirstOrDefault(account => account.Extension == extension) is not { } account) return false;
            if (!live)
            {
                if (notification.Kind == "reminder") account.Reminders[notification.Id] = notification;
                else (notification.Kind == "referral" ? account.Referrals : account.Notifications).Add(notification);
                return true;
            }
        }
        await SendAsync(DevicesOf(extension), "DesktopNotification", notification);
        return true;
    }

    public void EndReminder(string id)
    {
        lock (gate)
            foreach (var account in accounts.Values)
                account.Reminders.Remove(id);
    }
}

public sealed class CallHub(Site site) : Hub
{
    public override async Task OnConnectedAsync()
    {
        if (site.DeviceOf(Context.GetHttpContext()!) is not { } device) { Context.Abort(); return; }
        Context.Items["device"] = device;
        await Groups.AddToGroupAsync(Context.ConnectionId, device.Id);
        // Counted once the group holds the connection, so a live count means sends reach it.
        site.Count(device, 1);
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (Context.Items.TryGetValue("device", out var value) && value is Device device) site.Count(device, -1);
        return Task.CompletedTask;
    }
}
