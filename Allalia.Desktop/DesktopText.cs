/*
 * Holds the connection-status prefixes and turns exceptions into Persian messages for the user.
 * The switch checks its arms from top to bottom, so a more specific arm must stay above a broader
 * one.
 */
namespace Allalia.Desktop;

public static class DesktopText
{
    public const string ConnectedPrefix = "متصل به";
    public const string DisconnectedPrefix = "اتصال قطع";
    /// <summary>
    /// The status-code arm must precede the plain HttpRequestException arm, or a 404 would lose its
    /// code. The `when` guard covers both ArgumentException and InvalidOperationException. Either
    /// one passes its own message through only if it contains an Arabic-script character
    /// (U+0600–U+06FF). Otherwise an ArgumentException gets the generic invalid-input text, and an
    /// InvalidOperationException falls to the default arm.
    /// </summary>
    public static string Error(Exception error) => error switch
    {
        HttpRequestException { StatusCode: { } status } => $"سرور درخواست را نپذیرفت (کد {(int)status}). نشانی افرا و وضعیت سرور را بررسی کنید.",
        HttpRequestException => "ارتباط با سرور برقرار نشد. اتصال شبکه و نشانی افرا را بررسی کنید.",
        OperationCanceledException or TimeoutException => "مهلت درخواست به پایان رسید یا درخواست لغو شد.",
        System.Net.WebSockets.WebSocketException => "ارتباط دریافت اعلان تماس قطع شد.",
        UnauthorizedAccessException => "اجازه ذخیره تنظیمات در ویندوز وجود ندارد.",
        System.Security.Cryptography.CryptographicException => "ذخیره یا بازیابی اطلاعات اتصال در ویندوز انجام نشد.",
        IOException => "خواندن یا ذخیره اطلاعات برنامه انجام نشد.",
        ArgumentException or InvalidOperationException when error.Message.Any(c => c is >= '\u0600' and <= '\u06FF') => error.Message,
        ArgumentException => "اطلاعات واردشده معتبر نیست.",
        _ => "خطایی رخ داد. دوباره تلاش کنید."
    };
}
