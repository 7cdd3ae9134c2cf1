/*
 * Shows one phone call as a small borderless, always-on-top card that does not take focus and is
 * not shown in the taskbar. The constructor builds the layout once, keeping the labels that
 * change, and then hands the call to Update. Update can be called again on the same popup as the
 * call's state changes; each call rewrites the texts and colours and restarts the timer that
 * closes the window. Position places the card at the bottom right of the work area, stacked above
 * earlier popups.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Allalia.Desktop.Contracts;

namespace Allalia.Desktop;

public sealed class CallPopup : Window
{
    private readonly TextBlock heading;
    private readonly TextBlock caller;
    private readonly TextBlock number;
    private readonly TextBlock extension;
    private readonly TextBlock badge;
    private readonly Border badgeSurface;
    private readonly Border phone;
    private readonly Button open;
    /// <summary>
    /// Fires once per interval and closes the window; Update sets the interval, and the Closed
    /// handler stops it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer expiry = new();
    /// <summary>
    /// Set by Update from the call; null hides the open button and makes its click do nothing.
    /// </summary>
    private string? clientPath;

    /// <summary>
    /// navigate receives the call's client path when the open button is clicked.
    /// </summary>
    public CallPopup(CallNotification call, Action<string> navigate)
    {
        DesktopTheme.Apply(this);
        Title = "تیرنا — تماس ورودی"; Width = 420; SizeToContent = SizeToContent.Height;
        // AllowsTransparency requires WindowStyle.None, and together with the transparent
        // background only the rounded card is visible.
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; Topmost = true; AllowsTransparency = true;
        Background = Brushes.Transparent; ShowInTaskbar = false; ShowActivated = false;

        var content = new StackPanel();
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(DesktopTheme.Text("تیرنا دسکتاپ", 13, DesktopTheme.Muted));
        badge = DesktopTheme.Text("در حال زنگ خوردن", 12, DesktopTheme.Accent);
        badgeSurface = new Border { CornerRadius = new CornerRadius(11), Padding = new Thickness(10, 3, 10, 3), Child = badge };
        Grid.SetColumn(badgeSurface, 1);
        header.Children.Add(badgeSurface);
        content.Children.Add(header);

        var hero = new Grid { Margin = new Thickness(0, 20, 0, 17) };
        hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });
        hero.ColumnDefinitions.Add(new ColumnDefinition());
        phone = DesktopTheme.PhoneMark(54, DesktopTheme.Brush("#E9F7F0"), DesktopTheme.Accent);
        phone.VerticalAlignment = VerticalAlignment.Top;
        hero.Children.Add(phone);
        var identity = new StackPanel();
        heading = DesktopTheme.Text("تماس ورودی", 13, DesktopTheme.Muted);
        identity.Children.Add(heading);
        caller = DesktopTheme.Text("", 23);
        // Caps the name at a few lines and ends it with an ellipsis; the tooltip set in Update
        // keeps the full name.
        caller.MaxHeight = 68;
        caller.TextTrimming = TextTrimming.CharacterEllipsis;
        identity.Children.Add(caller);
        Grid.SetColumn(identity, 1);
        hero.Children.Add(identity);
        content.Children.Add(hero);

        var info = new Grid();
        info.ColumnDefinitions.Add(new ColumnDefinition());
        info.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var numberPanel = new StackPanel();
        numberPanel.Children.Add(DesktopTheme.Text("شماره تماس", 12, DesktopTheme.Muted));
        number = DesktopTheme.Text("", 21);
        number.FontFamily = new FontFamily("Segoe UI");
        // Forced left-to-right so digits and signs keep their order whatever the window's flow
        // direction is.
        number.FlowDirection = FlowDirection.LeftToRight;
        number.TextAlignment = TextAlignment.Left;
        number.Margin = new Thickness(0, 4, 0, 0);
        numberPanel.Children.Add(number);
        info.Children.Add(numberPanel);
        var extPanel = new StackPanel();
        extPanel.Children.Add(DesktopTheme.Text("داخلی", 12, DesktopTheme.Muted));
        extension = DesktopTheme.Text("", 19, DesktopTheme.Accent);
        extension.FontFamily = new FontFamily("Segoe UI");
        extension.Margin = new Thickness(0, 5, 0, 0);
        extension.FlowDirection = FlowDirection.LeftToRight;
        extension.TextAlignment = TextAlignment.Right;
        extPanel.Children.Add(extension);
        var extSurface = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(18, 0, 0, 0), Child = extPanel };
        Grid.SetColumn(extSurface, 1);
        info.Children.Add(extSurface);
        content.Children.Add(new Border { Background = DesktopTheme.Brush("#F4F8F6"), CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 10, 14, 10), Child = info });

        var actions = new Grid { Margin = new Thickness(0, 16, 0, 0) };
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        open = DesktopTheme.Button(this, "مشاهده پرونده مخاطب", "PrimaryButton");
        actions.Children.Add(open);
        var close = DesktopTheme.Button(this, "بستن", "QuietButton");
        close.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(close, 1);
        close.Click += (_, _) => Close();
        actions.Children.Add(close);
        content.Children.Add(actions);

        var card = DesktopTheme.Card(content, new Thickness(22));
        card.CornerRadius = new CornerRadius(20);
        // The margin leaves room around the card inside the transparent window for the drop
        // shadow.
        card.Margin = new Thickness(12);
        card.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(15, 42, 36), Opacity = .16, BlurRadius = 20, ShadowDepth = 3 };
        Content = new Grid { Children = { card } };
        open.Click += (_, _) => { if (clientPath is not null) navigate(clientPath); };
        expiry.Tick += (_, _) => Close();
        Closed += (_, _) => expiry.Stop();
        // Fades in only when the system has client-area animations turned on.
        Loaded += (_, _) =>
        {
            if (SystemParameters.ClientAreaAnimation)
                BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        };
        // Runs last, because it uses every label, the badge surface, the phone mark and the open
        // button assigned above.
        Update(call);
    }

    public void Update(CallNotification call)
    {
        // Any state other than "answered" or "ended", including null, is shown as ringing.
        heading.Text = call.State switch { "answered" => "تماس پاسخ داده شد", "ended" => "تماس پایان یافت", _ => "تماس ورودی" };
        badge.Text = call.State switch { "answered" => "در حال مکالمه", "ended" => "پایان تماس", _ => "در حال زنگ خوردن" };
        var color = call.State == "ended" ? DesktopTheme.Muted : call.State == "answered" ? DesktopTheme.Brush("#3977A4") : DesktopTheme.Accent;
        badge.Foreground = color;
        badgeSurface.Background = DesktopTheme.Brush(call.State == "ended" ? "#F1F4F4" : call.State == "answered" ? "#EDF5FB" : "#E9F7F0");
        phone.Background = badgeSurface.Background;
        // An empty name or the literal "<unknown>" shows a fixed anonymous-caller label.
        caller.Text = string.IsNullOrWhiteSpace(call.CallerName) || call.CallerName == "<unknown>" ? "تماس\u200Cگیرنده ناشناس" : call.CallerName;
        caller.ToolTip = caller.Text;
        number.Text = string.IsNullOrWhiteSpace(call.Number) ? "—" : call.Number;
        extension.Text = call.Extension;
        clientPath = call.ClientPath;
        open.Visibility = clientPath is null ? Visibility.Collapsed : Visibility.Visible;
        // Stopping before setting Interval restarts the countdown on every update. An ended call
        // closes after 4 seconds, and any other state closes after 2 minutes if no new update
        // arrives.
        expiry.Stop();
        expiry.Interval = call.State == "ended" ? TimeSpan.FromSeconds(4) : TimeSpan.FromMinutes(2);
        expiry.Start();
    }

    /// <summary>
    /// index is the popup's place in the stack from the bottom. offset, when given, replaces index
    /// times (height + 4) as the distance above the lowest slot. ActualHeight is only known after
    /// layout, so this must run after the window has been measured.
    /// </summary>
    public void Position(int index, double? offset = null)
    {
        var work = SystemParameters.WorkArea;
        // Width is the fixed 420 set in the constructor, so the card sits 4 pixels from the right
        // edge.
        Left = work.Right - Width - 4;
        // Worked example: with the work area bottom at 1040, height 200, index 1 and no offset,
        // Top is 1040 - 200 - 4 - 204 = 632. Index 0 gives 836. Max keeps the top edge at or below
        // the top of the work area.
        Top = Math.Max(work.Top, work.Bottom - ActualHeight - 4 - (offset ?? index * (ActualHeight + 4)));
    }
}
