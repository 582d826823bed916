namespace TeldaLio.Web.Services;

/// <summary>Whether the sample data set is present, how many students it holds, and when it was seeded.</summary>
public sealed record DemoDataStatus(bool IsSeeded, int StudentCount, DateTime? SeededAt);

/// <summary>The outcome of seeding or clearing the sample data set.</summary>
public sealed record DemoSeedResult(bool Success, int StudentCount, int StaffCount, string Message);
