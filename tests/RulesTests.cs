using System.Net;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Allalia.Desktop;
using Allalia.Desktop.Contracts;
using Xunit;

public class RulesTests
{
    /// <summary>Keeps what the app saves under LocalApplicationData in a temporary folder.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryLocalApplicationData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("allalia-tests-").FullName);

    [Fact]
    public void SignalRRecordsSplitJoinedAndEmptyMessagesAndTheSizeLimit()
    {
        using var records = new SignalRRecords();
        Assert.Empty(records.Append("{\"type\":"u8));
        Assert.Equal(["{\"type\":6}", "{}"], records.Append("6}\u001e\u001e{}\u001e{"u8));
        Assert.Equal(["{}"], records.Append("}\u001e"u8));
        using var large = new SignalRRecords();
        large.Append(new byte[64 * 1024]);
        Assert.Throws<IOException>(() => large.Append([1]));
    }

    [Fact]
    public void NotificationStateShowsRemindersOnceAndKeepsCursorsPerServerAndToken()
    {
        DesktopNotification note = new("n1", "اعلان", "", "notification", "Notes/1"), reminder = new("r1", "یادآوری", "", "reminder", "Reminders/1");
        var state = new NotificationState();
        Assert.Equal([note, reminder], state.Accept(new([note, reminder, reminder], 4, 2)));
        Assert.Equal([note], state.Accept(new([note, reminder], 1, 1)));
        Assert.Equal((4, 2), (state.NotificationCursor, state.ReferralCursor));
        Assert.Empty(state.Accept(new([], 4, 2)));
        Assert.Equal([reminder], state.Accept(new([reminder], 4, 2)));

        state.Save("https://portal.example/", "token-a");
        var loaded = NotificationState.Load("https://portal.example/", "token-a");
        Assert.Equal((4, 2), (loaded.NotificationCursor, loaded.ReferralCursor));
        Assert.Equal(["r1"], loaded.ReminderOccurrences);
        Assert.Equal(0, NotificationState.Load("https://portal.example/", "token-b").NotificationCursor);
        Assert.Equal(0, NotificationState.Load("https://other.example/", "token-a").NotificationCursor);
    }

    [Theory]
    [InlineData(" https://portal.example/site// ", "https://portal.example/site/")]
    [InlineData("http://127.0.0.1:5080", "http://127.0.0.1:5080/")]
    public void ServerUriTakesHttpsAndLoopbackHttp(string input, string expected) =>
        Assert.Equal(expected, DesktopSettings.ServerUri(input).AbsoluteUri);

    [Theory]
    [InlineData("portal.example")]
    [InlineData("http://portal.example")]
    [InlineData("ftp://portal.example")]
    [InlineData("https://user:secret@portal.example")]
    [InlineData("https://portal.example/?page=1")]
    [InlineData("https://portal.example/#top")]
    public void ServerUriRefusesOtherForms(string input) =>
        Assert.StartsWith("نشانی HTTPS", Assert.Throws<ArgumentException>(() => DesktopSettings.ServerUri(input)).Message);

    [Fact]
    public void DesktopSettingsSaveLoadAndAnUnreadableFile()
    {
        new DesktopSettings { ServerUrl = "http://localhost:5080/", Token = "token" }.Save();
        var loaded = DesktopSettings.Load();
        Assert.Equal(("http://localhost:5080/", "token"), (loaded.ServerUrl, loaded.Token));
        File.WriteAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Allalia", "Desktop", "settings.dat"), [1, 2, 3]);
        Assert.Equal("", DesktopSettings.Load().Token);
    }

    [Fact]
    public void ErrorsBecomePersianMessages()
    {
        Assert.Contains("کد 502", DesktopText.Error(new HttpRequestException("", null, HttpStatusCode.BadGateway)));
        Assert.StartsWith("ارتباط با سرور", DesktopText.Error(new HttpRequestException("")));
        Assert.StartsWith("مهلت", DesktopText.Error(new TaskCanceledException()));
        Assert.StartsWith("ارتباط دریافت", DesktopText.Error(new WebSocketException()));
        Assert.StartsWith("اجازه", DesktopText.Error(new UnauthorizedAccessException()));
        Assert.StartsWith("ذخیره یا بازیابی", DesktopText.Error(new CryptographicException()));
        Assert.StartsWith("خواندن", DesktopText.Error(new FileNotFoundException()));
        Assert.Equal("ابتدا متصل کنید.", DesktopText.Error(new InvalidOperationException("ابتدا متصل کنید.")));
        Assert.StartsWith("اطلاعات واردشده", DesktopText.Error(new ArgumentException("bad")));
        Assert.StartsWith("خطایی", DesktopText.Error(new InvalidOperationException("bad")));
    }

    [Fact]
    public async Task HttpsRequiredAnswerIsExplainedOnlyFromAShortBody()
    {
        static HttpResponseMessage BadRequest(string body) => new(HttpStatusCode.BadRequest) { Content = new StringContent(body, Encoding.UTF8) };
        using (var answer = BadRequest("\"HTTPS is required.\""))
            Assert.Contains("به\u200Cروز", (await Assert.ThrowsAsync<InvalidOperationException>(() => DesktopHttp.EnsureSuccessAsync(answer))).Message);
        using (var other = BadRequest("Invalid code."))
            await Assert.ThrowsAsync<HttpRequestException>(() => DesktopHttp.EnsureSuccessAsync(other));
        using (var large = BadRequest("HTTPS is required." + new string(' ', 1024)))
            await Assert.ThrowsAsync<HttpRequestException>(() => DesktopHttp.EnsureSuccessAsync(large));
    }
}
