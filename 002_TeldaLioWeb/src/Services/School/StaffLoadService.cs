namespace TeldaLio.Web.Services.School
{
    /// <summary>One subject line for a staff member: planned and scheduled periods.</summary>
    public sealed record StaffLoadLine(int SubjectID, string SubjectName, int GradeID, string GradeName, int SectionID, string SectionName, int PlannedHours, int ScheduledHours);

}
