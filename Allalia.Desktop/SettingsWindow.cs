using System.Windows;
using System.Windows.Controls;

namespace Allalia.Desktop;

/// <summary>Pairing with the website, disconnecting, call checks and the start-with-Windows switch.</summary>
public sealed class SettingsWindow : Window
{
    private readonly TextBlock status = DesktopTheme.Text("", 14, DesktopTheme.Muted);

    public SettingsWindow(string serverUrl, Func<string, Task> pair, Func<Task> disconnect, Action preview, Action<bool> startupChanged, Func<Task> diagnose)
    {
        DesktopTheme.Apply(this);
        Title = "افرا دسکتاپ — تنظیمات";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var panel = new StackPanel();
        panel.Children.Add(DesktopTheme.Text("اتصال به افرا", 24));
        panel.Children.Add(DesktopTheme.Text("نشانی وب‌سایت افرا را وارد کنید؛ کد اتصال در مرورگر تأیید می‌شود.", 13, DesktopTheme.Muted));
        var address = new TextBox { Text = serverUrl, FlowDirection = FlowDirection.LeftToRight, Margin = new Thickness(0, 12, 0, 12), ToolTip = "نشانی وب‌سایت افرا" };
        panel.Children.Add(address);
        // Errors are left to App's DispatcherUnhandledException, which shows them as status text.
        var connect = DesktopTheme.Button(this, "اتصال به افرا", "PrimaryButton");
        connect.Click += async (_, _) => await RunAsync(connect, () => pair(address.Text));
        panel.Children.Add(connect);
        status.Margin = new Thickness(0, 12, 0, 12);
        panel.Children.Add(status);
        var check = DesktopTheme.Button(this, "بررسی دریافت تماس");
        check.Click += async (_, _) => await RunAsync(check, diagnose);
        panel.Children.Add(check);
        var sample = DesktopTheme.Button(this, "نمایش نمونه اعلان تماس");
        sample.Margin = new Thickness(0, 8, 0, 8);
        sample.Click += (_, _) => preview();
        panel.Children.Add(sample);
        var forget = DesktopTheme.Button(this, "قطع اتصال این رایانه", "DangerButton");
        forget.Click += async (_, _) => await RunAsync(forget, disconnect);
        panel.Children.Add(forget);
        var startupRow = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        var startup = new CheckBox { Style = (Style)Resources["Switch"], IsChecked = DesktopSettings.StartupEnabled, ToolTip = "اجرا همراه با ویندوز" };
        startup.Click += (_, _) => startupChanged(startup.IsChecked == true);
        DockPanel.SetDock(startup, Dock.Right);
        startupRow.Children.Add(startup);
        startupRow.Children.Add(DesktopTheme.Text("اجرا همراه با ویندوز"));
        panel.Children.Add(startupRow);
        Content = DesktopTheme.Card(panel, new Thickness(24));
    }

    public void SetStatus(string value) => status.Text = value;

    /// <summary>The button stays disabled while its own task runs.</summary>
    private static async Task RunAsync(Button button, Func<Task> action)
    {
        button.IsEnabled = false;
        try { await action(); }
        finally { button.IsEnabled = true; }
    }
}
