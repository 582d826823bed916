/*
 * Drives one attendance terminal over its HTTP API with Digest authentication. It reads the
 * terminal's identity and clock, pages through the access-event log, holds a live multipart event
 * stream open, and replicates users, cards, faces and fingerprints onto the device. Ordinary
 * exchanges go through SendAsync, SendJsonAsync or SendForBytesAsync. These turn transport
 * failures into Unreachable and turn device status bodies into typed DeviceException kinds via
 * ThrowIfFailed, so callers catch by kind and sub-code. Two learned values are shared across
 * calls: the device UTC offset, set by GetClockAsync or SetClockAsync and read by
 * FetchEventsAsync, and the name byte limit cached by NameMaxBytesAsync. One socket handler backs
 * every HttpClient here, and Dispose releases it last.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace TeldaLio.Web.Services.Devices.Hikvision;

/// <summary>
/// One terminal, spoken in ISAPI over HTTP Digest.
/// </summary>
public sealed partial class HikvisionIsapiAdapter : IAttendanceDeviceAdapter, IDisposable
{
    /// <summary>Records asked for per search page.</summary>
    private const int PageSize = 30;
    /// <summary>
    /// Guards against a device that keeps answering MORE forever; at PageSize 30 each, the search
    /// loop stops after this many pages even if the device still reports more.
    /// </summary>
    private const int MaxPages = 4000;       // 120,000 records at most per fetch.

    /// <summary>How long the event stream may stay silent before it is treated as lost.</summary>
    private static readonly TimeSpan StreamIdleLimit = TimeSpan.FromMinutes(3);
    /// <summary>
    /// One minute shared by face and card capture: it is both the overall linked-token deadline and
    /// the per-request timeout handed to SendForBytesAsync.
    /// </summary>
    private static readonly TimeSpan CaptureWait = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Owned here and shared by every HttpClient the adapter builds (all with disposeHandler:
    /// false), so the Digest credentials and connection pool live in one place and survive the
    /// clients being disposed.
    /// </summary>
    private readonly SocketsHttpHandler _handler;
    private readonly HttpClient _http;
    /// <summary>
    /// Root for every relative request path; the credential cache is keyed on it, so the Digest
    /// credentials are offered only for this scheme, host and port.
    /// </summary>
    private readonly Uri _base;

    /// <summary>
    /// Null until a clock read returns a stamped offset or a clock set succeeds; while null,
    /// FetchEventsAsync falls back to the server's own local offset.
    /// </summary>
    private TimeSpan? _deviceOffset;
    /// <summary>
    /// Filled once by NameMaxBytesAsync and reused for every later upsert on this adapter.
    /// </summary>
    private int? _nameMaxBytes;
    /// <summary>
    /// Created on first use by LongClient with an infinite timeout; per-call limits then come from
    /// linked cancellation tokens instead of HttpClient.Timeout.
    /// </summary>
    private HttpClient? _longClient;

    /// <summary>
    /// Only builds objects; no traffic reaches the device until the first call.
    /// </summary>
    public HikvisionIsapiAdapter(DeviceConnection cn)
    {
        _base = new Uri($"{(cn.UseHttps ? "https" : "http")}://{cn.Host}:{cn.Port}/");
        // Connections open within 5 seconds or fail, and pooled sockets are replaced after 5
        // minutes, which also applies to the long-lived watch stream's connection once it is
        // released.
        _handler = new SocketsHttpHandler
        {
            Credentials = new CredentialCache
            {
                { _base, "Digest", new NetworkCredential(cn.UserName, cn.Password) },
            },
            PreAuthenticate = true,
            ConnectTimeout = TimeSpan.FromSeconds(5),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            // Never let machinery re-present credentials somewhere we didn't ask to go.
            AllowAutoRedirect = false,
        };
        // With HTTPS, any certificate the platform flags (self-signed, wrong name, expired) fails
        // the connection, which reaches callers as an Unreachable error through the
        // HttpRequestException path.
        if (cn.UseHttps)
            _handler.SslOptions.RemoteCertificateValidationCallback = (_, _, _, errors) => errors == SslPolicyErrors.None;  // only a certificate this machine trusts for this host
        // The default client for short requests: 25 seconds end to end, after which SendAsync
        // reports the device as unreachable.
        _http = new HttpClient(_handler, disposeHandler: false)
        {
            BaseAddress = _base,
            Timeout = TimeSpan.FromSeconds(25),
        };
    }

    /// <summary>
    /// Clients go first and the handler they share goes last; the clients made by WatchAsync are
    /// disposed by their own using scopes, not here.
    /// </summary>
    public void Dispose()
    {
        _longClient?.Dispose();
        _http.Dispose();
        _handler.Dispose();
    }

    // ---------------------------------------------------------------
    // Handshake
    // ---------------------------------------------------------------

    public async Task<DeviceIdentity> GetIdentityAsync(CancellationToken ct)
    {
        // ParseXml yields null for a body that isn't XML, and XmlValue then yields null too, so a
        // non-XML answer falls through to the identity check below rather than throwing a parse
        // error.
        var doc = ParseXml(await SendAsync(HttpMethod.Get, "ISAPI/System/deviceInfo", null, ct));
        // The terminal is accepted when at least one of deviceID and model is present.
        if (XmlValue(doc, "deviceID") is null && XmlValue(doc, "model") is null)
            throw new DeviceException(DeviceErrorKind.BadResponse,
                "This doesn't look like a Hikvision terminal — /ISAPI/System/deviceInfo returned no identity.");
        // The name falls back to deviceID, and firmware is joined with its release field, e.g.
        // "V1.2" and "build 5" become "V1.2 (build 5)".
        return new DeviceIdentity(
            DeviceName: XmlValue(doc, "deviceName") ?? XmlValue(doc, "deviceID"),
            Model:      XmlValue(doc, "model"),
            SerialNo:   XmlValue(doc, "serialNumber"),
            Firmware:   JoinFirmware(XmlValue(doc, "firmwareVersion"), XmlValue(doc, "firmwareReleasedDate")),
            MacAddress: XmlValue(doc, "macAddress"));
    }

    public async Task<DeviceClock> GetClockAsync(CancellationToken ct)
    {
        // A missing or non-XML body ends up in the BadResponse throw just below because XmlValue
        // returns null.
        var doc = ParseXml(await SendAsync(HttpMethod.Get, "ISAPI/System/time", null, ct));
        var raw = XmlValue(doc, "localTime")
                  ?? throw new DeviceException(DeviceErrorKind.BadResponse, "The /System/time response has no localTime.");
        // A stamped offset is remembered; the event search uses it.
        if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var stamped) && HasOffset(raw))
        {
            // stamped.DateTime drops the offset, so the returned clock is the device's own wall
            // time; e.g. "…T08:30:00+03:00" reports 08:30 and remembers +3 hours.
            _deviceOffset = stamped.Offset;
            return new DeviceClock(stamped.DateTime, XmlValue(doc, "timeZone"), XmlValue(doc, "timeMode"));
        }
        // A time with no offset suffix leaves _deviceOffset as it was, so an offset learned
        // earlier is not discarded by a naive reading.
        if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var naive))
            return new DeviceClock(naive, XmlValue(doc, "timeZone"), XmlValue(doc, "timeMode"));
        // Reached only when neither parse accepts the text; the raw value goes into the message
        // for diagnosis.
        throw new DeviceException(DeviceErrorKind.BadResponse, "The device's clock could not be read: " + raw);
    }

    /// <summary>
    /// Puts the device in manual time mode with the given wall time and zone, then keeps the offset
    /// so the next event search uses it without re-reading the clock.
    /// </summary>
    public async Task SetClockAsync(DateTime serverWallTime, TimeSpan utcOffset, CancellationToken ct)
    {
        // Sign and magnitude are handled apart via Duration, and hours aren't zero-padded: -3:30
        // gives "-3:30", +5:45 gives "+5:45", and +1 hour gives "+1:00".
        var tz = (utcOffset < TimeSpan.Zero ? "-" : "+") + (int)utcOffset.Duration().TotalHours + ":"
                 + utcOffset.Duration().Minutes.ToString("00", CultureInfo.InvariantCulture);
        // localTime carries no offset of its own; the zone travels separately in timeZone.
        var xml = $"""<?xml version="1.0" encoding="UTF-8"?><Time xmlns="http://www.hikvision.com/ver20/XMLSchema"><timeMode>manual</timeMode><localTime>{serverWallTime:yyyy-MM-ddTHH:mm:ss}</localTime><timeZone>{tz}</timeZone></Time>""";
        await SendAsync(HttpMethod.Put, "ISAPI/System/time", new StringContent(xml, Encoding.UTF8, "application/xml"), ct);
        // Runs only after the PUT succeeded, because SendAsync throws on any refusal before this
        // line.
        _deviceOffset = utcOffset;
    }

    // ---------------------------------------------------------------
    // AccessControl/AcsEvent — the device log
    // ---------------------------------------------------------------

    public async Task<IReadOnlyList<RawDeviceEvent>> FetchEventsAsync(DateTime fromWall, DateTime toWall, CancellationToken ct)
    {
        // The fallback is the server's current local offset, which matches the device only when
        // both keep the same zone.
        var offset = _deviceOffset ?? TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
        // Twelve hex characters of a fresh GUID, kept for every page of this fetch so the device
        // treats the pages as one search.
        var searchId = Guid.NewGuid().ToString("N")[..12];
        // Advances by the count the device reports per page, so the next request starts after the
        // records already received.
        var position = 0;
        var result = new List<RawDeviceEvent>();

        for (var page = 0; page < MaxPages; page++)
        {
            // Both bounds are stamped with the offset by Iso, e.g. wall 08:00 with +02:00 becomes
            // "…T08:00:00+02:00"; only the major class is filtered and minor is sent as 0.
            var body = new { AcsEventCond = new
            {
                searchID = searchId,
                searchResultPosition = position,
                maxResults = PageSize,
                major = HikvisionEventCodes.MajorAccess, minor = 0,
                startTime = Iso(fromWall, offset),
                endTime = Iso(toWall, offset),
            }};
            // A non-JSON reply parses to null, which has no AcsEvent block and so ends the loop
            // with what was already gathered.
            var doc = ParseJson(await SendJsonAsync(HttpMethod.Post, "ISAPI/AccessControl/AcsEvent?format=json", body, ct));
            var block = doc?["AcsEvent"];
            if (block is null) break;

            var returned = 0;
            // AsList accepts an array, a single object or nothing, so a one-record page and an
            // empty page need no special case.
            foreach (var node in AsList(block["InfoList"]))
            {
                returned++;
                // Entries ParseEvent rejects still count toward returned but are not added to the
                // result.
                if (ParseEvent(node) is { } ev) result.Add(ev);
            }

            var status = block["responseStatusStrg"]?.ToString() ?? "";
            // numOfMatches is used as this page's count and falls back to the number of entries
            // actually seen.
            var reported = TryInt(block["numOfMatches"]) ?? returned;
            // Paging continues only while the device says MORE and reports a non-zero count; e.g.
            // 30 records with MORE move position to 30, while OK or 0 ends the fetch.
            if (!status.Equals("MORE", StringComparison.OrdinalIgnoreCase) || reported == 0) break;
            position += reported;
        }
        return result;
    }

    private static RawDeviceEvent? ParseEvent(JsonNode? n)
    {
        // Entries without a usable time are dropped: null nodes, blank stamps, and stamps neither
        // parser accepts.
        if (n is null) return null;
        var stamp = n["time"]?.ToString();
        if (string.IsNullOrWhiteSpace(stamp)) return null;
        DateTime wall;
        // HasOffset is checked because DateTimeOffset.TryParse also accepts a stamp without an
        // offset by assuming the server's local zone; only a stamp that really carries an offset
        // takes this branch.
        if (DateTimeOffset.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out var abs) && HasOffset(stamp))
            wall = abs.DateTime;          // already the wall time AT the device — what we store
        else if (!DateTime.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out wall))
            return null;

        // employeeNoString is preferred and the numeric employeeNo field is the fallback; a blank
        // result becomes a null person.
        var raw = n["employeeNoString"]?.ToString();
        if (string.IsNullOrWhiteSpace(raw)) raw = n["employeeNo"]?.ToString();

        // Ticks minus the sub-second remainder truncates to whole seconds, e.g. 08:30:15.750
        // becomes 08:30:15, and the kind is forced to Unspecified; name is cut to 100 characters
        // and card number to 32.
        return new RawDeviceEvent(
            string.IsNullOrWhiteSpace(raw) ? null : raw.Trim(),
            DateTime.SpecifyKind(new DateTime(wall.Ticks - wall.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Unspecified),
            TryInt(n["major"]) ?? 0,
            TryInt(n["minor"]) ?? 0,
            n["currentVerifyMode"]?.ToString(),
            n["attendanceStatus"]?.ToString(),
            TryLong(n["serialNo"]),
            Clip(n["name"]?.ToString(), 100),
            Clip(n["cardNo"]?.ToString(), 32));
    }

    // ---------------------------------------------------------------
    // AccessControl/AcsEvent/StreamingChannel — live capture
    // ---------------------------------------------------------------

    /// <summary>
    /// Holds one long-lived response open and turns each part the device pushes into a
    /// signal. The first signal only confirms that the stream is open.
    /// </summary>
    public async IAsyncEnumerable<DeviceSignal> WatchAsync([EnumeratorCancellation] CancellationToken ct)
    {
        // A dedicated client with no timeout shares the adapter's handler and credentials; it is
        // disposed when the enumeration ends, while the handler is not.
        using var client = new HttpClient(_handler, disposeHandler: false)
        {
            BaseAddress = _base,
            Timeout = Timeout.InfiniteTimeSpan,   // the response lasts for days
        };
        // OpenStreamAsync has already turned refusals and connection failures into
        // DeviceException, so only a successful response reaches this line.
        using var res = await OpenStreamAsync(client, ct);
        // The boundary comes from the Content-Type parameter with any quotes stripped, and
        // "MIME_boundary" is assumed when the header names none.
        var boundary = res.Content.Headers.ContentType?.Parameters.FirstOrDefault(p => p.Name.Equals("boundary", StringComparison.OrdinalIgnoreCase))?.Value?.Trim('"') ?? "MIME_boundary";
        await using var stream = await res.Content.ReadAsStreamAsync(ct);
        // The response stream is read part by part from here on; the reader is used only through
        // ReadPartAsync in NextSignalAsync.
        var reader = new MultipartStreamReader(stream, boundary);

        yield return DeviceSignal.Heartbeat;
        // The loop ends only when the device closes the response or NextSignalAsync throws; each
        // iteration gets a fresh idle timer.
        while (true)
        {
            var next = await NextSignalAsync(reader, ct);
            if (next is null) yield break;    // the device ended the response
            yield return next.Value;
        }
    }

    /// <summary>
    /// Opens the streaming endpoint and hands the live response to the caller, who then owns and
    /// disposes it.
    /// </summary>
    private async Task<HttpResponseMessage> OpenStreamAsync(HttpClient client, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "ISAPI/AccessControl/AcsEvent/StreamingChannel?format=json");
        HttpResponseMessage res;
        try
        {
            // The 20-second cap covers only connecting and receiving headers because of
            // ResponseHeadersRead; the body read later runs on other tokens.
            using var connect = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connect.CancelAfter(TimeSpan.FromSeconds(20));
            res = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, connect.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only our own 20-second timer lands here; a cancellation by the caller propagates
            // unchanged.
            throw Unreachable("The device didn't start an event stream within 20 seconds.");
        }
        catch (HttpRequestException e)
        {
            throw Unreachable(e.Message, e);
        }
        // On success the response is returned undisposed and WatchAsync's using releases it.
        if (res.IsSuccessStatusCode) return res;

        var status = (int)res.StatusCode;
        // The error body is read best-effort, and the response is disposed before throwing since
        // no caller will own it.
        var text = await SafeReadAsync(res, ct);
        res.Dispose();
        // A 401 goes through AuthError, which can report a locked account; any other refusal is
        // reported as NotSupported with the device's sub-status.
        if (status == 401) throw AuthError(text);
        throw new DeviceException(DeviceErrorKind.NotSupported, $"The device refused the event stream (HTTP {status}).", ExtractSubStatus(text));
    }

    /// <summary>
    /// Reads the next part under an idle timer of its own; null when the device ended the response.
    /// </summary>
    private static async Task<DeviceSignal?> NextSignalAsync(MultipartStreamReader reader, CancellationToken ct)
    {
        // A new linked source per part restarts the three-minute idle limit every time a part
        // arrives.
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        idle.CancelAfter(StreamIdleLimit);
        try
        {
            var part = await reader.ReadPartAsync(idle.Token);
            // Null from the reader means the device ended the response, which WatchAsync turns
            // into the end of the sequence.
            if (part is null) return null;

            if ((part.ContentType ?? "").Contains("json", StringComparison.OrdinalIgnoreCase) || part.Body.Length == 0)
                return DeviceSignal.Heartbeat;
            // Other parts are decoded as UTF-8 and count as an access event only when their text
            // mentions AcsEvent; anything else counts as a heartbeat.
            var text = Encoding.UTF8.GetString(part.Body);
            return text.Contains("AcsEvent", StringComparison.OrdinalIgnoreCase) ? DeviceSignal.AccessEvent : DeviceSignal.Heartbeat;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The caller's window is still open — this response went quiet, which is an outage.
            throw Unreachable($"No parts for {StreamIdleLimit.TotalMinutes:0} minutes, and nothing else arriving either — a connection with nobody behind it.");
        }
        catch (Exception e) when (e is IOException or HttpRequestException or InvalidDataException)
        {
            // Broken reads and malformed multipart data all surface as Unreachable, so the caller
            // sees one error kind for a lost stream.
            throw Unreachable("The event stream went away: " + e.Message, e);
        }
    }

    // ---------------------------------------------------------------
    // Credential replication — terminal as a proximity enroller
    // ---------------------------------------------------------------

    /// <summary>
    /// The full roster, paged 30 at a time. Rows without an employee number are skipped.
    /// </summary>
    public async Task<IReadOnlyList<DeviceUserInfo>> ListUsersAsync(CancellationToken ct)
    {
        // Same search pattern as FetchEventsAsync: one searchID for all pages and a position
        // advanced by the device's reported count.
        var searchId = Guid.NewGuid().ToString("N")[..12];
        var position = 0;
        var result = new List<DeviceUserInfo>();
        for (var page = 0; page < 200; page++)   // 6,000 people at most; the loop is just a runaway guard
        {
            var body = new { UserInfoSearchCond = new { searchID = searchId, searchResultPosition = position, maxResults = PageSize } };
            // A missing UserInfoSearch block, including a non-JSON reply, ends paging with the
            // rows gathered so far.
            var block = ParseJson(await SendJsonAsync(HttpMethod.Post, "ISAPI/AccessControl/UserInfo/Search?format=json", body, ct))?["UserInfoSearch"];
            if (block is null) break;
            var returned = 0;
            foreach (var u in AsList(block["UserInfo"]))
            {
                returned++;
                var no = u?["employeeNo"]?.ToString();
                // Rows without an employee number are still counted in returned, so paging stays
                // aligned with the device.
                if (string.IsNullOrWhiteSpace(no)) continue;
                // Only an explicit JSON false disables a user; a missing Valid block or enable
                // field leaves it enabled, and missing credential counts read as 0.
                result.Add(new DeviceUserInfo(
                    no.Trim(),
                    u?["name"]?.ToString() ?? "",
                    u?["Valid"]?["enable"]?.GetValueKind() != JsonValueKind.False,   // absent means enabled
                    TryInt(u?["numOfFace"]) ?? 0,
                    TryInt(u?["numOfFingerPrint"]) ?? 0,
                    TryInt(u?["numOfCard"]) ?? 0));
            }
            var status = block["responseStatusStrg"]?.ToString() ?? "";
            var reported = TryInt(block["numOfMatches"]) ?? returned;
            // Same stop rule as the event search: anything other than MORE, or a zero count, ends
            // the roster.
            if (!status.Equals("MORE", StringComparison.OrdinalIgnoreCase) || reported == 0) break;
            position += reported;
        }
        return result;
    }

    /// <summary>Adds the person; one already on the device is modified only when overwriting is allowed.</summary>
    public async Task UpsertUserAsync(DeviceUserSpec user, CancellationToken ct)
    {
        // The name is trimmed and cut to the terminal's byte limit, which is queried only on the
        // first upsert for this adapter.
        var name = ClipBytes(user.Name, await NameMaxBytesAsync(ct));
        // One body serves both the add and the modify request, so both write the same fields.
        var body = new { UserInfo = new
        {
            employeeNo = user.EmployeeNo,
            name,
            userType = "normal",
            Valid = new { enable = user.Enabled, beginTime = "2020-01-01T00:00:00", endTime = "2037-12-31T23:59:59", timeType = "local" },
            doorRight = "1",
            RightPlan = new[] { new { doorNo = 1, planTemplateNo = "1" } },
        }};
        // Adding comes first; only a Rejected with an already-exists sub-code is handled, and
        // every other failure propagates.
        try
        {
            await SendJsonAsync(HttpMethod.Post, "ISAPI/AccessControl/UserInfo/Record?format=json", body, ct);
        }
        catch (DeviceException ex) when (ex.Kind == DeviceErrorKind.Rejected && IsAlreadyExists(ex.DeviceCode))
        {
            // Without AllowOverwrite, the existing record is left alone and the error is rethrown
            // with the device code and the original exception inside.
            if (!user.AllowOverwrite)
                throw new DeviceException(DeviceErrorKind.Rejected,
                    $"{user.EmployeeNo} is already on this device — refusing to overwrite in bulk. Re-save the student to confirm the correction.", ex.DeviceCode, ex);
            // Overwrites the existing record with the same body; any failure here propagates as
            // is.
            await SendJsonAsync(HttpMethod.Put, "ISAPI/AccessControl/UserInfo/Modify?format=json", body, ct);
        }
    }

    /// <summary>Whatever the worker owns on this terminal, removed by employee number.</summary>
    public async Task DeleteUserAsync(string employeeNo, CancellationToken ct)
    {
        // The first endpoint is tried first; a NotSupported answer switches to the detail
        // endpoint, and a not-found answer counts as done.
        try
        {
            await SendJsonAsync(HttpMethod.Put, "ISAPI/AccessControl/UserInfo/Delete?format=json",
                new { UserInfoDelCond = new { EmployeeNoList = new[] { new { employeeNo = employeeNo } } } }, ct);
        }
        catch (DeviceException ex) when (ex.Kind == DeviceErrorKind.NotSupported)
        {
            // Exceptions from this fallback are not caught by the sibling catch clause below, so a
            // not-found here still propagates.
            await SendJsonAsync(HttpMethod.Put, "ISAPI/AccessControl/UserInfoDetail/Delete?format=json",
                new { UserInfoDetail = new { mode = "byEmployeeNo", EmployeeNoList = new[] { new { employeeNo = employeeNo } } } }, ct);
        }
        catch (DeviceException ex) when (ex.Kind == DeviceErrorKind.Rejected && IsNotFound(ex.DeviceCode))
        {
            // Nothing to delete — the state we wanted already holds.
        }
    }

    /// <summary>
    /// Clears every stored card for the worker, then adds the current number.
    /// </summary>
    public async Task SetCardAsync(string employeeNo, string? cardNo, CancellationToken ct)
    {
        // Every card stored for the worker is removed first; NotSupported and Rejected are ignored
        // so a worker with no cards, or a device without this endpoint, still proceeds.
        try
        {
            await SendJsonAsync(HttpMethod.Put, "ISAPI/AccessControl/CardInfo/Delete?format=json",
                new { CardInfoDelCond = new { EmployeeNoList = new[] { new { employeeNo = employeeNo } } } }, ct);
        }
        catch (DeviceException ex) when (ex.Kind is DeviceErrorKind.NotSupported or DeviceErrorKind.Rejected) { }

        // A blank number stops after clearing, which makes this call remove the worker's card.
        if (string.IsNullOrWhiteSpace(cardNo)) return;

        try
        {
            // The card number is trimmed before storing, and the employeeNo property name comes
            // from the variable name.
            await SendJsonAsync(HttpMethod.Post, "ISAPI/AccessControl/CardInfo/Record?format=json",
                new { CardInfo = new { employeeNo, cardNo = cardNo.Trim(), cardType = "normalCard" } }, ct);
        }
        catch (DeviceException ex) when (ex.Kind == DeviceErrorKind.Rejected && IsAlreadyExists(ex.DeviceCode))
        {
            // A card already held by someone else becomes a Rejected with an explanation; other
            // failures propagate unchanged.
            throw new DeviceException(DeviceErrorKind.Rejected,
                $"Card {cardNo} is already registered to someone else on this device. A card is a physical object — the earlier holder has to return it.", ex.DeviceCode, ex);
        }
    }

    /// <summary>
    /// The stored enroller photo. Verifies the JPEG marker first.
    /// </summary>
    public async Task UploadFaceAsync(string employeeNo, byte[] jpeg, CancellationToken ct)
    {
        // A valid JPEG starts with the two-byte start-of-image marker FF D8, and a body shorter
        // than 4 bytes is refused outright.
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
            throw new DeviceException(DeviceErrorKind.Rejected, "The stored photo isn't a JPEG — Melrolia won't push corrupt bytes to a terminal that would accept them silently.");
        // 204,800 bytes is 200 × 1024, the ceiling named in the message.
        if (jpeg.Length > 204_800)
            throw new DeviceException(DeviceErrorKind.Rejected, "The photo is larger than the terminal's 200 KB face-record ceiling.");

        try
        {
            // Any existing face for the worker in library 1 is removed first; failures are ignored
            // except those whose BlocksCredentials is set.
            await SendJsonAsync(HttpMethod.Put, "ISAPI/Intelligent/FDLib/FDSearch/Delete?format=json&FDID=1&faceLibType=blackFD", new
            {
                FaceDataRecord = new[] { new { employeeNo } }
            }, ct);
        }
        catch (DeviceException ex) when (!ex.BlocksCredentials) { }

        // A two-part body: a JSON descriptor tying the picture to the worker, then the JPEG as a
        // file part; the form builder labels the whole body multipart/mixed.
        using var form = HikvisionForm(
            ("FaceDataRecord", null, "application/json", JsonSerializer.SerializeToUtf8Bytes(new
            {
                faceLibType = "blackFD", FDID = "1", customHumanID = employeeNo,
            })),
            ("img", "face.jpg", "image/jpeg", jpeg));

        try
        {
            // SendAsync buffers the form before sending and interprets the device's status body
            // like any other request.
            await SendAsync(HttpMethod.Post, "ISAPI/Intelligent/FDLib/FaceDataRecord?format=json", form, ct);
        }
        catch (DeviceException ex) when (ex.Kind == DeviceErrorKind.Rejected && !IsAlreadyExists(ex.DeviceCode))
        {
            throw new DeviceException(DeviceErrorKind.Rejected,
                "The terminal refused the photo (" + (ex.DeviceCode ?? "no sub-code") + ")", ex.DeviceCode, ex);
        }
    }

    /// <summary>
    /// Captures a finger at the terminal and stores its template for the worker.
    /// </summary>
    public async Task CaptureFingerprintAsync(string employeeNo, int fingerNo, CancellationToken ct)
    {
        // Out-of-range finger numbers are pulled into 1–10, e.g. 0 becomes 1 and 12 becomes 10.
        fingerNo = Math.Clamp(fingerNo, 1, 10);

        // 1. Start capture. The worker presses the reader.
        var start = $"""<?xml version="1.0" encoding="UTF-8"?><CaptureFingerPrintCond xmlns="http://www.hikvision.com/ver20/XMLSchema"><fingerNo>{fingerNo}</fingerNo><fingerPrintSize>0</fingerPrintSize><fingerPrintQuality>1</fingerPrintQuality></CaptureFingerPrintCond>""";
        // The start request gets 60 seconds both ways: a linked token and the timeout that routes
        // SendAsync to the long client.
        string started;
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Because a timeout is passed, SendAsync does not catch its own cancellation, so an expiry
        // reaches the catch below.
        wait.CancelAfter(TimeSpan.FromSeconds(60));
        try
        {
            started = await SendAsync(HttpMethod.Post, "ISAPI/AccessControl/CaptureFingerPrint?format=json",
                new StringContent(start, Encoding.UTF8, "application/xml"), wait.Token, TimeSpan.FromSeconds(60));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only our own minute runs out here; a cancellation by the caller propagates.
            throw new DeviceException(DeviceErrorKind.Rejected, "The terminal waited a minute without anyone pressing the fingerprint reader.");
        }
        // The answer comes back as XML or as JSON; both are read.
        var xml = XmlValue(ParseXml(started), "fingerData");
        var template = xml ?? ParseJson(started)?["CaptureFingerPrint"]?["fingerData"]?.ToString();
        if (string.IsNullOrWhiteSpace(template))
            throw new DeviceException(DeviceErrorKind.Rejected, "The terminal accepted the request but returned no fingerprint template.");

        // 2. Store the template.
        var cfg = new { FingerPrintCfg = new { employeeNo, enableCardReader = new[] { 1 }, fingerPrintID = fingerNo, deleteFingerPrint = false, fingerType = "normalFP", fingerData = template } };
        // The template is offered with PUT first; NotSupported switches to POST, and other
        // failures propagate.
        try
        {
            await SendJsonAsync(HttpMethod.Put, "ISAPI/AccessControl/FingerPrint/SetUp?format=json", cfg, ct);
            // A successful PUT returns here, and the polling below runs only after the POST
            // fallback.
            return;
        }
        catch (DeviceException ex) when (ex.Kind == DeviceErrorKind.NotSupported) { }

        await SendJsonAsync(HttpMethod.Post, "ISAPI/AccessControl/FingerPrint/SetUp?format=json", cfg, ct);

        // --- 3. Verify before claiming success.
        for (var i = 0; i < 20; i++)
        {
            // Up to 20 polls, 500 ms apart, for about ten seconds in all.
            await Task.Delay(500, ct);
            var rec = ParseJson(await SendAsync(HttpMethod.Get, "ISAPI/AccessControl/FingerPrint?format=json", null, ct))?["FingerPrint"];
            var status = rec?["status"]?.ToString() ?? "";
            if (status.Equals("stored", StringComparison.OrdinalIgnoreCase)) return;
            // Only the first fingerPrintID in the stored list is compared.
            var stored = AsList(rec?["stored"]).Select(s => TryInt(s?["fingerPrintID"])).FirstOrDefault();
            if (stored == fingerNo) return;
            // A different finger already stored for this person stops the loop with a Rejected.
            if (stored.HasValue && stored.Value != fingerNo)
                throw new DeviceException(DeviceErrorKind.Rejected,
                    $"This terminal already holds finger {stored} for this person. This model keeps one finger per worker — remove the other finger first.");
            // A non-empty status other than reading, with nothing stored, is treated as a final
            // answer; an empty status or reading keeps polling.
            if (!status.Equals("reading", StringComparison.OrdinalIgnoreCase) && status.Length > 0 && stored is null)
                throw new DeviceException(DeviceErrorKind.Rejected, "The terminal reported " + status + ".");
        }
        // Reached after all 20 polls pass without a stored report.
        throw new DeviceException(DeviceErrorKind.Rejected,
            "The terminal accepted the template but never reported it as stored. Delete it on the terminal and try a different finger.");
    }

    /// <summary>
    /// Asks the terminal to take a face picture of whoever stands in front of it, polling until the
    /// picture (in the answer, or at an address on the terminal) is there, for up to a minute.
    /// </summary>
    public async Task<byte[]> CaptureFaceAsync(CancellationToken ct)
    {
        // The minute covers the whole polling loop, including the picture download.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(CaptureWait);
        try
        {
            // Only the first request asks for the picture inside the response (binary); later
            // polls send the plain request.
            for (var first = true; ; first = false)
            {
                // Each poll has its own minute-long request timeout, but wait.Token bounds the
                // total.
                var cap = ParseFaceCapture(await SendForBytesAsync(HttpMethod.Post, "ISAPI/AccessControl/CaptureFaceData",
                    FaceCaptureBody(binary: first), wait.Token, CaptureWait));
                // Picture bytes win over a picture address, then a reported error, then the over
                // flag; otherwise the loop waits a second and polls again.
                if (cap.Jpeg is not null) return cap.Jpeg;
                if (cap.Url is not null) return await DownloadDevicePictureAsync(cap.Url, wait.Token);
                if (cap.Error is not null)
                    throw new DeviceException(DeviceErrorKind.Rejected, "The terminal could not take a usable face picture (" + cap.Error + ").");
                if (cap.Over)
                    throw new DeviceException(DeviceErrorKind.Rejected, "The terminal ended the capture without a face picture.");
                await Task.Delay(1000, wait.Token);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Our own minute elapsed; a cancellation by the caller propagates unchanged.
            throw new DeviceException(DeviceErrorKind.Rejected, "The terminal waited a minute without a face in front of it.");
        }
    }

    /// <summary>Request body for a face capture; <paramref name="binary"/> asks for the picture in the response itself.</summary>
    internal static StringContent FaceCaptureBody(bool binary) =>
        new("""<?xml version="1.0" encoding="UTF-8"?><CaptureFaceDataCond xmlns="http://www.hikvision.com/ver20/XMLSchema"><captureInfrared>false</captureInfrared>"""
            + (binary ? "<dataType>binary</dataType>" : "")
            + "</CaptureFaceDataCond>", Encoding.UTF8, "application/xml");

    /// <summary>Parses the CaptureFaceData body into the picture, progress, picture address, completion flag and error.</summary>
    private static FaceCapture ParseFaceCapture((byte[] Body, string? ContentType, string? Boundary) res)
    {
        byte[]? jpeg = null;
        string? text = null;
        // In a multipart reply the first JPEG part is the picture, and the first part whose type
        // mentions json or xml, or whose body begins with '<' or '{', is the status text.
        if (res.ContentType?.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) == true)
        {
            foreach (var (h, b) in SplitMultipart(res.Body, res.Boundary))
            {
                // Each part is checked for JPEG first, so an image part is never taken as the
                // status text.
                if (jpeg is null && IsJpeg(b)) { jpeg = b; continue; }
                if (text is null && (h?.Contains("json", StringComparison.OrdinalIgnoreCase) == true
                                     || h?.Contains("xml", StringComparison.OrdinalIgnoreCase) == true
                                     || b.Length > 0 && (b[0] == '<' || b[0] == '{'))) text = DecodeText(b);
            }
        }
        else if (IsJpeg(res.Body)) jpeg = res.Body;
        else text = DecodeText(res.Body);

        // The text is parsed as XML when it starts with '<' and as JSON otherwise; each parser
        // yields null on bad input.
        var xml = text is not null && text.TrimStart().StartsWith('<') ? ParseXml(text) : null;
        var json = xml is null && text is not null ? ParseJson(text) : null;
        // JSON fields may sit under CaptureFaceData, under captureFaceData, or at the root.
        var node = json?["CaptureFaceData"] ?? json?["captureFaceData"] ?? json;
        // Reads a field from whichever document was parsed; blank values come back as null.
        string? Get(string name) => xml is not null ? XmlValue(xml, name) : Nz(node?[name]?.ToString());
        // An unreadable progress counts as 100 when a picture is present and 0 when not.
        var progress = int.TryParse(Get("captureProgress"), out var p) ? p : jpeg is null ? 0 : 100;
        var over = string.Equals(Get("isCurrentOver"), "true", StringComparison.OrdinalIgnoreCase);
        // The picture address is read only once progress reaches 100.
        var url = progress >= 100 ? Get("faceDataUrl") : null;
        return new FaceCapture(jpeg, progress, url, over, Get("faceImageError"));
    }

    /// <summary>Downloads a picture the terminal reported, from the terminal itself.</summary>
    private async Task<byte[]> DownloadDevicePictureAsync(string url, CancellationToken ct)
    {
        // Only the path of an absolute address is used, so the request always goes to the
        // configured device; a relative address is taken on the configured base.
        var path = Uri.TryCreate(url, UriKind.Absolute, out var abs) ? abs.PathAndQuery
            : url.StartsWith('/') ? url
            : "/" + url;
        // Fetched with a 20-second limit through the long client.
        var (body, ct2, boundary) = await SendForBytesAsync(HttpMethod.Get, path, null, ct, TimeSpan.FromSeconds(20));
        // A reply that is itself a JPEG is returned directly; otherwise the first JPEG part of a
        // multipart reply is returned.
        if (IsJpeg(body)) return body;
        if (ct2?.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) == true)
            foreach (var (_, part) in SplitMultipart(body, boundary))
                if (IsJpeg(part)) return part;
        // Anything else means the address held no picture.
        throw new DeviceException(DeviceErrorKind.BadResponse, "The terminal reported a face picture that isn't there.");
    }

    /// <summary>
    /// Requires more than 4 bytes and the FF D8 start-of-image marker.
    /// </summary>
    private static bool IsJpeg(byte[] b) => b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8;

    /// <summary>
    /// Waits up to a minute for a card to be presented at the terminal and returns its number.
    /// </summary>
    public async Task<string> CaptureCardAsync(CancellationToken ct)
    {
        // One minute for the whole capture, including the fallback request.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(CaptureWait);
        string text;
        try
        {
            try
            {
                // GET is tried first; a NotSupported answer switches to a POST that sets
                // cardReadStatus to 1.
                var res = await SendForBytesAsync(HttpMethod.Get, "ISAPI/AccessControl/CardReaderCtrl/2", null, wait.Token, CaptureWait);
                text = DecodeText(res.Body);
            }
            catch (DeviceException ex) when (ex.Kind == DeviceErrorKind.NotSupported)
            {
                var res = await SendForBytesAsync(HttpMethod.Post, "ISAPI/AccessControl/CardReaderCtrl/2", new StringContent("""{"CardReaderCtrl":{"cardReadStatus":1}}""", Encoding.UTF8, "application/json"), wait.Token, CaptureWait);
                text = DecodeText(res.Body);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Our own minute elapsed; a cancellation by the caller propagates.
            throw new DeviceException(DeviceErrorKind.Rejected, "The terminal waited a minute without anyone tapping a card.");
        }
        // The number is searched in three JSON shapes and then in XML; each lookup returns null
        // when its parser or field fails.
        var data = ParseJson(text);
        var card = Nz(data?["CardReaderCtrl"]?["cardNo"]?.ToString())
                   ?? Nz(data?["cardInfo"]?["cardNo"]?.ToString())
                   ?? Nz(data?["cardNo"]?.ToString())
                   ?? XmlValue(ParseXml(text), "cardNo");
        // A reply that parses but carries no number becomes a Rejected.
        return card ?? throw new DeviceException(DeviceErrorKind.Rejected, "The terminal reported a card but no card number.");
    }

    // ---------------------------------------------------------------
    // Shared pieces
    // ---------------------------------------------------------------

    private static MultipartFormDataContent HikvisionForm(params (string Field, string? FileName, string Mime, byte[] Bytes)[] parts)
    {
        // "MIME_boundary" plus 16 hex characters of a fresh GUID, so the marker is unlikely to
        // occur inside the JPEG bytes.
        var boundary = "MIME_boundary" + Guid.NewGuid().ToString("N")[..16];
        var form = new MultipartFormDataContent(boundary);
        foreach (var (field, fileName, mime, bytes) in parts)
        {
            var part = new ByteArrayContent(bytes);
            part.Headers.ContentType = new MediaTypeHeaderValue(mime);
            // Field and file names are quoted explicitly; file parts carry a file name and
            // descriptor parts do not.
            part.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = $"\"{field}\"", FileName = fileName is null ? null : $"\"{fileName}\"" };
            form.Add(part);
        }
        // The content type is replaced with multipart/mixed while keeping the same boundary the
        // form writes between parts.
        form.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/mixed; boundary=" + boundary);
        return form;
    }

    /// <summary>
    /// True when the sub-code contains any of four bad-format markers, ignoring case; a null
    /// sub-code is false.
    /// </summary>
    private static bool IsBadContent(string? sub) => sub is not null &&
        (sub.Contains("badJsonFormat", StringComparison.OrdinalIgnoreCase) ||
         sub.Contains("badXmlFormat", StringComparison.OrdinalIgnoreCase) ||
         sub.Contains("badParameters", StringComparison.OrdinalIgnoreCase) ||
         sub.Contains("badJsonContent", StringComparison.OrdinalIgnoreCase));

    /// <summary>Splits a buffered multipart body into its parts, each with its own Content-Type.</summary>
    private static List<(string? ContentType, byte[] Body)> SplitMultipart(byte[] data, string? boundary)
    {
        // Parts are returned in body order, each with the Content-Type from its own headers, or
        // null when it has none.
        var parts = new List<(string? ContentType, byte[] Body)>();
        // With no boundary given, the body must start with "--"; e.g. a first line "--abc\r\n" has
        // eol 6 and yields the boundary "abc".
        if (string.IsNullOrEmpty(boundary))
        {
            // No boundary in the header: take it from the body's first line.
            var eol = Array.IndexOf(data, (byte)'\n');
            // Without a leading "--" or with fewer than 3 bytes before the first newline, no parts
            // are returned.
            if (eol < 3 || data[0] != '-' || data[1] != '-') return parts;
            boundary = Encoding.ASCII.GetString(data, 2, eol - 2).TrimEnd('\r');
        }
        var marker = Encoding.ASCII.GetBytes("--" + boundary);
        ReadOnlySpan<byte> span = data;
        var at = span.IndexOf(marker);
        while (at >= 0)
        {
            var start = at + marker.Length;
            // Two dashes right after the marker form the closing delimiter, which ends parsing.
            if (start + 1 < data.Length && data[start] == '-' && data[start + 1] == '-') break;   // closing delimiter
            var rel = span[start..].IndexOf(marker);
            // A part with no marker after it runs to the end of the data.
            var end = rel < 0 ? data.Length : start + rel;
            var chunk = span[start..end];
            // Headers end at the first blank line, CRLF CRLF or bare LF LF; a part without one is
            // skipped.
            var split = chunk.IndexOf("\r\n\r\n"u8);
            var gap = 4;
            if (split < 0)
            {
                split = chunk.IndexOf("\n\n"u8);
                gap = 2;
            }
            if (split >= 0)
            {
                var head = Encoding.UTF8.GetString(chunk[..split]);
                var body = chunk[(split + gap)..];
                // The line break before the next marker belongs to the delimiter, so one trailing
                // CRLF or LF is removed from the body.
                if (body.EndsWith("\r\n"u8)) body = body[..^2];
                else if (body.EndsWith("\n"u8)) body = body[..^1];
                string? type = null;
                // Header lines are split on LF, and the value of the last Content-Type line seen
                // is kept, trimmed.
                foreach (var line in head.Split('\n'))
                {
                    var colon = line.IndexOf(':');
                    if (colon > 0 && line[..colon].Trim().Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        type = line[(colon + 1)..].Trim();
                }
                parts.Add((type, body.ToArray()));
            }
            // Stops after the final part; otherwise the search resumes at the next marker.
            if (rel < 0) break;
            at = end;
        }
        return parts;
    }

    /// <summary>The terminal's name limit in UTF-8 bytes, asked once and remembered; 32 when it won't say.</summary>
    private async Task<int> NameMaxBytesAsync(CancellationToken ct)
    {
        // A cached value is returned without asking the device again.
        if (_nameMaxBytes is { } known) return known;
        // 32 bytes is used whenever the device won't answer or answers out of range.
        var max = 32;
        try
        {
            var reported = TryInt(ParseJson(await SendAsync(HttpMethod.Get, "ISAPI/AccessControl/UserInfo/capabilities?format=json", null, ct))?["UserInfo"]?["name"]?["maxLen"]);
            // Only 16–256 is accepted: a reported 64 is used, while 8 or 1000 leave 32.
            if (reported is >= 16 and <= 256) max = reported.Value;
        }
        catch (DeviceException ex) when (!ex.BlocksCredentials) { }
        _nameMaxBytes = max;
        return max;
    }

    /// <summary>
    /// Serialized with default System.Text.Json options, so property names go out exactly as
    /// written, with content type application/json; charset=utf-8.
    /// </summary>
    private Task<string> SendJsonAsync(HttpMethod method, string path, object body, CancellationToken ct) =>
        SendAsync(method, path,
            new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body)) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" } } }, ct);

    private async Task<string> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken ct, TimeSpan? timeout = null)
    {
        // The body is held in memory before the request is built.
        if (content is not null) await content.LoadIntoBufferAsync(ct);

        using var req = new HttpRequestMessage(method, path) { Content = content };
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A timeout is armed only when one is given, and it also switches the request to the long
        // client.
        if (timeout is not null) limit.CancelAfter(timeout.Value);
        HttpResponseMessage res;
        try
        {
            // Without a timeout, the 25-second default client applies.
            res = timeout is null
                ? await _http.SendAsync(req, ct)
                : await LongClient().SendAsync(req, limit.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && timeout is null)
        {
            // Catches only the default client's own timeout; with an explicit timeout, the
            // cancellation propagates for the caller to map.
            throw Unreachable("the device didn't answer in time");
        }
        catch (HttpRequestException e)
        {
            throw Unreachable(e.Message, e);
        }
        // The response is disposed when the method returns or throws.
        using var _dispose = res;
        // The body is read best-effort; a broken read gives "" and the status code alone then
        // decides.
        var text = await SafeReadAsync(res, ct);
        // ThrowIfFailed judges HTTP status and device status body together; only text that passes
        // is returned.
        ThrowIfFailed((int)res.StatusCode, res.IsSuccessStatusCode, text, path);
        return text;
    }

    /// <summary>Third exchange shape: callers that must SEE the Content-Type (multipart sniffing) or hand over raw bytes.</summary>
    private async Task<(byte[] Body, string? ContentType, string? Boundary)> SendForBytesAsync(HttpMethod method, string path, HttpContent? content, CancellationToken ct, TimeSpan timeout)
    {
        if (content is not null) await content.LoadIntoBufferAsync(ct);
        using var req = new HttpRequestMessage(method, path) { Content = content };
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        HttpResponseMessage res;
        // Always the long client, with the caller-supplied timeout as the only limit.
        try { res = await LongClient().SendAsync(req, limit.Token); }
        catch (HttpRequestException e) { throw Unreachable(e.Message, e); }
        using var _d = res;
        byte[] body;
        // A failed body read leaves an empty body so the status check still runs.
        try { body = await res.Content.ReadAsByteArrayAsync(limit.Token); }
        catch (Exception e) when (e is IOException or HttpRequestException) { body = []; }
        var ct2 = res.Content.Headers.ContentType;
        // Multipart and image bodies are never decoded as status text, so binary data can't be
        // mistaken for an error document.
        var noBody = ct2?.MediaType is { } m && (m.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) || m.StartsWith("image/", StringComparison.OrdinalIgnoreCase));
        ThrowIfFailed((int)res.StatusCode, res.IsSuccessStatusCode, noBody ? "" : DecodeText(body), path);
        var boundary = ct2?.Parameters.FirstOrDefault(p => p.Name.Equals("boundary", StringComparison.OrdinalIgnoreCase))?.Value?.Trim('"');
        // Returns the media type without its parameters, and the boundary separately.
        return (body, ct2?.MediaType, boundary);
    }

    /// <summary>
    /// One place interprets the device's failure shapes. statusCode 1 and 7 count as success.
    /// </summary>
    private static void ThrowIfFailed(int status, bool success, string text, string path)
    {
        // HTTP 401 always becomes an authentication error, whatever the body says.
        if (status == 401) throw AuthError(text);

        var (statusCode, sub, message) = ParseStatus(text);
        // NotSupported covers a 404, a sub-code from the not-supported list, or a 400/403 whose
        // body has statusCode 4 and no sub-code.
        var notSupported = status == 404 || IsNotSupported(sub) || (status is 400 or 403 && statusCode == 4 && sub is null);
        if (notSupported)
            throw new DeviceException(DeviceErrorKind.NotSupported,
                $"This device does not support {path.Split('?')[0]}.", sub);

        // A failure is an unsuccessful HTTP status, or a parsed statusCode other than 1 and 7;
        // e.g. HTTP 200 with statusCode 6 is rejected, while HTTP 200 with no parseable status
        // passes.
        if (!success || (statusCode is not null && statusCode is not 1 and not 7))
        {
            // Checked in order: statusCode 2 means busy, then a capacity sub-code, then a timeout
            // sub-code, then a generic refusal quoting the message, the sub-code or the HTTP
            // status.
            if (statusCode == 2) throw new DeviceException(DeviceErrorKind.Rejected, "The device is still carrying out a previous request — retry in a moment.", sub);
            if (IsFull(sub)) throw new DeviceException(DeviceErrorKind.Rejected, "The device has reached its credential capacity.", sub);
            if (sub is not null && sub.Contains("Timeout", StringComparison.OrdinalIgnoreCase))
                throw new DeviceException(DeviceErrorKind.Rejected, "The device gave up waiting for the enrollment device.", sub);
            throw new DeviceException(DeviceErrorKind.Rejected, $"The device refused the request ({message ?? sub ?? "HTTP " + status}).", sub);
        }
    }

    /// <summary>
    /// A leading byte-order mark is removed so later checks for '&lt;' or '{' see the real first
    /// character.
    /// </summary>
    private static string DecodeText(byte[] body) => Encoding.UTF8.GetString(body).TrimStart('\uFEFF');

    /// <summary>
    /// Created on first call and reused; it has no timeout of its own and shares the adapter's
    /// handler.
    /// </summary>
    private HttpClient LongClient() => _longClient ??= new HttpClient(_handler, disposeHandler: false)
    {
        BaseAddress = _base,
        Timeout = Timeout.InfiniteTimeSpan,
    };

    /// <summary>
    /// Returns "" when the body can't be read so error handling can still proceed on the status
    /// code.
    /// </summary>
    private static async Task<string> SafeReadAsync(HttpResponseMessage res, CancellationToken ct)
    {
        try { return await res.Content.ReadAsStringAsync(ct); }
        catch (Exception e) when (e is IOException or HttpRequestException) { return ""; }
    }

    /// <summary>
    /// Carries no device sub-code; the detail is appended to a fixed prefix.
    /// </summary>
    private static DeviceException Unreachable(string detail, Exception? inner = null) =>
        new(DeviceErrorKind.Unreachable, "Can't reach the device: " + detail, null, inner);

    private static DeviceException AuthError(string body)
    {
        // The 401 body is parsed as XML; a JSON or empty body leaves every lookup null and gives a
        // plain AuthFailed.
        var doc = ParseXml(body);
        var state = XmlValue(doc, "statusString");
        if (string.Equals(state, "Lock", StringComparison.OrdinalIgnoreCase) || string.Equals(state, "Locked", StringComparison.OrdinalIgnoreCase))
        {
            // LockTime in seconds becomes whole minutes, at least 1: 1800 gives 30 minutes and 45
            // gives 1; zero or missing gives "try again later".
            var secs = int.TryParse(XmlValue(doc, "LockTime"), out var s) ? s : 0;
            var wait = secs > 0 ? $"try again in about {Math.Max(1, secs / 60)} minute(s)" : "try again later";
            return new DeviceException(DeviceErrorKind.Locked, $"Too many failed sign-in attempts — the terminal has locked that account; {wait}. Check the stored device password.", "Locked");
        }
        // retryLoginTime, when present, is reported as the attempts left before lockout.
        var left = int.TryParse(XmlValue(doc, "retryLoginTime"), out var n) ? $" ({n} attempts left before lockout)" : "";
        return new DeviceException(DeviceErrorKind.AuthFailed,
            "The device rejected those credentials" + left + ". Set the same account and password the terminal itself uses.", "Unauthorized");
    }

    private static (int? Code, string? Sub, string? Message) ParseStatus(string text)
    {
        // Blank text, unparseable JSON, JSON without statusCode, or XML whose root isn't
        // ResponseStatus all give three nulls.
        if (string.IsNullOrWhiteSpace(text)) return (null, null, null);
        var t = text.TrimStart();

        if (t.StartsWith('{'))
        {
            var doc = ParseJson(t);
            if (doc is null) return (null, null, null);
            var code = TryInt(doc["statusCode"]);
            if (code is null) return (null, null, null);
            // For JSON, the message prefers statusString and falls back to errorMsg.
            return (code, Nz(doc["subStatusCode"]?.ToString()), Nz(doc["statusString"]?.ToString()) ?? Nz(doc["errorMsg"]?.ToString()));
        }
        if (t.StartsWith('<'))
        {
            var doc = ParseXml(t);
            if (doc?.Root?.Name.LocalName != "ResponseStatus") return (null, null, null);
            // For XML, the message comes from errorMsg only.
            return (int.TryParse(XmlValue(doc, "statusCode"), out var c) ? c : null, Nz(XmlValue(doc, "subStatusCode")), Nz(XmlValue(doc, "errorMsg")));
        }
        return (null, null, null);
    }

    private static string? ExtractSubStatus(string text) => ParseStatus(text).Sub;

    /// <summary>
    /// Exact matches only, ignoring case; a sub-code merely containing these words does not count.
    /// </summary>
    private static bool IsNotSupported(string? sub) => sub is not null &&
        (sub.Equals("methodNotAllowed", StringComparison.OrdinalIgnoreCase) ||
         sub.Equals("invalidOperation", StringComparison.OrdinalIgnoreCase) ||
         sub.Equals("notSupport", StringComparison.OrdinalIgnoreCase) ||
         sub.Equals("subpageNotAllowed", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Substring match, so any sub-code containing AlreadyExist counts, ignoring case.
    /// </summary>
    private static bool IsAlreadyExists(string? sub) => sub is not null && sub.Contains("AlreadyExist", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any sub-code containing NotExist or NotFound counts, ignoring case.
    /// </summary>
    private static bool IsNotFound(string? sub) => sub is not null &&
        (sub.Contains("NotExist", StringComparison.OrdinalIgnoreCase) || sub.Contains("NotFound", StringComparison.OrdinalIgnoreCase) ||
         sub.Equals("deviceUserNotExist", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A sub-code counts as full when it contains Full, or faceTemplate1CntInvalid, or both face
    /// and MaxRecord.
    /// </summary>
    private static bool IsFull(string? sub) => sub is not null &&
        (sub.Contains("Full", StringComparison.OrdinalIgnoreCase) ||
         sub.Contains("faceTemplate1CntInvalid", StringComparison.OrdinalIgnoreCase) ||
         sub.Contains("face", StringComparison.OrdinalIgnoreCase) && sub.Contains("MaxRecord", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The kind is reset to Unspecified because the DateTimeOffset constructor rejects a Utc or
    /// Local value whose offset doesn't match; e.g. 08:00 with +02:00 gives "…T08:00:00+02:00".
    /// </summary>
    private static string Iso(DateTime wall, TimeSpan offset) =>
        new DateTimeOffset(DateTime.SpecifyKind(wall, DateTimeKind.Unspecified), offset).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);

    // ---------------------------------------------------------------
    // Small parsers
    // ---------------------------------------------------------------

    [System.Text.RegularExpressions.GeneratedRegex(@"(Z|[+-]\d{2}:?\d{2})$")]
    private static partial System.Text.RegularExpressions.Regex OffsetSuffix();
    /// <summary>
    /// True when the trimmed text ends in Z or in a sign with two-digit hours and minutes, with or
    /// without a colon.
    /// </summary>
    private static bool HasOffset(string s) => OffsetSuffix().IsMatch(s.Trim());

    /// <summary>
    /// Any parse failure gives null, so callers test for null instead of catching.
    /// </summary>
    private static JsonNode? ParseJson(string s) { try { return JsonNode.Parse(s); } catch { return null; } }
    private static XDocument? ParseXml(string s) { try { return XDocument.Parse(s); } catch { return null; } }
    /// <summary>
    /// Finds the first element anywhere in the document with that local name, ignoring namespaces;
    /// blank values become null.
    /// </summary>
    private static string? XmlValue(XDocument? x, string local) => Nz(x?.Descendants().FirstOrDefault(e => e.Name.LocalName == local)?.Value);

    /// <summary>
    /// A lone object is copied by re-parsing before being wrapped, because a JsonNode that already
    /// has a parent cannot be added to another array.
    /// </summary>
    private static IEnumerable<JsonNode?> AsList(JsonNode? n) => n switch
    {
        JsonArray a => a,
        JsonObject o => new JsonArray { JsonNode.Parse(o.ToJsonString()) },
        _ => new JsonArray(),
    };

    /// <summary>A terminal often emits numbers as quoted strings; this accepts both.</summary>
    private static int? TryInt(JsonNode? n)
    {
        // Anything but a JSON value, such as an object, an array or null, gives null.
        if (n is not JsonValue v) return null;
        if (v.TryGetValue<int>(out var i)) return i;
        // Covers a value held as long; one outside the int range, e.g. 3000000000, falls through
        // to the string parse, which fails and gives null.
        if (v.TryGetValue<long>(out var l) && l is >= int.MinValue and <= int.MaxValue) return (int)l;
        // Handles quoted numbers, e.g. "42" becomes 42.
        return int.TryParse(v.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : null;
    }

    private static long? TryLong(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        // A quoted number is parsed from its text as the fallback.
        if (v.TryGetValue<long>(out var l)) return l;
        return long.TryParse(v.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : null;
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null; anything else is returned trimmed.
    /// </summary>
    private static string? Nz(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    /// <summary>
    /// Cuts by UTF-16 characters, not bytes; null stays null.
    /// </summary>
    private static string? Clip(string? s, int max) => s is null ? null : s.Length <= max ? s : s[..max];
    private static string? JoinFirmware(string? v, string? d) => v is null ? null : d is null ? v : $"{v} ({d})";

    /// <summary>
    /// Trims the name to the terminal's UTF-8 byte limit without cutting a character in half.
    /// </summary>
    private static string ClipBytes(string? s, int maxBytes)
    {
        // Null becomes an empty name, and the name is trimmed before measuring.
        s = (s ?? "").Trim();
        if (Encoding.UTF8.GetByteCount(s) <= maxBytes) return s;
        var sb = new StringBuilder();
        var used = 0;
        // Whole runes are taken until the next would pass the limit; e.g. "ééé" at 5 bytes keeps
        // "éé" (4 bytes), since a third é would make 6.
        foreach (var rune in s.EnumerateRunes())
        {
            var len = rune.Utf8SequenceLength;
            if (used + len > maxBytes) break;
            sb.Append(rune.ToString());
            used += len;
        }
        // Trailing spaces left by the cut are removed, which can make the result shorter than the
        // limit.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// One poll's outcome: the picture bytes, progress, picture address, whether the device ended
    /// the capture, and its reported error.
    /// </summary>
    private sealed record FaceCapture(byte[]? Jpeg, int Progress, string? Url, bool Over, string? Error);
}
