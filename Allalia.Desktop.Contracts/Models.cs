/*
 * Immutable positional records carrying device pairing data, a desktop identity, call
 * notifications and listener diagnostics; being records, they compare by value.
 */
namespace Allalia.Desktop.Contracts;

public sealed record PairingStart(string Code, string PollSecret, DateTime ExpiresUtc);
public sealed record PairingRequest(string DeviceName);
public sealed record PairingPoll(string Code, string PollSecret);
/// <summary>
/// Token defaults to null, so a result can be built from Status alone.
/// </summary>
public sealed record PairingResult(string Status, string? Token = null);
public sealed record DesktopIdentity(string Name, string Extension, DateTime ExpiresUtc);
public sealed record CallNotification(string CallId, string State, string Extension, string Number, string CallerName, string ClientPath, DateTime OccurredUtc);
/// <summary>
/// The last-event fields are nullable, so diagnostics can be reported before any such event is
/// recorded.
/// </summary>
public sealed record DesktopDiagnostics(string Extension, bool ListenerConnected, string ListenerMessage, DateTime? LastAmiEventUtc, string? LastAmiEventType, DateTime? LastRingingUtc, DateTime? LastSentUtc, int ActiveConnections);
