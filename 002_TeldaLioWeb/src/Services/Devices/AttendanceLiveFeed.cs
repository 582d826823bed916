using System.Collections.Concurrent;
using System.Threading.Channels;

namespace TeldaLio.Web.Services.Devices;

/// <summary>یک رویداد تردد برای نمایش زنده، همراه با دقیقه‌های تأخیر (<see cref="LateMinutes"/>)
/// و تعجیل در خروج (<see cref="EarlyLeaveMinutes"/>).</summary>
public sealed record LivePunch(
    long EventID,
    string Source,
    int? DeviceID,
    string? DeviceName,
    string? EmployeeNo,
    int? StaffID,
    string? StaffName,
    string? StaffCode,
    string? PhotoPath,
    DateTime EventTime,
    string? VerifyMethod,
    string? MatchStatus,
    string? Kind,
    DateTime? CheckInAt,
    DateTime? CheckOutAt,
    string? Note,
    int LateMinutes = 0,
    int EarlyLeaveMinutes = 0);

/// <summary>آخرین وضعیت دستگاه، با پیام و زمان آن.</summary>
public sealed record LiveDeviceState(int DeviceID, string State, string Message, DateTime At);

/// <summary>باس پیام درون‌پراسس: هر مشترک یک کانال محدود (۲۰۰ پیام، حذف قدیمی‌ترین) دارد و
/// <see cref="Publish"/> پیام را به همهٔ مشترکان می‌فرستد.</summary>
public sealed class AttendanceLiveFeed
{
    private readonly ConcurrentDictionary<Guid, Channel<object>> _subs = new();
    public int SubscriberCount => _subs.Count;

    public (Guid Id, ChannelReader<object> Reader) Subscribe()
    {
        // When a subscriber falls 200 messages behind, the oldest are dropped so Publish never
        // blocks on a slow reader.
        var ch = Channel.CreateBounded<object>(new BoundedChannelOptions(200) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        var id = Guid.NewGuid();
        _subs[id] = ch;
        return (id, ch.Reader);
    }

    public void Unsubscribe(Guid id)
    {
        // Completing the writer lets the subscriber's reader loop finish; an unknown or already
        // removed id does nothing.
        if (_subs.TryRemove(id, out var ch)) ch.Writer.TryComplete();
    }

    public void Publish(object message)
    {
        // TryWrite is not awaited; the same message object goes to every subscriber, and one that
        // unsubscribes during the loop may or may not receive it.
        foreach (var ch in _subs.Values) ch.Writer.TryWrite(message);
    }
}
