namespace TeldaLio.Web.Controllers.School;

// The request records of SchoolReportControllers.cs that the school notifications and payroll
// controllers take. That file does not build yet (its parent report waits for its SQL); when it
// does, this file leaves the build as the duplicate copy.
public sealed record TestNotifyBody(string Channel, string Recipient);
public sealed record SendRemindersBody(List<int> StudentIDs, bool? OnlyOverdue, string Channel);
public sealed record UnpostRunRequest(string Reason);
