/*
 * Keeps a desktop client signed in to a server through two concurrent loops that share one
 * cancellation source. One loop holds a WebSocket call channel using the SignalR JSON hub
 * protocol. The other polls an HTTP notification feed every 20 seconds. A revocation seen by
 * either loop stops both. Results surface as events for status text, call changes, notifications
 * and revocation. The server URL and bearer token are stored encrypted for the current Windows
 * user, and server input is validated before any connection uses it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace Allalia.Desktop;
/// <summary>
/// Start replaces lifetime and running without cancelling any earlier run, so each Start is paired
/// with StopAsync before the next one.
/// </summary>
public sealed class DesktopConnection
{
    CancellationTokenSource? lifetime;
    Task? running;
    public event Action<string>? Status;
    public event Action<Contracts.CallNotification>? CallChanged;
    public event Action<Contracts.DesktopNotification>? NotificationReceived;
    public event Action? Revoked;
    /// <summary>
    /// RunAsync returns its task at its first await, so Start does not block; the loops keep
    /// running until lifetime is cancelled or the device is revoked.
    /// </summary>
    public void Start(DesktopSettings settings)
    {
        lifetime = new();
        running = RunAsync(settings.ServerUrl, settings.Token, lifetime.Token);
    }
    /// <summary>
    /// Both loops return on cancellation instead of throwing, so awaiting running here normally
    /// completes without an exception. A second call finds lifetime null and does nothing.
    /// </summary>
    public async Task StopAsync()
    {
        lifetime?.Cancel();
        if (running is not null) await running;
        lifetime?.Dispose();
        lifetime = null;
        running = null;
    }
    /// <summary>
    /// Redirects are not followed, so a 3xx reply reaches EnsureSuccessStatusCode and fails as a
    /// non-success status. Each request is limited to 15 seconds.
    /// </summary>
    public static HttpClient Client(Uri server, string? token = null)
    {
        HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false })
        {
            BaseAddress = server,
            Timeout = TimeSpan.FromSeconds(15)
        };
        if (!string.IsNullOrEmpty(token))
            http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return http;
    }
    /// <summary>
    /// Thrown when the server stops accepting the token; RunCallsAsync turns it into the Revoked
    /// event and ends the whole session.
    /// </summary>
    sealed class DeviceRevokedException : Exception;
    /// <summary>
    /// A 401 means revocation; other errors go through EnsureSuccessAsync, and an empty JSON body
    /// throws.
    /// </summary>
    async Task<Contracts.DesktopIdentity> IdentityAsync(HttpClient http, CancellationToken ct)
    {
        using var response = await http.GetAsync("Desktop/Identity", ct);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new DeviceRevokedException();
        await DesktopHttp.EnsureSuccessAsync(response, ct);
        return await response.Content.ReadFromJsonAsync<Contracts.DesktopIdentity>(ct)
            ?? throw new InvalidOperationException("اطلاعات حساب از سرور دریافت نشد.");
    }
    /// <summary>
    /// The extension is wrapped in left-to-right marks so its digits keep their order inside
    /// right-to-left text; a blank extension shows a placeholder instead.
    /// </summary>
    void Connected(Contracts.DesktopIdentity user) => Status?.Invoke(
        $"{DesktopText.ConnectedPrefix} {user.Name} — داخلی: {
            (string.IsNullOrWhiteSpace(user.Extension) ? "تعیین نشده" : "\u200E" + user.Extension + "\u200E")
        }");
    /// <summary>
    /// The linked source lets either loop cancel the other with session.Cancel without cancelling
    /// the caller's lifetime source; WhenAll finishes only after both loops return.
    /// </summary>
    async Task RunAsync(string url, string token, CancellationToken ct)
    {
        using CancellationTokenSource session = CancellationTokenSource.CreateLinkedTokenSource(ct);
        await Task.WhenAll(RunCallsAsync(url, token, session), PollNotificationsAsync(url, token, session));
    }
    /// <summary>
    /// Cursors come from state saved per server and token, are sent with each request, and are
    /// saved again after Accept filters the feed. A 404 is skipped and retried after the delay. A
    /// 401 raises Revoked and cancels the session, which also stops the call loop.
    /// </summary>
    async Task PollNotificationsAsync(string url, string token, CancellationTokenSource session)
    {
        using HttpClient http = Client(DesktopSettings.ServerUri(url), token);
        NotificationState state = NotificationState.Load(url, token);
        while (!session.IsCancellationRequested)
        {
            try
            {
                using var response = await http.GetAsync($"Desktop/Notifications?notificationCursor={state.NotificationCursor}&referralCursor={state.ReferralCursor}", session.Token);
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    Revoked?.Invoke();
                    session.Cancel();
                    return;
                }
                if (response.StatusCode != System.Net.HttpStatusCode.NotFound)
                {
                    await DesktopHttp.EnsureSuccessAsync(response, session.Token);
                    if (await response.Content.ReadFromJsonAsync<Contracts.DesktopNotificationFeed>(session.Token) is { } feed)
                    {
                        foreach (var notification in state.Accept(feed))
                            NotificationReceived?.Invoke(notification);
                        state.Save(url, token);
                    }
                }
            }
            catch (OperationCanceledException) when (session.IsCancellationRequested)
            {
                return;
            }
            catch (Exception error)
            {
                Status?.Invoke("دریافت اعلان\u200Cها انجام نشد. " + DesktopText.Error(error) + " تلاش مجدد…");
            }
            try { await Task.Delay(TimeSpan.FromSeconds(20), session.Token); }
            catch (OperationCanceledException) { return; }
        }
    }
    /// <summary>
    /// Each pass fetches the identity first, so a revoked token is noticed before a socket opens.
    /// It then connects, completes the hub handshake and runs the receive and keep-alive loops. Any
    /// way the connection ends becomes an exception, which is reported before a retry after 10
    /// seconds.
    /// </summary>
    async Task RunCallsAsync(string url, string token, CancellationTokenSource sessionLifetime)
    {
        CancellationToken ct = sessionLifetime.Token;
        using HttpClient http = Client(DesktopSettings.ServerUri(url), token);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                Contracts.DesktopIdentity user = await IdentityAsync(http, ct);
                using ClientWebSocket socket = new();
                // The socket does not share the HttpClient's default headers, so the bearer token
                // is set again on the upgrade request.
                socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
                UriBuilder address = new(new Uri(http.BaseAddress!, "desktopcallhub"))
                {
                    Scheme = http.BaseAddress!.Scheme == "https" ? "wss" : "ws"
                };
                using CancellationTokenSource session = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Connecting and sending the protocol handshake share one 15-second limit.
                using (CancellationTokenSource handshake = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    handshake.CancelAfter(TimeSpan.FromSeconds(15));
                    await socket.ConnectAsync(address.Uri, handshake.Token);
                    await SendAsync(socket, "{\"protocol\":\"json\",\"version\":1}", handshake.Token);
                }
                // Continuations run asynchronously, so TrySetResult inside the receive loop does
                // not run this method's code inline on that loop.
                TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
                Task receiving = ReceiveAsync(socket, ready, session.Token);
                Task? maintaining = null;
                try
                {
                    // If receiving ends before the handshake reply, awaiting it rethrows its error
                    // at once instead of waiting out the 15-second limit below.
                    if (receiving == await Task.WhenAny(ready.Task, receiving))
                        await receiving;
                    await ready.Task.WaitAsync(TimeSpan.FromSeconds(15), session.Token);
                    Connected(user);
                    maintaining = MaintainAsync(socket, http, session.Token);
                    // Whichever loop ends first is awaited, so its failure, such as a revocation
                    // found by the keep-alive loop's identity reload, is rethrown.
                    await await Task.WhenAny(receiving, maintaining);
                    // Reaching here means a loop finished without throwing; that still counts as a
                    // lost connection, so the outer loop reconnects.
                    throw new WebSocketException("Call connection closed.");
                }
                catch (Exception error)
                {
                    // The failure is captured with its stack trace. Cancelling and aborting then
                    // make both loops finish before the socket is disposed, and their own errors
                    // are dropped so the first failure is the one rethrown.
                    var failure = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error);
                    session.Cancel();
                    socket.Abort();
                    try { await receiving; } catch (Exception) { }
                    if (maintaining is not null) try { await maintaining; } catch (Exception) { }
                    failure.Throw();
                }
            }
            catch (DeviceRevokedException)
            {
                Revoked?.Invoke();
                sessionLifetime.Cancel();
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception error)
            {
                Status?.Invoke("اتصال قطع است. " + DesktopText.Error(error) + " تلاش مجدد…");
            }
            try { await Task.Delay(TimeSpan.FromSeconds(10), ct); } catch (OperationCanceledException) { return; }
        }
    }
    /// <summary>
    /// Frame bytes go to records.Append, and each string it yields is parsed as one JSON message.
    /// If no frame arrives within 15 seconds before the handshake or 45 seconds after it, the
    /// receive is cancelled and the connection ends.
    /// </summary>
    async Task ReceiveAsync(ClientWebSocket socket, TaskCompletionSource ready, CancellationToken ct)
    {
        using Contracts.SignalRRecords records = new();
        byte[] buffer = new byte[8192];
        bool handshake = false;
        while (!ct.IsCancellationRequested)
        {
            using CancellationTokenSource idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
            idle.CancelAfter(TimeSpan.FromSeconds(handshake ? 45 : 15));
            var received = await socket.ReceiveAsync(buffer.AsMemory(), idle.Token);
            if (received.MessageType == WebSocketMessageType.Close)
                throw new WebSocketException("Server closed the call connection.");
            if (received.MessageType != WebSocketMessageType.Text)
                throw new WebSocketException("Unexpected desktop message format.");
            foreach (string text in records.Append(buffer.AsSpan(0, received.Count)))
            {
                using var json = JsonDocument.Parse(text);
                var root = json.RootElement;
                if (!handshake)
                {
                    // The first message is the handshake reply; an error property means the server
                    // refused the connection.
                    if (root.TryGetProperty("error", out var error))
                        throw new WebSocketException(error.GetString());
                    handshake = true;
                    ready.TrySetResult();
                    continue;
                }
                // Type 1 is an invocation and type 7 is a close. Other types, such as pings, are
                // skipped, but any frame still restarts the idle timer on the next pass.
                int kind = root.GetProperty("type").GetInt32();
                if (kind == 7)
                    throw new WebSocketException("Server ended the call connection.");
                if (kind != 1) continue;
                string target = root.GetProperty("target").GetString()!;
                if (target == "DeviceRevoked")
                    throw new DeviceRevokedException();
                if (target == "CallChanged" &&
                    JsonSerializer.Deserialize<Contracts.CallNotification>(root.GetProperty("arguments")[0], Json) is { } call)
                    CallChanged?.Invoke(call);
                if (target == "DesktopNotification" &&
                    JsonSerializer.Deserialize<Contracts.DesktopNotification>(root.GetProperty("arguments")[0], Json) is { } notification)
                    NotificationReceived?.Invoke(notification);
            }
        }
    }
    /// <summary>
    /// A ping goes out every 10 seconds. Every second tick, about every 20 seconds, the identity is
    /// reloaded to refresh the status text and to detect revocation through a 401.
    /// </summary>
    async Task MaintainAsync(ClientWebSocket socket, HttpClient http, CancellationToken ct)
    {
        int ticks = 0;
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(10));
        while (await timer.WaitForNextTickAsync(ct))
        {
            await SendAsync(socket, "{\"type\":6}", ct);
            if (++ticks % 2 == 0)
                Connected(await IdentityAsync(http, ct));
        }
    }
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Each message ends with the 0x1E record separator the hub protocol uses to delimit messages,
    /// and it is sent as one complete text frame.
    /// </summary>
    static Task SendAsync(ClientWebSocket socket, string json, CancellationToken ct)
    {
        ReadOnlyMemory<byte> data = Encoding.UTF8.GetBytes(json + '\u001e');
        return socket.SendAsync(data, WebSocketMessageType.Text, true, ct).AsTask();
    }
}
public static class DesktopHttp
{
    /// <summary>
    /// Only a 400 whose body is known to be at most 1024 bytes, or has no declared length, is read.
    /// If that body, trimmed of whitespace and quotes, equals the exact HTTPS message, it becomes
    /// an explanatory error; every other response gets the standard status check.
    /// </summary>
    public static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct = default)
    {
        if (response.StatusCode == System.Net.HttpStatusCode.BadRequest
            && response.Content.Headers.ContentLength is null or <= 1024
            && (await response.Content.ReadAsStringAsync(ct)).Trim().Trim('"') == "HTTPS is required.")
            throw new InvalidOperationException("نسخه وب\u200Cسایت افرا باید برای پشتیبانی از اتصال HTTP داخلی CDN به IIS به\u200Cروز شود. تغییر تنظیمات برنامه دسکتاپ لازم نیست.");
        response.EnsureSuccessStatusCode();
    }
}
public sealed class DesktopSettings
{
    static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Allalia", "Desktop", "settings.dat");
    public string ServerUrl { get; set; } = "https://portal.example/";
    public string Token { get; set; } = "";
    /// <summary>
    /// A missing file, a read failure, a decryption failure or malformed JSON all yield default
    /// settings. The data is protected with the current-user scope, so only the same Windows user
    /// can decrypt it.
    /// </summary>
    public static DesktopSettings Load()
    {
        try
        {
            return !File.Exists(FilePath)
                ? new()
                : JsonSerializer.Deserialize<DesktopSettings>(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser)) ?? new();
        }
        catch (Exception error) when (error is IOException or CryptographicException or JsonException)
        {
            return new();
        }
    }
    /// <summary>
    /// The data is written to a temporary file and then moved over the old one, so a failed write
    /// leaves the previous settings intact.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        byte[] protectedData = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(this), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath + ".tmp", protectedData);
        File.Move(FilePath + ".tmp", FilePath, true);
    }
    /// <summary>
    /// Startup is controlled by a value under the current user's Run key. The process path is
    /// quoted so paths containing spaces still launch.
    /// </summary>
    public static bool StartupEnabled
    {
        get
        {
            using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            return run?.GetValue("AllaliaDesktop") != null;
        }
        set
        {
            using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
            if (value)
                run.SetValue("AllaliaDesktop", '"' + Environment.ProcessPath! + '"');
            else
                run.DeleteValue("AllaliaDesktop", false);
        }
    }
    public static Uri ServerUri(string input)
    {
        if (!Uri.TryCreate(input.Trim().TrimEnd('/') + '/', UriKind.Absolute, out var uri)
            || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)
            || uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback))
            throw new ArgumentException("نشانی HTTPS وب\u200Cسایت افرا را وارد کنید. HTTP فقط برای توسعه روی همین رایانه مجاز است.");
        return uri;
    }
}
