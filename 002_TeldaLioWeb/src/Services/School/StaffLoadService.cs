namespace TeldaLio.Web.Services.School
{
    /// <summary>One subject line for a staff member: planned and scheduled periods.</summary>
    public sealed record StaffLoadLine(int SubjectID, string SubjectName, int GradeID, string GradeName, int SectionID, string SectionName, int PlannedHours, int ScheduledHours);

    /// <summary>A staff member's workload against their prescribed (موظفی تدریس) load.</summary>
    public sealed record StaffLoadRow(int StaffID, string StaffCode, string FullName, string StaffType, string StaffTypeName, string JobTitle, string Qualification, int? SpecialtySubjectID, string SpecialtyName, int PlannedHours, int ScheduledHours, int PrescribedLoad, int Difference, string LoadStatus, bool SpecialtyMismatch, IReadOnlyList<StaffLoadLine> Lines, string Phone = "", DateTime? BirthDate = null, DateTime? FirstAppointment = null, DateTime? SchoolStartDate = null, string Address = "");
}
