namespace TeldaLio.Web.Services;

/// <summary>
/// The statements of ExamService (terms, exams, grade entry), over exam_terms, exams,
/// exam_sections (the sections an exam covers) and exam_grades, with the structure tables
/// (AcademicYears, Classes, Sections, Grades, Stages), subjects, class_subjects (a teacher's load)
/// and StudentEnrollments. Each SELECT names its columns by the reader slot it fills.
/// </summary>
internal static partial class MelroliaSql
{
    internal static class Exam
    {
        public const string IsExamInTeacherLoad =
            "SELECT 1 FROM exams e JOIN class_subjects cs ON cs.SubjectID=e.SubjectID AND cs.AcademicYearID=e.AcademicYearID " +
            "AND cs.StaffID=@staffId WHERE e.ExamID=@examId LIMIT 1";
        public const string GetTeacherExamSections =
            "SELECT DISTINCT esc.section_id FROM exam_sections esc JOIN exams e ON e.ExamID=esc.exam_id " +
            "JOIN class_subjects cs ON cs.SubjectID=e.SubjectID AND cs.AcademicYearID=e.AcademicYearID AND cs.StaffID=@staffId " +
            "AND (cs.SectionID IS NULL OR cs.SectionID=esc.section_id) WHERE esc.exam_id=@examId";

        public const string GetExamTerms =
            "SELECT t.ExamTermID AS examtermid, t.AcademicYearID AS academicyearid, ay.Name AS yearname, t.TermCode AS termcode, " +
            "t.TermName AS termname, t.StartDate AS start_date, t.EndDate AS end_date, t.IsActive AS isactive, t.IsLocked AS is_locked, " +
            "(SELECT COUNT(*) FROM exams e WHERE e.ExamTermID=t.ExamTermID) AS examcount, t.Notes AS notes " +
            "FROM exam_terms t LEFT JOIN AcademicYears ay ON ay.AcademicYearID=t.AcademicYearID " +
            "WHERE t.AcademicYearID=@yearId ORDER BY t.StartDate, t.ExamTermID";
        public const string CreateExamTerm =
            "INSERT INTO exam_terms (AcademicYearID, TermCode, TermName, StartDate, EndDate, IsActive, Notes, CreatedBy) " +
            "VALUES (@yearId, @code, @name, @start, @end, @active, @notes, @uid); SELECT LAST_INSERT_ID();";
        public const string TermOwnershipCheck = "SELECT AcademicYearID FROM exam_terms WHERE ExamTermID=@termId";
        public const string TermNameForKind = "SELECT TermName FROM exam_terms WHERE ExamTermID=@termId";

        // Search: the base stands alone; ExamService adds " WHERE " and the filters.
        public const string GenSelectSql =
            "SELECT e.ExamID AS examid, e.ExamTermID AS examtermid, t.TermName AS academicyearname, e.AcademicYearID AS academicyearid, " +
            "ay.Name AS termcode, e.ClassID AS gradecourseid, c.Name AS gradecoursename, e.SectionID AS sectioncourseid, " +
            "se.Name AS sectioncoursename, e.SubjectID AS streamid, sub.SubjectName AS streamentryguiderlanguagedescription, " +
            "e.ExamCode AS examtitle, e.ExamName AS title, e.ExamDate AS examdate, e.StartTime AS from_time, e.DurationMinutes AS duration, " +
            "e.MaxGrade AS max_grade, e.MinPassGrade AS min_pass_grade, e.IsLocked AS is_locked, " +
            "(SELECT COUNT(*) FROM exam_grades g WHERE g.ExamID=e.ExamID AND (g.Score IS NOT NULL OR g.IsAbsent=1)) AS graded_count, " +
            "(SELECT COUNT(DISTINCT en.StudentID) FROM exam_sections x JOIN StudentEnrollments en ON en.SectionID=x.section_id " +
            " AND en.AcademicYearID=e.AcademicYearID WHERE x.exam_id=e.ExamID) AS student_count, " +
            "e.Notes AS notes, e.ExamRound AS exam_round, e.ExamKind AS exam_kind, t.TermName AS termname, " +
            "ay.Name AS year_name, c.Name AS class_name, sub.SubjectName AS subjectname, se.Name AS secname " +
            "FROM exams e JOIN exam_terms t ON t.ExamTermID=e.ExamTermID LEFT JOIN AcademicYears ay ON ay.AcademicYearID=e.AcademicYearID " +
            "LEFT JOIN Classes c ON c.ClassID=e.ClassID LEFT JOIN Sections se ON se.SectionID=e.SectionID " +
            "LEFT JOIN subjects sub ON sub.SubjectID=e.SubjectID";
        public const string GenCountSql = "SELECT COUNT(*) FROM exams e";
        public const string GenWhereTerm = "e.ExamTermID=@term";
        public const string GenWhereYear = "e.AcademicYearID=@yid";
        public const string GenWhereClass = "e.ClassID=@cls";
        public const string GenWhereSubject = "e.SubjectID=@subj";
        public const string GenWhereTeacher =
            "EXISTS (SELECT 1 FROM class_subjects cs WHERE cs.StaffID=@tpStaff AND cs.SubjectID=e.SubjectID AND cs.AcademicYearID=e.AcademicYearID)";
        public const string SearchExamById = GenSelectSql + " WHERE e.ExamID=@id";

