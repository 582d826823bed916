/*
 * Returns today's attendance records, newest first, by opening a connection from the injected
 * factory and passing the query to the shared row-mapping helper on SchoolDashboardService.
 */
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

public sealed class AttendanceService
{
    private readonly MelroliaConnectionFactory connectionFactory;

    public AttendanceService(MelroliaConnectionFactory db)
    {
        connectionFactory = db;
    }

    public async Task<IReadOnlyList<object>> GetTodayAttendanceAsync()
    {
        // The await using declaration disposes the connection once the query result has been
        // returned.
        await using var connection = connectionFactory.CreateConnection();
        await connection.OpenAsync();
        // CURDATE() is evaluated by the database server, so "today" follows that server's date and
        // time zone.
        return await SchoolDashboardService.QueryObjectsAsync(connection, """
            SELECT StudentID, AttendanceType, AttendanceNote, RecordedAt
            FROM studentattendance
            WHERE AttendanceDate = CURDATE()
            ORDER BY RecordedAt DESC;
            """);
    }
}
