using System.Buffers;

namespace TeldaLio.Web.Services.School;

#if RESULT_SHEET_DUPLICATES // ResultSheetStudent and SubjectStat stand fuller in ResultSummaryReport.cs, the shape ResultFormsService builds
/// <summary>
/// Each grade is held twice: as display text in Grades and as a number in GradeValues. Either entry
/// may be null, and so may Average and Result.
/// </summary>
public sealed record ResultSheetStudent(
    string? ACN, string FirstName, string LastName, string FirstMaritalName, string LastMaritalName,
    string FatherName, string GrandFatherName, string MotherName, DateOnly PersonDateOfBirth,
    string PersonGender, string NationalCode, long MobileNumber, string? MobilePhone,
    string StudentCode, decimal Balance,
    IReadOnlyList<string?> Grades,
    IReadOnlyList<decimal?> GradeValues,
    decimal? Average,
    string? Result,
    bool Delivery,
    string StopStudy,
    string? StopPlace,
    string FeedbackSummary,
    string TransferTo,
    bool Newcomer,
    bool ExemptFromSports
);

public sealed record SubjectStat(
    string? Name, int Total, int PassedMales, int PassedFemales,
    int FailedMales, int FailedFemales, decimal PassRate, decimal DifficultyRate
);
#endif

/// <summary>
/// Deferred and Incomplete default to 0, so a caller that leaves them out still builds a valid
/// record and reports zero for both.
/// </summary>
public sealed record ResultStats(
    int Total, int Males, int Females,
    int Passed, int PassedMales, int PassedFemales,
    int Completion, int CompletionMales, int CompletionFemales,
    int Failed, int FailedMales, int FailedFemales,
    decimal PassRate,
    IReadOnlyList<SubjectStat> Subjects,
    int Delivered, int NotDelivered, decimal TotalBalance,
    int WithDues,
    int Deferred = 0,
    int Incomplete = 0
);

/// <summary>
/// SubjectCaptions, MaxGrades and MinPassGrades are optional and stay null unless the caller
/// supplies them.
/// </summary>
public sealed record ResultSheetData(
    int AcademicYearID, string YearName, string GradeName, string SectionName,
    bool IsTerminalGrade,
    int Round, string DocumentType,
    IReadOnlyList<string> Subjects,
    IReadOnlyList<ResultSheetStudent> Students,
    ResultStats Stats,
    IReadOnlyList<string>? SubjectCaptions = null,
    IReadOnlyList<decimal>? MaxGrades = null,
    IReadOnlyList<decimal>? MinPassGrades = null
);

#if RESULT_SHEET_GRPC // the gRPC client this wraps (GrpcMelroliaService) is not in the code, and nothing calls ResultSheetService
/// <summary>
/// Every argument is passed to the gRPC client unchanged. The single-student arguments stay null
/// when they are not used.
/// </summary>
public class ResultSheetService(GrpcMelroliaService grpc)
{
    // Ã¢â€â‚¬Ã¢â€â‚¬Ã¢â€â‚¬ Public API Ã¢â€â‚¬Ã¢â€â‚¬Ã¢â€â‚¬
    public Task<ResultSheetData> GetResultSheetAsync(int sectionID, int round,
        bool? singleStudentMode = null, int? singleLgsID = null)
        => grpc.GetResultSheetAsync(sectionID, round, singleStudentMode, singleLgsID);
}
#endif
