namespace TeldaLio.Web.Repositories { internal static class ScratchRepo { } }
namespace TeldaLio.Web.Services { public sealed class PrintSettingsService { } }
namespace TeldaLio.Web.Controllers.School {
public sealed record TestNotifyBody(string Channel, string Recipient);
public sealed record SendRemindersBody(List<int> StudentIDs, bool? OnlyOverdue, string Channel);
public sealed record UnpostRunRequest(string Reason);
}
