/*
 * Tracks which notifications were already delivered for one server and token, and stores that
 * record encrypted for the current Windows user.
 */
using System.Security.Cryptography; using System.Text; using System.Text.Json; using Allalia.Desktop.Contracts;
namespace Allalia.Desktop;

public sealed class NotificationState
{
    public int NotificationCursor { get; set; }
    public int ReferralCursor { get; set; }
    public List<string> ReminderOccurrences { get; set; } = [];
    public List<DesktopNotification> Accept(DesktopNotificationFeed feed)
    {
        var seen = ReminderOccurrences.ToHashSet(); List<DesktopNotification> accepted = [];
        // The seen set grows as the loop runs, so a reminder id repeated within the same feed is
        // accepted only once; non-reminder items always pass.
        foreach (var item in feed.Items) if (item.Kind != "reminder" || seen.Add(item.Id)) { accepted.Add(item); if (item.Kind == "reminder") ReminderOccurrences.Add(item.Id); }
        // Cursors only move forward; a feed with lower values never rewinds them.
        NotificationCursor = Math.Max(NotificationCursor, feed.NotificationCursor); ReferralCursor = Math.Max(ReferralCursor, feed.ReferralCursor);
        // Ids of reminders missing from this feed are dropped, which keeps the list bounded. A
        // reminder that later reappears is shown again.
        var active = feed.Items.Where(x => x.Kind == "reminder").Select(x => x.Id).ToHashSet(); ReminderOccurrences.RemoveAll(x => !active.Contains(x));
        return accepted;
    }
    /// <summary>
    /// The SHA-256 hex name keeps the token out of the path and gives each server/token pair its
    /// own file.
    /// </summary>
    private static string PathFor(string url, string token) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Allalia", "Desktop", "notifications-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url + "\n" + token))) + ".dat");
    public static NotificationState Load(string url, string token)
    {
        try
        {
            var path = PathFor(url, token); if (!File.Exists(path)) return new();
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<NotificationState>(bytes) ?? new();
        }
        catch (Exception error) when (error is IOException or CryptographicException or JsonException) { return new(); }
    }
    public void Save(string url, string token)
    {
        var path = PathFor(url, token); Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a temporary file and then moving it over the target means an interrupted
        // write leaves the previous file intact.
        var tempPath = path + ".tmp"; File.WriteAllBytes(tempPath, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(this), null, DataProtectionScope.CurrentUser));
        File.Move(tempPath, path, true);
    }
}