        // Creation: a named lock per year serialises creations; the duplicate check and insert run
        // in the transaction.
        public const string CheckExamDuplicate = "SELECT GET_LOCK(@sig, 10)";
        public const string ReleaseExamDuplicateLock = "SELECT RELEASE_LOCK(@sig)";
        public const string InTxDuplicateCheck =
            "SELECT ExamID FROM exams WHERE AcademicYearID=@yid AND ExamTermID=@termId AND SubjectID=@subjId AND ExamRound=@round " +
            "AND ClassID <=> @cls AND SectionID <=> @sec AND (ExamCode=@code OR ExamName=@title) LIMIT 1";
        public const string InTxCreateExam =
            "INSERT INTO exams (ExamTermID, AcademicYearID, ClassID, SectionID, SubjectID, GradeID, ExamCode, ExamName, ExamRound, ExamKind, " +
            "ExamDate, StartTime, DurationMinutes, MaxGrade, MinPassGrade, Notes, CreatedBy) VALUES (@term, @yid, @cls, @sec, @subj, @gid, " +
            "@code, @title, @round, @kind, @date, @from, @dur, @maxG, @minP, @notes, @uid); SELECT LAST_INSERT_ID();";
        public const string AutoLinkSections =
            "INSERT IGNORE INTO exam_sections (exam_id, section_id) SELECT @examId, se.SectionID FROM Sections se " +
            "JOIN Classes c ON c.ClassID=se.ClassID WHERE c.AcademicYearID=@yearId AND (@sec IS NULL OR se.SectionID=@sec) " +
            "AND (@cls IS NULL OR se.ClassID=@cls)";
        public const string ClassOwnershipGradeIdCheck = "SELECT AcademicYearID AS academicyearid, GradeID AS gradeid FROM Classes WHERE ClassID=@cid";
        public const string SectionOwnershipCheck =
            "SELECT c.AcademicYearID AS academicyearid, se.ClassID AS gradecourseid, COALESCE(c.GradeID, se.GradeID) AS gradeid " +
            "FROM Sections se JOIN Classes c ON c.ClassID=se.ClassID WHERE se.SectionID=@sid";
        public const string GradeStageInfo =
            "SELECT g.GradeTypeKey, g.Name, g.SortOrder, st.StageCode, st.Name FROM Grades g LEFT JOIN Stages st ON st.StageID=g.StageID WHERE g.GradeID=@gid";
        public const string SubjectNameCodeInfo = "SELECT COALESCE(SubjectName,''), COALESCE(SubjectCode,'') FROM subjects WHERE SubjectID=@subId";

