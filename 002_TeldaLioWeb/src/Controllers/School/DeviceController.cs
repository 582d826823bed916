/*
 * Request records for device endpoints: connection settings to test, a start date for importing
 * history, batches of staff ids, a card number, a finger index defaulting to 1, and whether to
 * save a captured face photo.
 */
namespace TeldaLio.Web.Controllers.School;

public sealed record TestDeviceRequest(int? DeviceID, string Host, int Port, bool UseHttps, string? UserName, string? Password, string? AcceptMinors);

public sealed record ImportHistoryRequest(DateTime From);
public sealed record StaffIdsRequest(int[] StaffIds);
public sealed record CardRequest(string? CardNo);
public sealed record FingerRequest(int FingerNo = 1);
public sealed record CaptureFaceRequest(bool SavePhoto = false);
