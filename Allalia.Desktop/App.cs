/*
 * Runs the tray application: one instance per user, a notification-area icon with a menu, pairing
 * with the server, and popups for calls and notifications. DesktopConnection events are posted to
 * the dispatcher and routed to SetStatus, ShowCall, ShowNotification and ForgetDevice. Pairing
 * stores a token in DesktopSettings and starts the connection. Disconnecting stops it, asks the
 * server to revoke the token, and then wipes local state through ForgetDevice. Browser opens go
 * through Navigate or OpenBrowser, resolved against the saved server address.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Forms;
using Allalia.Desktop.Contracts;
using WinApplication = System.Windows.Application;

namespace Allalia.Desktop;

public partial class App : WinApplication
{
    private readonly DesktopSettings settings = DesktopSettings.Load();
    private readonly DesktopConnection connection = new();
    /// <summary>
    /// Open call popups keyed by CallId, so later events for the same call update the existing
    /// popup instead of opening another.
    /// </summary>
    private readonly Dictionary<string, CallPopup> popups = [];
    /// <summary>
    /// Notifications of this session, oldest first and capped at 100; each new ActivityWindow is
    /// built from this list.
    /// </summary>
    private readonly List<DesktopNotification> notifications = [];
    private readonly List<NotificationPopup> notificationPopups = [];
    private ActivityWindow? activity;
    private NotifyIcon? tray;
    private Icon? trayIcon;
    private SettingsWindow? window;
    private CancellationTokenSource? pairing;
    private string status = "اتصال قطع است.";
    private Mutex? singleInstance;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The mutex name includes the user name and the Local\ prefix, so one instance runs per
        // user in a session. A second instance reports this and shuts down before any handlers or
        // the tray icon are created.
        singleInstance = new Mutex(true, "Local\\AllaliaDesktop-" + Environment.UserName, out var firstInstance);
        if (!firstInstance)
        {
            System.Windows.MessageBox.Show("افرا دسکتاپ در حال اجراست. آن را از کنار ساعت ویندوز باز کنید.", "افرا دسکتاپ", MessageBoxButton.OK, MessageBoxImage.Information,
                MessageBoxResult.OK, System.Windows.MessageBoxOptions.RtlReading | System.Windows.MessageBoxOptions.RightAlign);
            Shutdown();
            return;
        }
        // Marking exceptions as handled keeps the app running; the error shows up only in the
        // status.
        DispatcherUnhandledException += (_, args) =>
        {
            SetStatus(DesktopText.Error(args.Exception));
            args.Handled = true;
        };
        // Connection events are posted through BeginInvoke so the handlers, which touch windows
        // and the tray, run on the dispatcher thread.
        connection.Status += text => Dispatcher.BeginInvoke(() => SetStatus(text));
        connection.CallChanged += call => Dispatcher.BeginInvoke(() => ShowCall(call));
        connection.NotificationReceived += notification => Dispatcher.BeginInvoke(() => ShowNotification(notification));
        connection.Revoked += () => Dispatcher.BeginInvoke(() => ForgetDevice());

        var menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
        menu.Items.Add("تنظیمات و اتصال به افرا", null, (_, _) => ShowSettings());
        menu.Items.Add("باز کردن افرا", null, (_, _) => Navigate(""));
        menu.Items.Add("جستجو در افرا و اعلان‌ها", null, (_, _) => ShowActivity());
        menu.Items.Add("رایانه‌های متصل", null, (_, _) => Navigate("Desktop/Devices"));
        menu.Items.Add("قطع اتصال این رایانه", null, async (_, _) => await DisconnectAsync());
        menu.Items.Add("خروج", null, async (_, _) =>
        {
            pairing?.Cancel();
            await connection.StopAsync();
            Shutdown();
        });
        using (var icon = GetResourceStream(new Uri("pack://application:,,,/Allalia.Desktop;component/Assets/Allalia.ico"))!.Stream)
            trayIcon = new Icon(icon, 32, 32);
        tray = new NotifyIcon { Icon = trayIcon, Text = "افرا دسکتاپ — اتصال قطع است", ContextMenuStrip = menu, Visible = true };
        tray.DoubleClick += (_, _) => ShowActivity();
        // Only a saved token starts the connection; without one, the settings window opens so the
        // user can pair.
        if (settings.Token.Length > 0)
            connection.Start(settings);
        else
            ShowSettings();
    }

    private void ShowSettings()
    {
        if (window is null)
        {
            // The preview action feeds a sample ringing call with the id "preview" through the
            // normal call popup path.
            window = new SettingsWindow(settings.ServerUrl, PairAsync, DisconnectAsync,
                () => ShowCall(new CallNotification("preview", "ringing", "203", "09120000000", "مخاطب آزمایشی", null, DateTime.UtcNow)),
                enabled => DesktopSettings.StartupEnabled = enabled,
                DiagnoseAsync);
            // Clearing the field on close makes the next ShowSettings build a fresh window.
            window.Closed += (_, _) => window = null;
        }
        window.SetStatus(status);
        window.Show();
        window.Activate();
    }

    private void ShowActivity()
    {
        // Without a token there is nothing to show, so the settings window opens instead.
        if (string.IsNullOrEmpty(settings.Token))
        {
            ShowSettings();
            return;
        }
        if (activity is null)
        {
            activity = new ActivityWindow(notifications, Navigate);
            activity.Closed += (_, _) => activity = null;
        }
        activity.Show();
        activity.Activate();
    }

    private void ShowNotification(DesktopNotification notification)
    {
        if (string.IsNullOrEmpty(settings.Token)) return;
        notifications.Add(notification);
        if (notifications.Count > 100)
            notifications.RemoveAt(0);
        activity?.Add(notification);
        // Allows one popup per 350 units of work-area height, with at least one; a 1040-high work
        // area gives 2. At the limit, the oldest popup is closed and its Closed handler removes it
        // from the list.
        var limit = Math.Max(1, (int)(SystemParameters.WorkArea.Height / 350.0));
        if (notificationPopups.Count >= limit)
            notificationPopups[0].Close();
        var popup = new NotificationPopup(notification, Navigate);
        notificationPopups.Add(popup);
        popup.Closed += (_, _) =>
        {
            notificationPopups.Remove(popup);
            PositionNotifications();
        };
        popup.SizeChanged += (_, _) => PositionNotifications();
        popup.Show();
        PositionNotifications();
    }

    private void PositionNotifications()
    {
        // Stacks popups from offset 0 with a 4-unit gap, so heights 120 and 90 give offsets 0 and
        // 124. Runs on every add, close and resize.
        double top = 0;
        foreach (var notification in notificationPopups)
        {
            notification.Position(top);
            top += notification.ActualHeight + 4;
        }
    }

    private async Task PairAsync(string input)
    {
        // Pairing is refused while a token is saved, so another account can only be linked after
        // disconnecting.
        var server = DesktopSettings.ServerUri(input);
        if (settings.Token.Length > 0) throw new InvalidOperationException("پیش از اتصال به حساب دیگر، اتصال این رایانه را قطع کنید.");
        pairing?.Cancel();
        pairing?.Dispose();
        // Any earlier pairing loop is cancelled. This one is cancelled after five minutes, which
        // surfaces as OperationCanceledException and ends in the cancelled status.
        pairing = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        var ct = pairing.Token;
        using var http = DesktopConnection.Client(server);
        using var begin = await http.PostAsJsonAsync("Desktop/Begin", new PairingRequest(Environment.MachineName), ct);
        await DesktopHttp.EnsureSuccessAsync(begin, ct);
        var request = await begin.Content.ReadFromJsonAsync<PairingStart>(ct) ?? throw new InvalidOperationException("درخواست اتصال انجام نشد.");
        // The left-to-right marks around the code keep its characters in order inside the
        // right-to-left text.
        SetStatus($"کد اتصال: \u200E{request.Code}\u200E\nپس از تطبیق کد، درخواست اتصال را در مرورگر تأیید کنید.");
        OpenBrowser(new Uri(server, "Desktop/Link?code=" + Uri.EscapeDataString(request.Code)));
        try
        {
            // Polls every 3 seconds until the server's expiry time or an "expired" status. Any
            // other status, or "approved" without a token, keeps polling. Approval saves the
            // server and token, then restarts the connection so that it uses them.
            while (DateTime.UtcNow < request.ExpiresUtc)
            {
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
                using var poll = await http.PostAsJsonAsync("Desktop/Poll", new PairingPoll(request.Code, request.PollSecret), ct);
                await DesktopHttp.EnsureSuccessAsync(poll, ct);
                var result = await poll.Content.ReadFromJsonAsync<PairingResult>(ct);
                if (result?.Status == "expired") break;
                if (result?.Status != "approved" || string.IsNullOrEmpty(result.Token)) continue;
                settings.ServerUrl = server.AbsoluteUri;
                settings.Token = result.Token;
                settings.Save();
                await connection.StopAsync();
                connection.Start(settings);
                return;
            }
            SetStatus("مهلت اتصال به پایان رسید. برای تلاش دوباره، «اتصال به افرا» را انتخاب کنید.");
        }
        catch (OperationCanceledException)
        {
            SetStatus("درخواست اتصال لغو شد یا مهلت آن به پایان رسید.");
        }
    }

    private async Task DisconnectAsync()
    {
        pairing?.Cancel();
        // The token is read before StopAsync and ForgetDevice so it can still be sent for
        // revocation.
        var token = settings.Token;
        await connection.StopAsync();
        var revoked = false;
        if (token.Length > 0)
        {
            try
            {
                using var http = DesktopConnection.Client(DesktopSettings.ServerUri(settings.ServerUrl), token);
                using var response = await http.PostAsync("Desktop/Disconnect", null);
                // Unauthorized is treated as revoked too. Network errors and timeouts are
                // swallowed so that local state is still wiped.
                revoked = response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Unauthorized;
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
        }
        // ForgetDevice sets its own status first; if revocation did not go through, that status is
        // replaced with a message asking the user to also revoke the device on the site.
        ForgetDevice();
        if (token.Length > 0 && !revoked)
            SetStatus("اتصال قطع شد. سرور در دسترس نیست؛ اتصال این رایانه را از صفحه «رایانه‌های متصل» در افرا نیز لغو کنید.");
    }

    private async Task DiagnoseAsync()
    {
        if (string.IsNullOrEmpty(settings.Token)) throw new InvalidOperationException("ابتدا این رایانه را به افرا متصل کنید.");
        using var http = DesktopConnection.Client(DesktopSettings.ServerUri(settings.ServerUrl), settings.Token);
        using var response = await http.GetAsync("Desktop/Diagnostics");
        // A 404 is reported as a server without the diagnostics endpoint instead of as a generic
        // HTTP error.
        if (response.StatusCode == HttpStatusCode.NotFound) throw new InvalidOperationException("برای بررسی دریافت تماس، نسخه جدید وب‌سایت افرا را روی سرور مستقر کنید.");
        await DesktopHttp.EnsureSuccessAsync(response);
        var diagnostics = await response.Content.ReadFromJsonAsync<DesktopDiagnostics>() ?? throw new InvalidOperationException("اطلاعات بررسی تماس دریافت نشد.");
        static string FormatTimestamp(DateTime? value) => value is null ? "ثبت نشده" : value.Value.ToLocalTime().ToString("HH:mm:ss");
        var report = $"داخلی حساب: \u200E{diagnostics.Extension}\u200E\n{diagnostics.ListenerMessage}\n" +
            $"اتصال فعال این رایانه: {diagnostics.ActiveConnections}\nآخرین رویداد مرکز تلفن: {FormatTimestamp(diagnostics.LastAmiEventUtc)} ({diagnostics.LastAmiEventType})\n" +
            $"آخرین زنگ داخلی شما: {FormatTimestamp(diagnostics.LastRingingUtc)}\nآخرین ارسال به این رایانه: {FormatTimestamp(diagnostics.LastSentUtc)}";
        // A test popup is requested only when the server reports at least one active connection
        // for this computer.
        if (diagnostics.ActiveConnections > 0)
        {
            using var test = await http.PostAsync("Desktop/TestPopup", null);
            report += test.IsSuccessStatusCode ? "\nاعلان آزمایشی از سرور ارسال شد؛ باید روی دسکتاپ ظاهر شود." : "\nارسال اعلان آزمایشی انجام نشد؛ وضعیت اتصال را بررسی کنید.";
        }
        System.Windows.MessageBox.Show(report, "بررسی دریافت تماس", MessageBoxButton.OK, MessageBoxImage.Information,
            MessageBoxResult.OK, System.Windows.MessageBoxOptions.RtlReading | System.Windows.MessageBoxOptions.RightAlign);
    }

    /// <summary>
    /// Closes the activity window and all popups, clears the session list, and saves an empty
    /// token, so the next start goes to pairing.
    /// </summary>
    private void ForgetDevice()
    {
        activity?.Close();
        notifications.Clear();
        // Iterates a copy because each Close removes the popup from the list through its Closed
        // handler.
        foreach (var notification in notificationPopups.ToArray())
            notification.Close();
        settings.Token = "";
        settings.Save();
        ClearPopups();
        SetStatus("اتصال قطع شد. برای اتصال این رایانه، «اتصال به افرا» را انتخاب کنید.");
    }

    private void ClearPopups()
    {
        // Iterates a copy because each popup's Closed handler removes it from the dictionary.
        foreach (var popup in popups.Values.ToArray())
            popup.Close();
    }

    private void SetStatus(string value)
    {
        status = value;
        window?.SetStatus(value);
        // For the tray tooltip, newlines become spaces and the text is cut to 63 characters.
        if (tray is not null)
            tray.Text = ("افرا دسکتاپ — " + value).Replace('\n', ' ')[..Math.Min(63, ("افرا دسکتاپ — " + value).Length)];
        // A status that starts with DesktopText.DisconnectedPrefix also closes every call popup.
        if (value.StartsWith(DesktopText.DisconnectedPrefix, StringComparison.Ordinal))
            ClearPopups();
    }

    private void ShowCall(CallNotification call)
    {
        if (popups.TryGetValue(call.CallId, out var existing))
        {
            existing.Update(call);
            return;
        }
        // An unknown call opens a popup only in the ringing state; updates for a call already
        // shown pass through whatever their state.
        if (call.State != "ringing") return;
        // Allows one call popup per 360 units of work-area height, with at least one. At the
        // limit, the first popup the dictionary enumerates is closed to make room.
        var limit = Math.Max(1, (int)(SystemParameters.WorkArea.Height / 360.0));
        if (popups.Count >= limit)
        {
            popups.Values.First().Close();
        }
        var popup = new CallPopup(call, Navigate);
        popups.Add(call.CallId, popup);
        popup.Closed += (_, _) =>
        {
            popups.Remove(call.CallId);
            PositionPopups();
        };
        popup.SizeChanged += (_, _) => PositionPopups();
        popup.Show();
        PositionPopups();
    }

    private void PositionPopups()
    {
        double top = 0;
        foreach (var popup in popups.Values)
        {
            popup.Position(0, top);
            top += popup.ActualHeight + 4;
        }
    }

    private void Navigate(string path)
    {
        if (string.IsNullOrWhiteSpace(settings.ServerUrl)) { ShowSettings(); return; }
        var server = DesktopSettings.ServerUri(settings.ServerUrl);
        // A path containing a colon or backslash, or starting with //, is ignored, so only
        // relative paths are opened against the saved server. For example, "Desktop/Devices"
        // becomes the server address plus Desktop/Devices, and "" opens the server root.
        if (path.Contains(':') || path.StartsWith("//", StringComparison.Ordinal) || path.Contains('\\')) return;
        OpenBrowser(new Uri(server, path.TrimStart('/')));
    }

    private static void OpenBrowser(Uri url) => Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
    protected override void OnExit(ExitEventArgs e)
    {
        pairing?.Cancel();
        tray?.Dispose();
        trayIcon?.Dispose();
        singleInstance?.Dispose();
        base.OnExit(e);
    }
}