        // Grade sheet: every student enrolled in a section the exam covers, with any mark stored.
        public const string GradesSelectHead =
            "SELECT eg.ExamGradeID AS studentid, e.ExamID AS sectionid, s.StudentID AS roll_number, st.StudentCode AS student_name, ";
        public const string GradesStudentNameExpr = "st.FullName AS national_id, ";
        public const string GradesSelectFrom =
            "eg.Score AS gradeobtained, COALESCE(eg.IsAbsent,0) AS isabsent, e.MaxGrade AS exammax, e.MinPassGrade AS exampass, " +
            "(eg.Score >= e.MinPassGrade) AS exempt, eg.Notes AS notes, COALESCE(u.UserName,'') AS catalog_language, " +
            "COALESCE(eg.IsExcused,0) AS is_excused " +
            "FROM exams e JOIN StudentEnrollments s ON s.AcademicYearID=e.AcademicYearID AND s.Status='Active'";
        public const string GradesSelectMid = " JOIN exam_sections esc ON esc.exam_id=e.ExamID AND esc.section_id=s.SectionID";
        public const string GradesSelectTail =
            " JOIN students st ON st.StudentID=s.StudentID LEFT JOIN exam_grades eg ON eg.ExamID=e.ExamID AND eg.StudentID=s.StudentID " +
            "LEFT JOIN users u ON u.UserID=eg.EnteredBy WHERE e.ExamID=@examId ORDER BY st.FullName, s.StudentID";

        public const string GradesLockedCheck =
            "SELECT IsLocked AS locked, MaxGrade AS max_grade, AcademicYearID AS academicyearid, ClassID AS gradecourseid, " +
            "SectionID AS sectioncourseid FROM exams WHERE ExamID=@examId";
        public const string EnrolledStudentsForGradesCheck = "SELECT DISTINCT s.StudentID FROM StudentEnrollments s WHERE s.StudentID IN (";
        public const string EnrolledStudentsForGradesMid = ") AND s.AcademicYearID=@yid AND s.Status='Active'";
        public const string EnrolledScopeSection = " AND s.SectionID=@sectionId";
        public const string EnrolledScopeClass = " AND s.ClassID=@classId";
        public const string StrangerGradesSelect = "SELECT StudentID, Score, IsAbsent, IsExcused FROM exam_grades WHERE ExamID=@examId AND StudentID IN (";
        public const string GradesStudentScopeCheck = "SELECT DISTINCT s.StudentID FROM StudentEnrollments s WHERE s.AcademicYearID=@yid AND s.StudentID IN (";
        public const string GradesStudentScopeMid = ") AND s.SectionID IN (";
        public const string GradeUpsert =
            "INSERT INTO exam_grades (ExamID, StudentID, Score, IsAbsent, IsExcused, Notes, EnteredBy, EnteredAt) " +
            "VALUES (@examId, @stuId, @score, @abs, @ex2, @notes, @uid, NOW()) ON DUPLICATE KEY UPDATE Score=VALUES(Score), " +
            "IsAbsent=VALUES(IsAbsent), IsExcused=VALUES(IsExcused), Notes=VALUES(Notes), EnteredBy=VALUES(EnteredBy), EnteredAt=NOW()";

        public const string LockExam = "UPDATE exams SET IsLocked=@lock, UpdatedBy=@uid WHERE ExamID=@examId";
        public const string ExamExistsCheck = "SELECT AcademicYearID AS academicyearid, IsLocked AS is_locked FROM exams WHERE ExamID=@examId";
        public const string ExamGradesCount = "SELECT COUNT(*) FROM exam_grades WHERE ExamID=@examId AND (Score IS NOT NULL OR IsAbsent=1)";
        public const string DeleteExamSql =
            "DELETE FROM exam_sections WHERE exam_id=@examId; DELETE FROM exam_grades WHERE ExamID=@examId; DELETE FROM exams WHERE ExamID=@examId;";
        public const string ChangeExamKindUpdate = "UPDATE exams SET ExamKind=@kind, ExamRound=@round, UpdatedBy=@uid WHERE ExamID=@examId";
    }
}
