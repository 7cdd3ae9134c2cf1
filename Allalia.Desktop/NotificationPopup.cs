/*
 * Shows a notification as a borderless, always-on-top card that does not take focus. It displays a
 * kind label, a clamped title and body, an open button and a close button. Open passes the
 * notification's path to the caller's navigate callback and then closes the popup. Unless closed
 * first, a timer closes it after 25 seconds. Position stacks it upward from the bottom-left of the
 * work area.
 */
using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Threading; using Allalia.Desktop.Contracts;
namespace Allalia.Desktop;

public sealed class NotificationPopup : Window
{
    private readonly DispatcherTimer expiry = new() { Interval = TimeSpan.FromSeconds(25) };
    public NotificationPopup(DesktopNotification notification, Action<string> navigate)
    {
        DesktopTheme.Apply(this); Title = $"افرا — {notification.Title}"; Width = 400; SizeToContent = SizeToContent.Height;
        // AllowsTransparency needs WindowStyle.None and must be set before the window is shown.
        // Together with the transparent background, it lets the card's 8-pixel margin and rounded
        // corners show through.
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; Topmost = true; AllowsTransparency = true;
        Background = Brushes.Transparent; ShowInTaskbar = false; ShowActivated = false;
        var panel = new StackPanel();
        // Only the kind "reminder" gets the reminder label; any other kind gets the generic
        // new-notification label.
        panel.Children.Add(DesktopTheme.Text(notification.Kind == "reminder" ? "افرا — یادآوری" : "افرا — اعلان جدید", 13, DesktopTheme.Accent));
        var title = DesktopTheme.Text(notification.Title, 21); title.MaxHeight = 70; title.Margin = new(0, 12, 0, 8);
        panel.Children.Add(title);
        var body = DesktopTheme.Text(notification.Body, 14, DesktopTheme.Muted); body.MaxHeight = 100;
        panel.Children.Add(body);
        var buttons = new Grid { Margin = new(0, 16, 0, 0) };
        buttons.ColumnDefinitions.Add(new()); buttons.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var open = DesktopTheme.Button(this, "مشاهده در افرا", "PrimaryButton");
        // A null path becomes an empty string, so navigate always receives a non-null value.
        open.Click += (_, _) => { navigate(notification.Path ?? ""); Close(); };
        buttons.Children.Add(open);
        var close = DesktopTheme.Button(this, "بستن", "QuietButton"); close.Margin = new(8, 0, 0, 0);
        close.Click += (_, _) => Close(); Grid.SetColumn(close, 1); buttons.Children.Add(close);
        panel.Children.Add(buttons);
        var card = DesktopTheme.Card(panel); card.Margin = new(8);
        Content = card;
        // The timer starts only once the window has loaded and stops when it closes, so a closed
        // popup gets no further ticks.
        expiry.Tick += (_, _) => Close(); Loaded += (_, _) => expiry.Start(); Closed += (_, _) => expiry.Stop();
    }
    public void Position(double offset)
    {
        // This uses ActualHeight, so call it after layout. For a work-area bottom of 1040, height
        // 180 and offset 0, Top is 856. Math.Max keeps a large offset from pushing the popup above
        // the work area.
        var area = SystemParameters.WorkArea; Left = area.Left + 4; Top = Math.Max(area.Top, area.Bottom - ActualHeight - 4 - offset);
    }
}
