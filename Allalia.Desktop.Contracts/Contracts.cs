/*
 * Declares the notification feed records, and splits incoming bytes into UTF-8 text frames,
 * keeping any unfinished frame's bytes buffered between Append calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace Allalia.Desktop.Contracts;
public sealed record DesktopNotification(string Id, string Title, string Body, string Kind, string Path);
public sealed record DesktopNotificationFeed(List<DesktopNotification> Items, int NotificationCursor, int ReferralCursor);
public sealed class SignalRRecords : IDisposable {
    private readonly MemoryStream pending = new();
    public IReadOnlyList<string> Append(ReadOnlySpan<byte> bytes) { var frames = new List<string>();
        // Byte 30 ends a frame. Two 30s in a row yield no empty string, and the buffer is cleared
        // either way. Adding a byte to a full 64 KiB buffer throws instead.
        foreach (var b in bytes) if (b == 30) { if (pending.Length > 0) frames.Add(System.Text.Encoding.UTF8.GetString(pending.GetBuffer(), 0, (int)pending.Length)); pending.SetLength(0); }
            else { if (pending.Length == 64 * 1024) throw new IOException("Desktop message exceeds 64 KiB."); pending.WriteByte(b); }
        return frames; }
    public void Dispose() => pending.Dispose(); }
