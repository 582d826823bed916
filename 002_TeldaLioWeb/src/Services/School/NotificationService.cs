/*
 * Three immutable records carry notification data: a key/value setting, a logged notification row,
 * and a send request.
 */
using ClosedXML.Excel;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;
using System.Net.Mail;
using System.Net.Sockets;

namespace TeldaLio.Web.Services.School;

public sealed record NotificationSetting(string Key, string Value);
/// <summary>
/// StudentName defaults to null, so rows can be built without supplying it.
/// </summary>
public sealed record NotificationLogRow(
    int LogID, string Channel, string Recipient,
    int? StudentID, string? Subject, string Body,
    string Status, string? ErrorMessage, string? SentAt,
    string? TriggerType, string CreatedAt, string? StudentName = null);
public sealed record SendRequest(
    string Channel, string Recipient, int? StudentID,
    string? Subject, string Body, string TriggerType, int? CreatedBy);
