/*
 * Builds a window with a search box that opens the site's public search through the supplied
 * navigate callback, a button that opens the site root, and a scrolling list of notification
 * cards. The constructor fills the list from the notifications it is given, and Add can push more
 * later. The list holds at most 100 cards, newest first.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Allalia.Desktop.Contracts;

namespace Allalia.Desktop;

/// <summary>Public site search and the notifications received in this session.</summary>
public sealed class ActivityWindow : Window
{
    /// <summary>
    /// Receives relative paths only; turning them into a full address and opening them is left to
    /// the caller.
    /// </summary>
    private readonly Action<string> navigate;
    private readonly StackPanel items = new();

    public ActivityWindow(IEnumerable<DesktopNotification> notifications, Action<string> navigate)
    {
        this.navigate = navigate;
        DesktopTheme.Apply(this);
        Title = "افرا — جستجو و اعلان‌ها";
        Width = 620;
        Height = 650;
        MinWidth = 440;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var root = new DockPanel { Margin = new Thickness(24) };
        var header = new StackPanel();
        header.Children.Add(DesktopTheme.Text("جستجو در افرا", 24));
        header.Children.Add(DesktopTheme.Text("نتایج جستجوی عمومی در وب‌سایت افرا باز می‌شوند.", 13, DesktopTheme.Muted));
        var searchRow = new DockPanel { Margin = new Thickness(0, 12, 0, 20) };
        var search = DesktopTheme.Button(this, "جستجو", "PrimaryButton");
        DockPanel.SetDock(search, Dock.Right);
        searchRow.Children.Add(search);
        var term = new TextBox { MaxLength = 500, Margin = new Thickness(0, 0, 10, 0), FontFamily = FontFamily, ToolTip = "عبارت جستجو" };
        AutomationProperties.SetName(term, "جستجو در افرا");
        searchRow.Children.Add(term);
        header.Children.Add(searchRow);
        // A blank or whitespace-only term just refocuses the box; anything else is trimmed and
        // escaped by SearchPath before it is sent.
        void RunSearch()
        {
            if (string.IsNullOrWhiteSpace(term.Text))
                term.Focus();
            else
                this.navigate(SearchPath(term.Text));
        }
        search.Click += (_, _) => RunSearch();
        term.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                RunSearch();
                e.Handled = true;
            }
        };
        var workspace = DesktopTheme.Button(this, "مشاهده کارتابل در افرا", "SecondaryButton");
        workspace.Click += (_, _) => this.navigate("");
        header.Children.Add(workspace);
        var sessionHeader = DesktopTheme.Text("اعلان‌های این نشست", 20);
        sessionHeader.Margin = new Thickness(0, 20, 0, 12);
        header.Children.Add(sessionHeader);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(new ScrollViewer { Content = items, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        // Each notification is inserted at the top, so iterating oldest-first leaves the newest
        // card first; the empty-list message is added only when nothing was passed in.
        foreach (var notification in notifications)
            Add(notification);
        if (items.Children.Count == 0)
            items.Children.Add(DesktopTheme.Text("هنوز اعلان جدیدی دریافت نشده است.", 14, DesktopTheme.Muted));
        Loaded += (_, _) => term.Focus();
    }

    /// <summary>Builds the relative URL of the site's public search for a term.</summary>
    public static string SearchPath(string term) => "Search/?val=" + Uri.EscapeDataString(term.Trim());

    /// <summary>
    /// Adds a card for one notification. A lone TextBlock is how the empty-list message is
    /// recognised, so it is removed before the first card. Cards go in at index 0, and anything
    /// past 100 is dropped from the bottom, which is the oldest. A null Path opens the site root.
    /// </summary>
    public void Add(DesktopNotification notification)
    {
        if (items.Children.Count == 1 && items.Children[0] is TextBlock)
            items.Children.Clear();
        var body = new StackPanel();
        body.Children.Add(DesktopTheme.Text(notification.Title, 17));
        var description = DesktopTheme.Text(notification.Body, 14, DesktopTheme.Muted);
        // Caps the body's height so that a long text cannot stretch the card.
        description.MaxHeight = 100;
        description.Margin = new Thickness(0, 6, 0, 10);
        body.Children.Add(description);
        var open = DesktopTheme.Button(this, "مشاهده در افرا", "SecondaryButton");
        open.Click += (_, _) => navigate(notification.Path ?? "");
        body.Children.Add(open);
        var card = DesktopTheme.Card(body);
        card.Margin = new Thickness(0, 0, 0, 10);
        items.Children.Insert(0, card);
        while (items.Children.Count > 100)
            items.Children.RemoveAt(items.Children.Count - 1);
    }
}
