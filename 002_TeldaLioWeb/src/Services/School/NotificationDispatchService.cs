/*
 * Sends one message by email, SMS or WhatsApp through whichever provider the
 * `notification_settings` rows select, and records each attempt as a row in the `notification`
 * table. SendAsync is the single entry point: it reads all settings, normalizes phone recipients,
 * inserts a "queued" log row, dispatches by channel to a provider method, then updates that row to
 * "sent" or "failed" with the error text and any provider message id. Each provider method returns
 * an (ok, error, providerRef) tuple rather than throwing for rejected requests. BulkSendAsync
 * repeats SendAsync with a pause between sends, and GetLogAsync pages back through the stored log
 * rows.
 */
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using MailKit.Security;
using MimeKit;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.School
{
    /// <summary>
    /// Sends communications via Email (SMTP/SendGrid), SMS (SMSPortal/Twilio/Vonage),
    /// or WhatsApp and logs every message to the `notification` table.
    /// All provider config is read from `notification_settings`.
    /// </summary>
    public sealed class NotificationDispatchService
    {
        /// <summary>
        /// Channel names matched by SendAsync and stored in the log's channel column; SendAsync
        /// compares against the same literals, so a renamed value must change there too.
        /// </summary>
        public const string ChannelEmail = "email";
        public const string ChannelSms = "sms";
        public const string ChannelWhatsApp = "whatsapp";

        /// <summary>
        /// Every method opens its own short-lived connection from this factory, so no connection or
        /// transaction is shared between calls.
        /// </summary>
        private readonly MelroliaConnectionFactory _db;
        private readonly ILogger<NotificationDispatchService> _log;

        public NotificationDispatchService(MelroliaConnectionFactory db, ILogger<NotificationDispatchService> log)
        { _db = db; _log = log; }

        // ---- Settings ----
        public async Task<Dictionary<string, string?>> GetSettingsAsync()
        {
            await using var conn = _db.CreateConnection(); await conn.OpenAsync();
            await using var cmd = conn.CreateCommand(); cmd.CommandText = "SELECT setting_key, setting_value FROM notification_settings";
            var dict = new Dictionary<string, string?>();
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) dict[r.Text("setting_key")] = r.IsDBNull(r.GetOrdinal("setting_value")) ? null : r.Text("setting_value");
            return dict;
        }

        /// <summary>
        /// Upserts each given key inside one transaction, so either all keys are written or none
        /// are. Keys not in the dictionary keep their stored values. A null value is written as SQL
        /// NULL rather than deleting the row.
        /// </summary>
        public async Task SaveSettingsAsync(Dictionary<string, string?> settings)
        {
            await using var conn = _db.CreateConnection(); await conn.OpenAsync();
            await using var tx = await conn.BeginTransactionAsync();
            foreach (var (k, v) in settings)
            {
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // The upsert relies on setting_key carrying a unique key, so a second save of the
                // same key updates the row instead of adding one.
                cmd.CommandText = "INSERT INTO notification_settings (setting_key, setting_value) VALUES (@k, @v) ON DUPLICATE KEY UPDATE setting_value = @v;";
                cmd.Parameters.AddWithValue("@k", k);
                cmd.Parameters.AddWithValue("@v", v ?? (object)DBNull.Value);
                await cmd.ExecuteNonQueryAsync();
            }
            // If any insert throws before this commit, the transaction is disposed uncommitted and
            // none of the earlier keys in this call are kept.
            await tx.CommitAsync();
        }

        /// <summary>
        /// Normalize a raw phone number for Iraqi SMS providers.
        /// Accepts Arabic-Indic digits, spaces, dashes, parens, and Western digits.
        /// Converts "0770..." → "964770...", "+964..." → "964...".
        /// Returns a validated string of digits, or null if unsalvageable.
        /// </summary>
        internal static string? NormalizePhone(string? raw, string defaultCountry = "964")
        {
            // Worked trace: "0770 123 4567" gives digits "07701234567". That does not start with
            // "00" or "964", so the leading 0 is replaced to give "9647701234567". The part after
            // 964 is "7701234567", which is 10 digits, so it passes.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // 1. Keep only digits, converting Arabic-Indic / Eastern-Arabic digits to ASCII
            var sb = new StringBuilder();
            foreach (var c in raw)
            {
                // char.IsDigit is true for any Unicode decimal digit, including the Arabic-Indic
                // ranges, and GetNumericValue turns each into its 0-9 value. Every other
                // character, such as '+', spaces or dashes, is dropped.
                if (char.IsDigit(c)) sb.Append(char.GetNumericValue(c).ToString("0"));
                else if (c is >= '\u0660' and <= '\u0669') sb.Append((char)(c - '\u0660' + '0'));
                else if (c is >= '\u06F0' and <= '\u06F9') sb.Append((char)(c - '\u06F0' + '0'));
            }
            var digits = sb.ToString();
            // Input with no digits at all, e.g. "---", is rejected here.
            if (digits.Length == 0) return null;
            // 2. Strip an international call prefix
            if (digits.StartsWith("00", StringComparison.Ordinal)) digits = digits[2..];
            else if (!digits.StartsWith(defaultCountry, StringComparison.Ordinal))
            {
                // 3. Local number: replace the leading 0 or prepend the default country code
                if (digits.StartsWith("0", StringComparison.Ordinal)) digits = defaultCountry + digits[1..];
                else if (digits.Length == 10 && digits.StartsWith("7", StringComparison.Ordinal)) digits = defaultCountry + digits;
            }
            // 4. Validate the part after the Iraq prefix, or the whole number otherwise
            if (digits.StartsWith("964", StringComparison.Ordinal))
            {
                // The prefix check below uses the literal "964", not defaultCountry. A different
                // default country is therefore only validated by the general 7-15 digit rule.
                var mobile = digits[3..];
                // This handles a trunk 0 kept after the country code, e.g. "+964 0770 123 4567",
                // which becomes "96407701234567". Here mobile is "07701234567" (11 digits), which
                // is trimmed to "7701234567", and the result is "9647701234567".
                if (mobile.Length == 11 && mobile.StartsWith("07", StringComparison.Ordinal))
                {
                    mobile = mobile[1..]; // strip spurious 0
                    digits = "964" + mobile;
                }
                // After the 964 prefix, 7 to 10 digits are required. A longer remainder, for
                // example one with a stray extra digit, returns null.
                if (!System.Text.RegularExpressions.Regex.IsMatch(mobile, @"^[0-9]{7,10}$")) return null;
                return digits;
            }
            // Numbers outside 964 are accepted when they are 7 to 15 digits in total. For example,
            // "0044 20 7946 0000" loses its 00 and becomes "442079460000".
            if (!System.Text.RegularExpressions.Regex.IsMatch(digits, @"^[0-9]{7,15}$")) return null;
            return digits;
        }

        // ---- Main send ----
        public async Task<(bool ok, string? error, string? providerRef)> SendAsync(SendRequest req)
        {
            // Settings are reloaded from the database on every send, so saved changes apply to the
            // next message without a restart.
            var s = await GetSettingsAsync();

            // Normalize phone for SMS/WhatsApp channels before logging or sending.
            if (req.Channel == "sms" || req.Channel == "whatsapp")
            {
                // Only SMS and WhatsApp recipients are normalized; email addresses pass through
                // unchanged.
                var normalized = NormalizePhone(req.Recipient);
                if (normalized == null)
                {
                    // A rejected number still gets a log row, inserted as queued and then marked
                    // failed with "invalid_phone", so every attempt is visible in the log. No
                    // provider is called.
                    var logId = await InsertLogAsync(req, status: "queued");
                    await UpdateLogAsync(logId, status: "failed", error: "invalid_phone", pref: null);
                    return (false, "invalid_phone", null);
                }
                // The rest of the send, including the log row, uses the normalized digits, not the
                // raw input.
                req = req with { Recipient = normalized };
            }

            // The log row is written before the provider call, so a send that crashes midway still
            // leaves a row. Exceptions from this insert, or from loading settings above, are
            // outside the try block and reach the caller.
            var logId2 = await InsertLogAsync(req, status: "queued");
            try
            {
                // The channel switch is case-sensitive. Any other value, including "Email", is
                // logged as failed with an "Unknown channel" message.
                var result = req.Channel switch
                {
                    "email"    => await SendEmailAsync(req, s),
                    "sms"      => await SendSmsAsync(req, s),
                    "whatsapp" => await SendWhatsAppAsync(req, s),
                    _          => (ok: false, error: "Unknown channel: " + req.Channel, providerRef: null),
                };
                // Provider rejections and successes are both recorded. Only a successful send
                // carries a providerRef, and some providers never return one.
                await UpdateLogAsync(logId2, result.ok ? "sent" : "failed", result.error, result.providerRef);
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions from a provider call, such as timeouts, JSON parse errors or a bad
                // port number, are turned into a failed result with the exception message. They
                // are not rethrown.
                await UpdateLogAsync(logId2, "failed", ex.Message, null);
                _log.LogError(ex, "Notification send failed");
                return (false, ex.Message, null);
            }
        }

        /// <summary>
        /// Sends the requests one after another and returns how many succeeded. A failed result
        /// does not stop the loop, but an exception escaping SendAsync does.
        /// </summary>
        public async Task<int> BulkSendAsync(IReadOnlyList<SendRequest> requests)
        {
            int sent = 0;
            foreach (var r in requests)
            {
                var (ok, _, _) = await SendAsync(r);
                if (ok) sent++;
                // The pause also runs after the last request, so 10 requests take at least one
                // second beyond the send time.
                await Task.Delay(100); // rate-limit
            }
            return sent;
        }

        // ---- Email via SMTP or SendGrid ----
        private async Task<(bool ok, string? error, string? providerRef)> SendEmailAsync(SendRequest req, Dictionary<string, string?> s)
        {
            // Provider names are matched case-sensitively. A missing key means "none", but a key
            // stored as NULL reaches the final unsupported-provider branch.
            var provider = s.GetValueOrDefault("email_provider", "none");
            if (provider == "none") return (false, "Email provider not configured", null);
            if (provider == "smtp")
            {
                var host       = s.GetValueOrDefault("smtp_host", "");
                // A stored NULL port falls back to 587. Non-numeric text makes int.Parse throw,
                // which SendAsync's catch records as a failed send.
                var port       = int.Parse(s.GetValueOrDefault("smtp_port", "587") ?? "587");
                var user       = s.GetValueOrDefault("smtp_user", "");
                var pass       = s.GetValueOrDefault("smtp_pass", "");
                // The sender address defaults to the SMTP user only when smtp_from_email is absent
                // entirely.
                var fromEmail  = s.GetValueOrDefault("smtp_from_email", user);
                var fromName   = s.GetValueOrDefault("smtp_from_name", "TeldaLio");
                // The server certificate is checked as before, by its chain and name, with no
                // revocation lookup.
                using var client = new MailKit.Net.Smtp.SmtpClient { CheckCertificateRevocation = false };
                using var msg = new MailMessage { From = new MailAddress(fromEmail!, fromName) };
                // MailAddressCollection.Add parses the recipient and throws on a malformed
                // address, which ends up as a failed log row.
                msg.To.Add(req.Recipient);
                msg.Subject            = req.Subject ?? "TeldaLio";
                msg.Body               = req.Body;
                // The body is sent as HTML when its first non-blank character is '<'; otherwise it
                // is sent as plain text.
                msg.IsBodyHtml         = req.Body.TrimStart().StartsWith('<');
                msg.BodyEncoding       = Encoding.UTF8;
                // Port 465 speaks TLS from the first byte and 587 upgrades with STARTTLS; any other
                // port stays plain. The credentials go only to a server that offers AUTH.
                await client.ConnectAsync(host!, port, port == 465 ? SecureSocketOptions.SslOnConnect
                    : port == 587 ? SecureSocketOptions.StartTls : SecureSocketOptions.None);
                // Authentication is skipped when the server does not advertise AUTH, so a relay
                // without authentication works with empty credentials.
                if (client.Capabilities.HasFlag(MailKit.Net.Smtp.SmtpCapabilities.Authentication)) await client.AuthenticateAsync(user!, pass!);
                // The message is built as a System.Net.Mail object and converted to MimeKit's
                // type, because the MailKit client sends only MimeMessage.
                await client.SendAsync(MimeMessage.CreateFromMailMessage(msg));
                await client.DisconnectAsync(true);
                return (true, null, null);
            }
            else if (provider == "sendgrid")
            {
                var apiKey = s.GetValueOrDefault("sendgrid_api_key", "");
                // SendGrid reuses the same from-address and name keys as SMTP.
                return await SendViaSendGridAsync(req, apiKey!, s);
            }
            return (false, "Unsupported email provider: " + provider, null);
        }

        /// <summary>
        /// SendGrid always receives the body as text/html, whatever its content. No provider
        /// reference is returned on success.
        /// </summary>
        private async Task<(bool ok, string? error, string? providerRef)> SendViaSendGridAsync(SendRequest req, string apiKey, Dictionary<string, string?> s)
        {
            var fromEmail = s.GetValueOrDefault("smtp_from_email", "");
            var fromName  = s.GetValueOrDefault("smtp_from_name", "TeldaLio");
            var payload = new
            {
                personalizations = new[] { new { to = new[] { new { email = req.Recipient } } } },
                from    = new { email = fromEmail, name = fromName },
                subject = req.Subject ?? "TeldaLio",
                content = new[] { new { type = "text/html", value = req.Body } },
            };
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Add("Authorization", "Bearer " + apiKey);
            var json = JsonSerializer.Serialize(payload);
            var resp = await http.PostAsync("https://api.sendgrid.com/v3/mail/send",
                new StringContent(json, Encoding.UTF8, "application/json"));
            if (resp.IsSuccessStatusCode) return (true, null, null);
            // On a non-success status, the raw response body becomes the error text stored in the
            // log.
            var err = await resp.Content.ReadAsStringAsync(); return (false, err, null);
        }

        // ---- SMS via SMSPortal, Twilio or Vonage ----
        private async Task<(bool ok, string? error, string? providerRef)> SendSmsAsync(SendRequest req, Dictionary<string, string?> s)
        {
            // Dispatch is by the sms_provider setting. Each provider method reads its own
            // credential keys from the same settings dictionary.
            var provider = s.GetValueOrDefault("sms_provider", "none");
            if (provider == "none") return (false, "SMS provider not configured", null);
            if (provider == "twilio") return await SendViaTwilioAsync(req, s);
            if (provider == "vonage") return await SendViaVonageAsync(req, s);
            if (provider == "smsportal")
            {
                // Unlike the other HTTP calls here, this one has a 10-second timeout; the others
                // keep HttpClient's default.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                var sender = s.GetValueOrDefault("smsportal_sender", "TeldaLio");
                // The recipient is sent as the normalized digit string, with no '+'.
                var payload = JsonSerializer.Serialize(new { number = req.Recipient, message = req.Body, senderId = sender });
                var resp = await http.PostAsync("https://api.smsportal.com/2.0/bulksms",
                    new StringContent(payload, Encoding.UTF8, "application/json"));
                if (resp.IsSuccessStatusCode) return (true, null, null);
                var err = await resp.Content.ReadAsStringAsync(); return (false, err, null);
            }
            return (false, "Unsupported SMS provider: " + provider, null);
        }

        /// <summary>
        /// Twilio is sent form-encoded with Basic auth built from "sid:token". On success, the
        /// returned message "sid" is kept as the provider reference.
        /// </summary>
        private async Task<(bool ok, string? error, string? providerRef)> SendViaTwilioAsync(SendRequest req, Dictionary<string, string?> s)
        {
            var sid   = s.GetValueOrDefault("sendgrid_api_key", "");
            var token = s.GetValueOrDefault("twilio_auth_token", "");
            var from  = s.GetValueOrDefault("smsportal_sender", "");
            // The account id is inserted into the URL path as stored, without escaping.
            var url   = $"https://api.twilio.com/2010-04-01/Accounts/{sid}/Messages.json";
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(sid + ":" + token)));
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["To"]   = req.Recipient,
                ["From"] = from!,
                ["Body"] = req.Body,
            });
            var resp = await http.PostAsync(url, form);
            var json = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
            {
                // A success body that is not valid JSON throws here, and SendAsync records it as a
                // failed send.
                var doc = JsonDocument.Parse(json);
                var sid2 = doc.RootElement.TryGetProperty("sid", out var ss) ? ss.GetString() : null;
                return (true, null, sid2);
            }
            return (false, json, null);
        }

        /// <summary>
        /// Vonage answers HTTP 200 even when a message is refused. The outcome is read from
        /// messages[0].status instead, where "0" means accepted and any other code is reported as
        /// "Vonage error" followed by that code.
        /// </summary>
        private async Task<(bool ok, string? error, string? providerRef)> SendViaVonageAsync(SendRequest req, Dictionary<string, string?> s)
        {
            var apiKey    = s.GetValueOrDefault("sendgrid_api_key", "");
            var apiSecret = s.GetValueOrDefault("twilio_auth_token", "");
            var from      = s.GetValueOrDefault("smsportal_sender", "TeldaLio");
            using var http = new HttpClient();
            var payload = JsonSerializer.Serialize(new
            {
                api_key    = apiKey,
                api_secret = apiSecret,
                from,
                to      = req.Recipient.TrimStart('+'),
                text    = req.Body,
            });
            var resp = await http.PostAsync(
                "https://rest.nexmo.com/sms/json",
                new StringContent(payload, Encoding.UTF8, "application/json"));
            var json = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode) return (false, json, null);
            var doc = JsonDocument.Parse(json);
            // Only the first message entry is checked. A reply without "messages" or "status"
            // throws, and the send is logged as failed with the exception text.
            var msgs = doc.RootElement.GetProperty("messages");
            var msg0 = msgs[0];
            var sid = msg0.TryGetProperty("message-id", out var mid) ? mid.GetString() : null;
            var status = msg0.GetProperty("status").GetString();
            return status == "0" ? (true, null, sid) : (false, "Vonage error " + status, null);
        }

        // ---- WhatsApp via UltraMsg, Twilio or a gateway ----
        private async Task<(bool ok, string? error, string? providerRef)> SendWhatsAppAsync(SendRequest req, Dictionary<string, string?> s)
        {
            // Three WhatsApp gateways are supported, chosen by whatsapp_provider. Any other name
            // returns an unsupported-provider failure.
            var provider = s.GetValueOrDefault("whatsapp_provider", "none");
            if (provider == "none") return (false, "WhatsApp provider not configured", null);
            if (provider == "ultramsg")
            {
                var instanceId = s.GetValueOrDefault("wa_twilio_account_sid", "");
                var token      = s.GetValueOrDefault("wa_twilio_auth_token", "");
                var url        = "https://api.ultramsg.com/" + instanceId + "/messages/chat";
                // UltraMsg is given a 15-second timeout and form-encoded fields, with the token
                // sent in the form body rather than a header.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["token"] = token!,
                    ["to"]    = req.Recipient,
                    ["body"]  = req.Body,
                });
                var resp = await http.PostAsync(url, form);
                var json = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode) return (false, json, null);
                var doc  = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Success: { "sent": "true", "id": "..." }
                if (root.TryGetProperty("sent", out var sentEl) && sentEl.GetString() == "true")
                {
                    var msgId = root.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                    return (true, null, msgId);
                }
                return (false, json, null);
            }
            else if (provider == "twilio")
            {
                var sid        = s.GetValueOrDefault("wa_twilio_account_sid", "");
                var token      = s.GetValueOrDefault("wa_twilio_auth_token", "");
                var from       = s.GetValueOrDefault("wa_twilio_from", "");
                var url        = $"https://api.twilio.com/2010-04-01/Accounts/{sid}/Messages.json";
                using var http = new HttpClient();
                http.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(sid + ":" + token)));
                // Twilio's WhatsApp API needs the "whatsapp:" scheme on both numbers. It is added
                // only when missing, so values that already include it are not doubled.
                var recipTrunc = req.Recipient.StartsWith("whatsapp:") ? req.Recipient : "whatsapp:" + req.Recipient;
                // A stored NULL for wa_twilio_from throws at this dereference, and the send is
                // logged as failed.
                var fromTrunc  = from!.StartsWith("whatsapp:")          ? from           : "whatsapp:" + from;
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["To"]   = recipTrunc,
                    ["From"] = fromTrunc,
                    ["Body"] = req.Body,
                });
                var resp = await http.PostAsync(url, form);
                var json = await resp.Content.ReadAsStringAsync();
                if (resp.IsSuccessStatusCode)
                {
                    var doc = JsonDocument.Parse(json);
                    var sid2 = doc.RootElement.TryGetProperty("sid", out var ss) ? ss.GetString() : null;
                    return (true, null, sid2);
                }
                return (false, json, null);
            }
            else if (provider == "clickmebd")
            {
                var apiKey     = s.GetValueOrDefault("wa_twilio_auth_token", "");
                var instanceId = s.GetValueOrDefault("wa_twilio_account_sid", "");
                var host       = s.GetValueOrDefault("whatsapp_api_host", "");
                // With no host configured, the gateway address falls back to localhost on port
                // 3000.
                if (string.IsNullOrWhiteSpace(host)) host = "localhost:3000";
                if (!host.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) host = "http://" + host;
                var url = $"{host}/{instanceId}/send";
                var payload = JsonSerializer.Serialize(new
                {
                    product     = "wa",
                    phoneNumber = req.Recipient.TrimStart('+'),
                    type        = "text",
                    message     = new { text = req.Body },
                });
                using var http = new HttpClient();
                http.DefaultRequestHeaders.Add("Authorization", "Bearer " + apiKey);
                var resp = await http.PostAsync(url,
                    new StringContent(payload, Encoding.UTF8, "application/json"));
                var json = await resp.Content.ReadAsStringAsync();
                if (resp.IsSuccessStatusCode)
                {
                    var doc = JsonDocument.Parse(json);
                    // The provider reference is taken from messages[0].id. A missing or empty
                    // "messages" array still counts as success, with a null reference.
                    var msgId = doc.RootElement.TryGetProperty("messages", out var msgs) && msgs.GetArrayLength() > 0
                        ? msgs[0].TryGetProperty("id", out var idEl) ? idEl.GetString() : null
                        : null;
                    return (true, null, msgId);
                }
                return (false, json, null);
            }
            return (false, "Unsupported WhatsApp provider: " + provider, null);
        }

        // ---- Log helpers ----
        private async Task<int> InsertLogAsync(SendRequest req, string status)
        {
            await using var conn = _db.CreateConnection(); await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO notification (channel, recipient, student_id, subject, body, status, trigger_type, created_by)
                VALUES (@ch, @rec, @sid, @sub, @body, @status, @trg, @by);
            """;
            cmd.Parameters.AddWithValue("@ch",     req.Channel);
            cmd.Parameters.AddWithValue("@rec",    req.Recipient);
            // Optional fields are written as SQL NULL when absent.
            cmd.Parameters.AddWithValue("@sid",    (object?)req.StudentID ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@sub",    req.Subject ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@body",   req.Body);
            cmd.Parameters.AddWithValue("@status", status);
            cmd.Parameters.AddWithValue("@trg",    req.TriggerType ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@by",     (object?)req.CreatedBy ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
            // LAST_INSERT_ID is scoped to the connection, so it has to run on this same connection
            // right after the insert. Running it on a fresh connection would not return this row's
            // id.
            await using var idCmd = conn.CreateCommand(); idCmd.CommandText = "SELECT LAST_INSERT_ID();";
            var id = await idCmd.ExecuteScalarAsync();
            // The scalar comes back as an unsigned 64-bit value. Convert.ToInt32 throws if the id
            // ever exceeds int range.
            return Convert.ToInt32(id);
        }

        /// <summary>
        /// Overwrites the status, error and provider reference of one log row. Null error or
        /// reference values clear those columns.
        /// </summary>
        private async Task UpdateLogAsync(int logId, string status, string? error, string? pref)
        {
            await using var conn = _db.CreateConnection(); await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE notification SET status=@status, error_message=@e, provider_ref=@p WHERE id=@id";
            cmd.Parameters.AddWithValue("@status", status);
            cmd.Parameters.AddWithValue("@e",  error ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@p",  pref  ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@id", logId);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns one page of non-deleted log rows, newest first, filtered by whichever arguments
        /// are given.
        /// </summary>
        public async Task<IReadOnlyList<NotificationLogRow>> GetLogAsync(string? channel, string? status, int? studentId, int page = 1, int size = 50, string? triggerType = null)
        {
            // Out-of-range paging is clamped instead of rejected. For example, page 0 becomes 1,
            // size 500 becomes 200, and size 0 becomes 1.
            page = Math.Max(1, page);
            size = Math.Clamp(size, 1, 200);
            await using var conn = _db.CreateConnection(); await conn.OpenAsync();
            // Each filter adds a placeholder clause here and its value further down. Both steps
            // use the same condition, so the two must be kept in step or the query will have an
            // unbound parameter.
            var where = new List<string> { "n.deleted_at IS NULL" };
            if (!string.IsNullOrWhiteSpace(channel))    where.Add("n.channel = @ch");
            if (!string.IsNullOrWhiteSpace(status))     where.Add("n.status = @status");
            if (studentId.HasValue)                      where.Add("n.student_id = @sid");
            if (!string.IsNullOrWhiteSpace(triggerType)) where.Add("n.trigger_type = @trg");
            await using var cmd = conn.CreateCommand();
            // The LEFT JOIN keeps rows that have no student or a missing student, giving a null
            // student_name.
            cmd.CommandText = "SELECT n.id, n.channel, n.recipient, n.student_id, s.full_name AS student_name, " +
                              "n.subject, n.body, n.status, n.error_message, n.provider_ref, DATE_FORMAT(n.sent_at,'%Y-%m-%d %H:%i') AS sent_at, n.trigger_type, DATE_FORMAT(n.created_at,'%Y-%m-%d %H:%i') AS created_at " +
                              "FROM notification n LEFT JOIN student s ON s.id = n.student_id " +
                              "WHERE " + string.Join(" AND ", where) + " ORDER BY n.created_at DESC LIMIT @lim OFFSET @off";
            if (!string.IsNullOrWhiteSpace(channel))    cmd.Parameters.AddWithValue("@ch", channel);
            if (!string.IsNullOrWhiteSpace(status))     cmd.Parameters.AddWithValue("@status", status);
            if (studentId.HasValue)                      cmd.Parameters.AddWithValue("@sid", studentId.Value);
            if (!string.IsNullOrWhiteSpace(triggerType)) cmd.Parameters.AddWithValue("@trg", triggerType);
            cmd.Parameters.AddWithValue("@lim", size);
            // Offset is (page - 1) * size; page 3 with size 50 skips 100 rows.
            cmd.Parameters.AddWithValue("@off", (page - 1) * size);
            var list = new List<NotificationLogRow>();
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(new NotificationLogRow(
                    r.Int("id"), r.Text("channel"), r.Text("recipient"),
                    r.IsDBNull(r.GetOrdinal("student_id")) ? null : r.Int("student_id"),
                    r.IsDBNull(r.GetOrdinal("subject")) ? null : r.Text("subject"),
                    r.Text("body"), r.Text("status"),
                    r.IsDBNull(r.GetOrdinal("error_message")) ? null : r.Text("error_message"),
                    r.IsDBNull(r.GetOrdinal("sent_at")) ? null : r.DateVal("sent_at").ToString("yyyy-MM-dd HH:mm"),
                    r.IsDBNull(r.GetOrdinal("trigger_type")) ? null : r.Text("trigger_type"),
                    r.DateVal("created_at").ToString("yyyy-MM-dd HH:mm"),
                    r.IsDBNull(r.GetOrdinal("student_name")) ? null : r.Text("student_name")));
            // An empty list means no rows matched or the page is past the end. It is never null.
            return list;
        }
    }
}
