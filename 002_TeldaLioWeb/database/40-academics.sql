-- Academics: academic years, stages, grades, classes and sections; subjects and class subjects;
-- exam terms, exams and marks; timetable; kindergarten; university courses.
-- One table holds each thing. Where the code spells the same thing under another table or column
-- name, the other name is a view of that table (or a generated column of it).

ALTER TABLE sch_academic_year ADD COLUMN IF NOT EXISTS year_title VARCHAR(100) AS (year_name) VIRTUAL;

-- Academic years as the academics pages and the staff-day deriver (date range, closed flag) read them.
CREATE OR REPLACE VIEW AcademicYears AS
  SELECT id AS AcademicYearID, year_name AS Name, year_title AS YearName, start_date AS StartDate, end_date AS EndDate,
         start_date AS DateFrom, end_date AS DateTo, start_date AS YearStart, end_date AS YearEnd,
         is_active AS IsActive, is_active AS IsCurrent, is_closed AS IsClosed, closed_at AS ClosedAt, closed_by AS ClosedBy,
         is_deleted AS IsDeleted, start_date AS date_from, end_date AS date_to, is_closed
  FROM sch_academic_year;

CREATE OR REPLACE VIEW academic_years AS
  SELECT id, id AS AcademicYearID, id AS academic_year_id, id AS year_id, id AS YearID,
         year_name AS name, year_name, year_name AS YearName, year_name AS NameAr, year_name AS AcademicYearName,
         year_name AS Name_Ar, is_deleted AS IsDeleted,
         is_active, is_active AS IsActive, is_active AS is_current, is_closed, is_closed AS IsClosed,
         start_date, end_date, id AS sort_order
  FROM sch_academic_year WHERE is_deleted = 0;

ALTER TABLE Stages
  ADD COLUMN IF NOT EXISTS IsHighSchoolDiplomaOption TINYINT(1) DEFAULT 0,
  ADD COLUMN IF NOT EXISTS IsBuiltIn TINYINT(1) DEFAULT 0,
  ADD COLUMN IF NOT EXISTS FormerName VARCHAR(120) NULL,
  ADD COLUMN IF NOT EXISTS AcademicYearID INT NULL,
  ADD COLUMN IF NOT EXISTS StageCode VARCHAR(30) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS IsForSchool TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS IsForInstitute TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS IsVisible TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS DeletedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS InstitutionType VARCHAR(40) NULL,
  ADD COLUMN IF NOT EXISTS ParentType VARCHAR(40) NULL,
  ADD COLUMN IF NOT EXISTS StageNumber INT AS (SortOrder) VIRTUAL,
  ADD COLUMN IF NOT EXISTS IsActive TINYINT(1) AS (Status) VIRTUAL;

CREATE OR REPLACE VIEW sch_stage AS
  SELECT StageID AS id, AcademicYearID AS academic_year_id, StageCode AS stage_code, Name AS stage_name,
         SortOrder AS stage_order, IsForSchool AS is_for_school, IsForInstitute AS is_for_institute, Status AS is_active,
         IsDeleted AS is_deleted, IsVisible AS is_visible, DeletedAt AS deleted_at, InstitutionType, ParentType
  FROM Stages;

CREATE OR REPLACE VIEW SchoolStages AS SELECT StageID, StageName, StageCode FROM Stages;

ALTER TABLE Grades
ADD COLUMN IF NOT EXISTS GradeTypeKey VARCHAR(30) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS GradeLevelNo INT NULL,
  ADD COLUMN IF NOT EXISTS IsGraduationGrade TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS AcademicYearID INT NULL,
  ADD COLUMN IF NOT EXISTS IsVisible TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS CreatedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS CreatedBy INT NULL,
  ADD COLUMN IF NOT EXISTS UpdatedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS UpdatedBy INT NULL,
  ADD COLUMN IF NOT EXISTS GradeCode VARCHAR(30) AS (GradeTypeKey) VIRTUAL;

CREATE OR REPLACE VIEW sch_grade AS
  SELECT GradeID AS id, StageID AS stage_id, AcademicYearID AS academic_year_id, GradeTypeKey AS grade_code, Name AS grade_name,
         SortOrder AS grade_order, IsGraduationGrade AS is_terminal, Status AS is_active, IsDeleted AS is_deleted, IsVisible AS is_visible
  FROM Grades;

CREATE OR REPLACE VIEW school_grades AS SELECT GradeID AS id, StageID AS stage_id, Name AS name FROM Grades;

CREATE OR REPLACE VIEW SchoolGrades AS SELECT GradeID, StageID, GradeName, GradeCode, SortOrder FROM Grades;

ALTER TABLE Classes
ADD COLUMN IF NOT EXISTS ClassCode VARCHAR(30) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS CustomClassTypeID INT NULL,
  ADD COLUMN IF NOT EXISTS StudentCount INT DEFAULT 0,
  ADD COLUMN IF NOT EXISTS RoomNumber VARCHAR(30) NULL,
  ADD COLUMN IF NOT EXISTS IsVisible TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS CreatedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS CreatedBy INT NULL,
  ADD COLUMN IF NOT EXISTS UpdatedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS UpdatedBy INT NULL,
  ADD COLUMN IF NOT EXISTS GradeLevelID INT AS (GradeID) VIRTUAL;

CREATE OR REPLACE VIEW sch_class AS
  SELECT ClassID AS id, AcademicYearID AS academic_year_id, GradeID AS grade_id, ClassCode AS class_code, Name AS class_name,
         Capacity AS capacity, Status AS is_active, IsDeleted AS is_deleted, IsVisible AS is_visible
  FROM Classes;

ALTER TABLE Sections
ADD COLUMN IF NOT EXISTS GradeID INT NULL,
  ADD COLUMN IF NOT EXISTS SectionCode VARCHAR(30) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS SchoolID INT DEFAULT 0,
  ADD COLUMN IF NOT EXISTS RoomNumber VARCHAR(30) NULL,
  ADD COLUMN IF NOT EXISTS RoomCode VARCHAR(30) NULL,
  ADD COLUMN IF NOT EXISTS FloorNumber INT DEFAULT 0,
  ADD COLUMN IF NOT EXISTS GenderType VARCHAR(20) NULL,
  ADD COLUMN IF NOT EXISTS IsVisible TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS CreatedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS CreatedBy INT NULL,
  ADD COLUMN IF NOT EXISTS UpdatedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS UpdatedBy INT NULL;

CREATE OR REPLACE VIEW sch_section AS
  SELECT SectionID AS id, ClassID AS class_id, SectionCode AS section_code, Name AS section_name, Capacity AS capacity,
         Status AS is_active, IsDeleted AS is_deleted, IsVisible AS is_visible
  FROM Sections;

CREATE OR REPLACE VIEW school_grade_sections AS SELECT SectionID AS id, ClassID AS class_id, Name AS name FROM Sections;


CREATE OR REPLACE VIEW sch_enrollment AS
  SELECT EnrollmentID AS id, StudentID AS student_id, AcademicYearID AS academic_year_id, ClassID AS class_id,
         SectionID AS section_id, Status AS status, 0 AS is_deleted, 1 AS is_visible
  FROM StudentEnrollments;

-- ---------------------------------------------------------------- structure listings
CREATE OR REPLACE VIEW vw_StagesComplete AS
  SELECT s.StageID, s.StageCode, s.Name, s.SortOrder, s.IsForSchool, s.IsForInstitute, s.IsHighSchoolDiplomaOption, s.IsBuiltIn, s.FormerName, s.Status,
         s.InstitutionType, s.ParentType,
         (SELECT COUNT(*) FROM Grades g WHERE g.StageID = s.StageID AND g.IsDeleted = 0) AS GradeCount
  FROM Stages s WHERE s.IsDeleted = 0;

CREATE OR REPLACE VIEW vw_ClassesComplete AS
  SELECT c.ClassID, c.SortOrder, st.Name AS StageName, c.GradeID, g.Name AS GradeName, c.Name, g.GradeTypeKey, c.ClassCode, c.Capacity,
         c.AcademicYearID, ay.year_name AS AcademicYearName, c.Status,
         (SELECT COUNT(*) FROM Sections se WHERE se.ClassID = c.ClassID AND se.IsDeleted = 0) AS SectionCount,
         (SELECT COUNT(*) FROM StudentEnrollments e WHERE e.ClassID = c.ClassID AND e.Status = 'Active') AS StudentCount
  FROM Classes c
  LEFT JOIN Grades g ON g.GradeID = c.GradeID
  LEFT JOIN Stages st ON st.StageID = g.StageID
  LEFT JOIN sch_academic_year ay ON ay.id = c.AcademicYearID
  WHERE c.IsDeleted = 0;

-- One class as the class editor reads it back; each column is named by the field it fills.
CREATE OR REPLACE VIEW vw_school_classes AS
  SELECT c.ClassID AS id, c.AcademicYearID AS academic_year_id, ay.year_name, c.GradeID AS grade_level_number,
         g.Name AS grade_name_text, c.ClassCode AS education_level_text, c.Name AS school_shift_name,
         c.Capacity AS max_students, c.Status AS is_active,
         (SELECT COUNT(*) FROM Sections se WHERE se.ClassID = c.ClassID AND se.IsDeleted = 0) AS student_count,
         (SELECT COUNT(*) FROM StudentEnrollments e WHERE e.ClassID = c.ClassID AND e.Status = 'Active') AS subject_trio_count
  FROM Classes c
  LEFT JOIN Grades g ON g.GradeID = c.GradeID
  LEFT JOIN sch_academic_year ay ON ay.id = c.AcademicYearID;

-- ---------------------------------------------------------------- subjects
CREATE TABLE IF NOT EXISTS subjects (
  SubjectID INT AUTO_INCREMENT PRIMARY KEY,
  SubjectCode VARCHAR(60) NULL,
  SubjectName VARCHAR(200) NULL
);
ALTER TABLE subjects
  ADD COLUMN IF NOT EXISTS StageID INT NULL,
  ADD COLUMN IF NOT EXISTS GradeID INT NULL,
  ADD COLUMN IF NOT EXISTS MaxGrade DECIMAL(10,2) NOT NULL DEFAULT 100,
  ADD COLUMN IF NOT EXISTS MinPassGrade DECIMAL(10,2) NOT NULL DEFAULT 50,
  ADD COLUMN IF NOT EXISTS IsActive TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS Notes VARCHAR(500) NULL,
  ADD COLUMN IF NOT EXISTS SubjectType VARCHAR(30) NULL,
  ADD COLUMN IF NOT EXISTS StageVisible TINYINT(1) NULL,
  ADD COLUMN IF NOT EXISTS PrimaryVisible TINYINT(1) NULL,
  ADD COLUMN IF NOT EXISTS MiddleVisible TINYINT(1) NULL,
  ADD COLUMN IF NOT EXISTS SecondaryVisible TINYINT(1) NULL,
  ADD COLUMN IF NOT EXISTS CreditHours INT NOT NULL DEFAULT 3,
  ADD COLUMN IF NOT EXISTS DisplayNameAr VARCHAR(200) NULL,
  ADD COLUMN IF NOT EXISTS CategoryId INT NULL,
  ADD COLUMN IF NOT EXISTS SortOrder INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS CreatedBy INT NULL;

-- A subject on a study plan: the whole grade (no class or section), one class, or one section.
CREATE TABLE IF NOT EXISTS class_subjects (
  ClassSubjectID INT AUTO_INCREMENT PRIMARY KEY,
  AcademicYearID INT NOT NULL,
  SubjectID INT NOT NULL
);
ALTER TABLE class_subjects
  ADD COLUMN IF NOT EXISTS StageID INT NULL,
  ADD COLUMN IF NOT EXISTS GradeID INT NULL,
  ADD COLUMN IF NOT EXISTS ClassID INT NULL,
  ADD COLUMN IF NOT EXISTS SectionID INT NULL,
  ADD COLUMN IF NOT EXISTS StaffID INT NULL,
  ADD COLUMN IF NOT EXISTS TeacherStaffID INT NULL,
  ADD COLUMN IF NOT EXISTS WeeklyHours TINYINT UNSIGNED NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS QuarterlyPeriods INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS SemesterPeriods INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS AnnualPeriods INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS IsRequired TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS DisplayOrder INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS Notes VARCHAR(500) NULL,
  ADD COLUMN IF NOT EXISTS IsActive TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS IsVisible TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS CreatedByUserID INT NULL,
  ADD COLUMN IF NOT EXISTS UpdatedBy INT NULL,
  ADD UNIQUE KEY IF NOT EXISTS uq_class_subjects_section (AcademicYearID, ClassID, SectionID, SubjectID);

CREATE OR REPLACE VIEW section_subjects AS
  SELECT ClassSubjectID, AcademicYearID, GradeID, ClassID, SectionID, SubjectID, StaffID, WeeklyHours, IsRequired,
         CreatedByUserID AS CreatedBy, UpdatedBy
  FROM class_subjects;

CREATE OR REPLACE VIEW sch_subject_assignment AS
  SELECT ClassSubjectID AS id, AcademicYearID AS academic_year_id, StageID AS stage_id, GradeID AS grade_id, ClassID AS class_id,
         SubjectID AS subject_id, WeeklyHours AS weekly_periods, QuarterlyPeriods AS quarterly_periods,
         SemesterPeriods AS semester_periods, AnnualPeriods AS annual_periods, IsRequired AS is_required,
         DisplayOrder AS display_order, Notes AS notes, IsActive AS is_active, IsDeleted AS is_deleted, IsVisible AS is_visible
  FROM class_subjects;

-- A section as the bulk assignment looks it up: its id, its class, its class's grade and its year.
CREATE OR REPLACE VIEW academic_classes AS
  SELECT se.SectionID AS CourseID, se.ClassID AS CourseClassID, c.GradeID AS ParentCourseID, c.AcademicYearID AS ClassID
  FROM Sections se JOIN Classes c ON c.ClassID = se.ClassID;

-- Which enrolled students a class subject reaches: those of its section, else of its class, else
-- of its grade, in its year.
CREATE OR REPLACE VIEW students_class_link AS
  SELECT EnrollmentID AS ScopeID, StudentID, AcademicYearID, LOWER(Status) AS Status FROM StudentEnrollments;

CREATE OR REPLACE VIEW parent_academic_scope AS
  SELECT e.EnrollmentID AS ScopeID, cs.ClassSubjectID, cs.IsActive
  FROM class_subjects cs
  JOIN StudentEnrollments e ON e.AcademicYearID = cs.AcademicYearID
  LEFT JOIN Classes c ON c.ClassID = e.ClassID
  WHERE cs.SectionID = e.SectionID
     OR (cs.SectionID IS NULL AND cs.ClassID = e.ClassID)
     OR (cs.SectionID IS NULL AND cs.ClassID IS NULL AND cs.GradeID = c.GradeID);

-- The curriculum seed reads a stage's tracks (departments: its grades) and writes each grade's subjects
-- and plan under the grade (ClassId); a seeded subject takes its name, grade and the grade's stage from them.
CREATE OR REPLACE VIEW departments AS
  SELECT GradeID AS DeptID, StageID, Name AS Title, SortOrder AS StageNumber, IsActive FROM Grades WHERE IsDeleted = 0;
ALTER TABLE subjects
  ADD COLUMN IF NOT EXISTS ClassId INT NULL,
  ADD COLUMN IF NOT EXISTS DeptID INT NULL,
  ADD COLUMN IF NOT EXISTS AlternateSubjectCode VARCHAR(60) NULL,
  ADD COLUMN IF NOT EXISTS SubjectNameAr VARCHAR(200) NULL,
  ADD COLUMN IF NOT EXISTS AlternateSubjectNameAr VARCHAR(200) NULL,
  ADD COLUMN IF NOT EXISTS StageNumber INT NULL,
  ADD COLUMN IF NOT EXISTS PrimaryStageNumber INT NULL,
  MODIFY SubjectName VARCHAR(200) NULL DEFAULT (SubjectNameAr),
  MODIFY GradeID INT NULL DEFAULT (ClassId);
CREATE OR REPLACE TRIGGER subjects_SeedStage BEFORE INSERT ON subjects FOR EACH ROW
  SET NEW.StageID = COALESCE(NEW.StageID, (SELECT g.StageID FROM Grades g WHERE g.GradeID = NEW.ClassId));
CREATE TABLE IF NOT EXISTS gradeassignments (
  ClassId INT NOT NULL,
  SubjectID INT NOT NULL,
  WeeklyPeriods INT NULL,
  ReminderDay INT NULL,
  ScheduledDate DATE NULL,
  AssignedBy INT NULL,
  IsActive TINYINT(1) NOT NULL DEFAULT 1,
  CreatedAt DATETIME NULL,
  PRIMARY KEY (ClassId, SubjectID)
);

-- A grade's curriculum: the subjects defined for it or put on its study plan (NULL: every grade).
CREATE OR REPLACE VIEW Curriculum AS
  SELECT SubjectID, GradeID AS GradeLevelID FROM subjects WHERE IsDeleted = 0
  UNION SELECT SubjectID, GradeID FROM class_subjects WHERE IsDeleted = 0;

-- Which subjects a printed document shows for a grade (no row: shown), in what order and caption.
CREATE TABLE IF NOT EXISTS SubjectPrintConfig (
  SubjectPrintConfigID INT AUTO_INCREMENT PRIMARY KEY,
  DocKey VARCHAR(40) NOT NULL,
  GradeID INT NULL,
  SubjectID INT NOT NULL,
  IsVisible TINYINT(1) NOT NULL DEFAULT 1,
  SortOrder INT NULL,
  CaptionAr VARCHAR(200) NULL,
  UpdatedBy INT NULL,
  UpdatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);

-- ---------------------------------------------------------------- exams
CREATE TABLE IF NOT EXISTS exam_terms (
  ExamTermID INT AUTO_INCREMENT PRIMARY KEY,
  AcademicYearID INT NOT NULL,
  TermCode VARCHAR(30) NOT NULL,
  TermName VARCHAR(120) NOT NULL,
  StartDate DATE NULL,
  EndDate DATE NULL,
  IsActive TINYINT(1) NOT NULL DEFAULT 1,
  IsLocked TINYINT(1) NOT NULL DEFAULT 0,
  Notes VARCHAR(500) NULL,
  CreatedBy INT NULL,
  CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS exams (
  ExamID INT AUTO_INCREMENT PRIMARY KEY,
  ExamTermID INT NOT NULL,
  AcademicYearID INT NOT NULL,
  ClassID INT NULL,
  SectionID INT NULL,
  SubjectID INT NULL,
  GradeID INT NULL,
  ExamCode VARCHAR(60) NOT NULL,
  ExamName VARCHAR(200) NOT NULL,
  ExamRound INT NOT NULL DEFAULT 1,
  ExamKind VARCHAR(30) NULL,
  ExamDate DATE NULL,
  StartTime TIME NULL,
  DurationMinutes INT NOT NULL DEFAULT 0,
  MaxGrade DECIMAL(10,2) NOT NULL DEFAULT 100,
  MinPassGrade DECIMAL(10,2) NOT NULL DEFAULT 50,
  IsLocked TINYINT(1) NOT NULL DEFAULT 0,
  Notes VARCHAR(500) NULL,
  CreatedBy INT NULL,
  UpdatedBy INT NULL,
  CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- The sections an exam covers.
CREATE TABLE IF NOT EXISTS exam_sections (
  exam_id INT NOT NULL,
  section_id INT NOT NULL,
  PRIMARY KEY (exam_id, section_id)
);

CREATE TABLE IF NOT EXISTS exam_grades (
  ExamGradeID INT AUTO_INCREMENT PRIMARY KEY,
  ExamID INT NOT NULL,
  StudentID INT NOT NULL,
  Score DECIMAL(10,2) NULL,
  IsAbsent TINYINT(1) NOT NULL DEFAULT 0,
  IsExcused TINYINT(1) NOT NULL DEFAULT 0,
  Notes VARCHAR(500) NULL,
  EnteredBy INT NULL,
  EnteredAt DATETIME NULL,
  UNIQUE KEY uq_exam_grades (ExamID, StudentID)
);

-- Exams and marks as the transcripts and result sheets read them.
CREATE OR REPLACE VIEW terms AS SELECT ExamTermID AS TermID, TermName AS TermNameAr, AcademicYearID FROM exam_terms;

CREATE OR REPLACE VIEW exam_instances AS
  SELECT e.ExamID, e.AcademicYearID, e.ExamTermID AS TermID, e.SubjectID, e.ClassID, e.SectionID, e.ExamName, e.ExamCode,
         t.TermName, e.ExamKind, e.ExamDate, e.ExamRound, e.MaxGrade, e.MinPassGrade
  FROM exams e JOIN exam_terms t ON t.ExamTermID = e.ExamTermID;


-- ---------------------------------------------------------------- timetable
-- Staff (50-staff.sql fills it; declared in 30-students.sql); the timetable reads its teachers' names and daily caps.
ALTER TABLE staff
  ADD COLUMN IF NOT EXISTS FullName VARCHAR(200) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS StaffType VARCHAR(30) NOT NULL DEFAULT 'STAFF',
  ADD COLUMN IF NOT EXISTS Specialization VARCHAR(150) NULL,
  ADD COLUMN IF NOT EXISTS SubjectID INT NULL,
  ADD COLUMN IF NOT EXISTS IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS TimetableMaxPeriodsPerDay INT NULL,
  ADD COLUMN IF NOT EXISTS StaffCode VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS Phone VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS Email VARCHAR(150) NULL,
  ADD COLUMN IF NOT EXISTS JobTitle VARCHAR(150) NULL,
  ADD COLUMN IF NOT EXISTS UserID INT NULL;

CREATE TABLE IF NOT EXISTS school_periods (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  PeriodCode VARCHAR(30) NOT NULL,
  PeriodName VARCHAR(100) NOT NULL,
  StartTime TIME NULL,
  EndTime TIME NULL,
  PeriodOrder INT NOT NULL DEFAULT 0,
  IsActive TINYINT(1) NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS school_rooms (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  RoomCode VARCHAR(30) NOT NULL,
  RoomName VARCHAR(100) NOT NULL,
  Capacity INT NULL,
  IsActive TINYINT(1) NOT NULL DEFAULT 1
);

-- One lesson of the week (school_schedule) is declared in 30-students.sql, whose profitability views read it.

CREATE TABLE IF NOT EXISTS org_schools (Id INT AUTO_INCREMENT PRIMARY KEY, SchoolName VARCHAR(200) NOT NULL DEFAULT '');

-- The schedule list and entry check name sections, subjects, teachers and years this way.
-- A section saved by the structure pages names no school: it is the institution's one school (1).
CREATE OR REPLACE VIEW school_sections AS SELECT SectionID AS ID, Name AS SectionName, COALESCE(SchoolID, 1) AS SchoolID, ClassID FROM Sections;
CREATE OR REPLACE VIEW school_subjects AS SELECT SubjectID AS ID, SubjectName, SubjectCode FROM subjects;
CREATE OR REPLACE VIEW school_staff AS SELECT StaffID AS ID_Staff, FullName AS StaffName FROM staff;
-- A year's school is that of its sections (the entry check reads it through the year's first section).
CREATE OR REPLACE VIEW school_years AS
  SELECT y.id AS Id, y.year_name AS Name, NULL AS ClassID,
         (SELECT MIN(se.SectionID) FROM Sections se JOIN Classes c ON c.ClassID = se.ClassID WHERE c.AcademicYearID = y.id) AS SectionID
  FROM sch_academic_year y;

-- The timetable generator's names.
CREATE OR REPLACE VIEW tblPeriods AS
  SELECT Id AS period_id, PeriodOrder AS display_order, PeriodName AS period_name, 1 - IsActive AS is_deleted FROM school_periods;
CREATE OR REPLACE VIEW tblRooms AS SELECT Id AS room_id, RoomName AS room_number, 1 - IsActive AS is_deleted FROM school_rooms;
CREATE OR REPLACE VIEW tblSchool_timetable AS
  SELECT Id AS timetable_id, AcademicYearID AS academic_year_id, ClassID AS class_id, SectionID AS section_id,
         SubjectID AS subject_id, StaffID AS staff_id, RoomID AS room_id, DayOfWeekNo AS day_of_week_no, PeriodID AS period_id,
         IsLocked AS is_locked, RepeatWeeks AS repeat_weeks, IsConfirmed AS is_confirmed, IsDeleted AS is_deleted,
         CreatedByUserID AS entered_by_user_id
  FROM school_schedule;
CREATE OR REPLACE VIEW tblSchool_section_subject AS
  SELECT SectionID AS school_section_id, SubjectID AS subject_id, StaffID AS staff_id, WeeklyHours AS weekly_periods,
         AcademicYearID AS academic_year_id, IsDeleted AS is_deleted, DisplayOrder AS display_order
  FROM class_subjects WHERE SectionID IS NOT NULL;
CREATE OR REPLACE VIEW tblSchool_sections AS
  SELECT SectionID AS school_section_id, ClassID AS class_id, Name AS section_name, Name AS section_arabic_name,
         IsDeleted AS is_deleted, SectionID AS division_no
  FROM Sections;
CREATE OR REPLACE VIEW tblAll_classes AS SELECT ClassID AS class_id, Name AS class_arabic_name, IsDeleted AS is_deleted FROM Classes;
CREATE OR REPLACE VIEW tblSubjects AS SELECT SubjectID AS subject_id, SubjectName AS subject_name FROM subjects;
CREATE OR REPLACE VIEW tblStaff AS SELECT StaffID AS staff_id, FullName AS staff_name FROM staff;

-- The timetable rules' names: a section is a "Grade" there, its study plan lines "GradeSubject".
ALTER TABLE subjects
  ADD COLUMN IF NOT EXISTS AcademicYearID INT NULL,
  ADD COLUMN IF NOT EXISTS SectionGradeID INT NULL,
  ADD COLUMN IF NOT EXISTS TimetableMaxPerDay INT NULL,
  ADD COLUMN IF NOT EXISTS TimetableTimePreference VARCHAR(20) NOT NULL DEFAULT 'Any';
ALTER TABLE sch_academic_year
  ADD COLUMN IF NOT EXISTS TimetableStatus VARCHAR(20) NULL,
  ADD COLUMN IF NOT EXISTS TimetableApprovalNotes VARCHAR(500) NULL,
  ADD COLUMN IF NOT EXISTS TimetableApprovedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS TimetableApprovedByUser INT NULL;
ALTER TABLE CompanyInfo ADD COLUMN IF NOT EXISTS DirectorName VARCHAR(200) NULL;

CREATE OR REPLACE VIEW Period AS SELECT Id AS PeriodID, PeriodName, PeriodOrder, StartTime, EndTime FROM school_periods WHERE IsActive = 1;
CREATE OR REPLACE VIEW Room AS SELECT Id AS RoomID, RoomName FROM school_rooms;
CREATE OR REPLACE VIEW Subject AS
  SELECT SubjectID, SubjectCode, SubjectName, AcademicYearID, SectionGradeID, MaxGrade, MinPassGrade, SubjectType,
         TimetableMaxPerDay, TimetableTimePreference, IsDeleted
  FROM subjects;
CREATE OR REPLACE VIEW Stage AS
  SELECT s.StageID, s.Name AS StageName, s.StageCode, s.SortOrder AS StageOrder, s.IsDeleted, y.AcademicYearID
  FROM Stages s
  JOIN (SELECT DISTINCT g.StageID, c.AcademicYearID FROM Classes c JOIN Grades g ON g.GradeID = c.GradeID
        UNION SELECT StageID, AcademicYearID FROM Stages WHERE AcademicYearID IS NOT NULL) y ON y.StageID = s.StageID;
CREATE OR REPLACE VIEW Grade AS
  SELECT se.SectionID AS GradeID, g.StageID, g.GradeTypeKey AS GradeCode, g.Name AS GradeName, g.SortOrder AS GradeOrder,
         se.SectionCode, se.IsDeleted, NULL AS GradeRoomID, NULL AS ClassroomTeacher,
         se.SectionID AS id, c.AcademicYearID AS academic_year_id
  FROM Sections se JOIN Classes c ON c.ClassID = se.ClassID JOIN Grades g ON g.GradeID = c.GradeID;
CREATE OR REPLACE VIEW TimetableLine AS
  SELECT Id AS TimetableLineID, SectionID AS GradeID, SubjectID, StaffID, RoomID, DayOfWeekNo, PeriodID, IsDeleted
  FROM school_schedule;
CREATE OR REPLACE VIEW AcademicYear AS
  SELECT id AS AcademicYearID, TimetableStatus, TimetableApprovalNotes, TimetableApprovedAt, TimetableApprovedByUser,
         -- the timetable approval sheet reads its director and institution in these two slots
         ci.DirectorName AS AcademicYearStatus, ci.CompanyName AS InactivityReason,
         start_date AS StartDate, end_date AS EndDate, start_date AS FromDate, end_date AS ToDate
  FROM sch_academic_year
  LEFT JOIN (SELECT DirectorName, CompanyName FROM CompanyInfo ORDER BY CompanyID LIMIT 1) ci ON 1 = 1;

CREATE TABLE IF NOT EXISTS GradeSubject (
  GradeID INT NOT NULL,
  SubjectID INT NOT NULL,
  StaffID INT NULL,
  WeeklyPeriods INT NOT NULL DEFAULT 0,
  PRIMARY KEY (GradeID, SubjectID)
);
CREATE TABLE IF NOT EXISTS StageSchoolDay (StageID INT NOT NULL, DayOfWeekNo INT NOT NULL, PeriodsCount INT NOT NULL, PRIMARY KEY (StageID, DayOfWeekNo));
CREATE TABLE IF NOT EXISTS StaffUnavailable (
  StaffUnavailableID INT AUTO_INCREMENT PRIMARY KEY,
  StaffID INT NOT NULL, DayOfWeekNo INT NOT NULL, PeriodID INT NULL, Reason VARCHAR(200) NULL
);
CREATE TABLE IF NOT EXISTS StaffPosition (
  StaffPositionID INT AUTO_INCREMENT PRIMARY KEY,
  PositionName VARCHAR(100) NOT NULL, WeeklyPeriods VARCHAR(10) NULL, IsDeleted TINYINT(1) NOT NULL DEFAULT 0
);

-- A section's label from its stage, grade and section code, as SectionNames.Label joins them.
DROP FUNCTION IF EXISTS SectionLabel;
DELIMITER //
CREATE FUNCTION SectionLabel(stage VARCHAR(200), grade VARCHAR(200), section VARCHAR(200)) RETURNS VARCHAR(600) DETERMINISTIC
BEGIN
  DECLARE g VARCHAR(200) DEFAULT TRIM(COALESCE(stage, ''));
  DECLARE c VARCHAR(200) DEFAULT TRIM(COALESCE(grade, ''));
  IF g <> '' AND c <> '' AND LEFT(c, CHAR_LENGTH(g)) = g THEN SET c = ''; END IF;
  RETURN CONCAT(g, c, TRIM(COALESCE(section, '')));
END//
DELIMITER ;


CREATE OR REPLACE VIEW student_class_enrollments AS
  SELECT EnrollmentID, StudentID, AcademicYearID, ClassID, SectionID, Status FROM StudentEnrollments;
-- A student's grade and section in a year.
CREATE OR REPLACE VIEW `grade year section` AS
  SELECT e.StudentID, e.AcademicYearID, c.GradeID, e.SectionID
  FROM StudentEnrollments e LEFT JOIN Classes c ON c.ClassID = e.ClassID WHERE e.Status = 'Active';
CREATE OR REPLACE VIEW grade_levels AS
  SELECT GradeID AS GradeLevelID, Name AS GradeName, GradeID AS grade_level_id, Name AS grade_name, SortOrder AS grade_level_order FROM Grades;

-- ---------------------------------------------------------------- transcripts
CREATE OR REPLACE VIEW exam_results AS
  SELECT g.ExamGradeID AS ResultID, g.ExamID, g.StudentID, e.SubjectID, g.Score, e.MaxGrade AS ManualMaxGrade,
         e.MinPassGrade, g.IsAbsent, g.IsExcused, e.ExamRound, 1 AS IsAccounted,
         NULL AS ManualTotalScore, NULL AS ManualTotalMaxGrade
  FROM exam_grades g JOIN exams e ON e.ExamID = g.ExamID;

-- Per-year transcript and grading settings (a year with no row uses the built-in defaults).
CREATE TABLE IF NOT EXISTS academic_year_settings (
  SettingID INT AUTO_INCREMENT PRIMARY KEY,
  AcademicYearID INT NOT NULL UNIQUE,
  PassPercent DECIMAL(6,2) NOT NULL DEFAULT 50,
  GradeScaleJson TEXT NULL,
  HeaderText VARCHAR(500) NULL,
  FooterText VARCHAR(500) NULL,
  SignatureLabel VARCHAR(200) NULL,
  ShowRank TINYINT(1) NOT NULL DEFAULT 1,
  ShowPercent TINYINT(1) NOT NULL DEFAULT 1,
  ModifiedBy INT NULL,
  ModifiedAt DATETIME NULL,
  MaxExamRounds INT NOT NULL DEFAULT 2,
  MaxFailedForCompletion INT NOT NULL DEFAULT 3,
  DecisionMarks DECIMAL(6,2) NOT NULL DEFAULT 5,
  DecisionRounds INT NOT NULL DEFAULT 1,
  MaxDecisionPerSubject DECIMAL(6,2) NOT NULL DEFAULT 5,
  Round2Mode VARCHAR(20) NULL DEFAULT 'WithCoursework',
  RoundFinalGrade TINYINT(1) NULL
);
CREATE TABLE IF NOT EXISTS configurations (ConfigKey VARCHAR(100) PRIMARY KEY);
ALTER TABLE configurations ADD COLUMN IF NOT EXISTS ConfigValue TEXT NULL;

-- ---------------------------------------------------------------- class comparison
-- The comparison names the year, its classes, sections and members in Persian.
CREATE OR REPLACE VIEW `دوره_تحصیلی` AS SELECT id AS `شناسه`, year_name AS `اسم`, year_name AS `نام` FROM sch_academic_year;
CREATE OR REPLACE VIEW `ترم` AS SELECT ExamTermID AS `شناسه`, TermName AS `عنوان`, ExamTermID AS `ترم_شناسه` FROM exam_terms;
CREATE OR REPLACE VIEW `دوره_پایه` AS
  SELECT c.ClassID AS `شناسه`, c.Name AS `نام`, c.AcademicYearID AS `دوره_تحصیلی_شناسه`, g.Name AS `پایه`, c.GradeID AS `پایه_شناسه`
  FROM Classes c LEFT JOIN Grades g ON g.GradeID = c.GradeID;
CREATE OR REPLACE VIEW `بخش_حوزه` AS SELECT SectionID AS `شناسه`, Name AS `نام`, ClassID AS `دوره_پایه_شناسه` FROM Sections;
CREATE OR REPLACE VIEW `بخش_مقطع` AS SELECT SectionID AS `شناسه`, Name AS `نام`, ClassID AS `دوره_پایه_شناسه` FROM Sections;
CREATE OR REPLACE VIEW `عضویت_حوزه` AS
  SELECT e.StudentID AS `شناسه`, s.FullName AS `نام_خانوادگی`, '' AS `نام_اختصاص`, e.SectionID AS `بخش_مقطع_شناسه`
  FROM StudentEnrollments e JOIN students s ON s.StudentID = e.StudentID WHERE e.Status = 'Active';
-- The results chain is the exams and their marks: each exam is its own upload, each mark a result
-- (as a percentage of the exam's maximum, with the pass mark on the same scale).
CREATE OR REPLACE VIEW `آزمون` AS SELECT ExamID AS `شناسه`, ExamTermID AS `ترم_شناسه`, 100 AS `از`, 2 AS `مرتب_سازی`, 1 AS `آزمون_محور` FROM exams;
CREATE OR REPLACE VIEW `بارگذاری_آزمون` AS SELECT ExamID AS `شناسه`, ExamID AS `آزمون_شناسه` FROM exams;
CREATE OR REPLACE VIEW `م` AS SELECT SubjectID AS `شناسه`, SubjectName AS `دارد` FROM subjects;
CREATE OR REPLACE VIEW `اطلاعات_بارگزاری_امتحان` AS
  SELECT ExamID AS `شناسه`, ExamName AS `عنوان`, MaxGrade AS `حد_اعلا`, ExamID AS `بارگذاری_آزمون_شناسه`,
         SubjectID AS `درس_مجازی_شناسه`, NULL AS `واقعی_شناسه`, ExamRound AS `ترتیب`
  FROM exams;
CREATE OR REPLACE VIEW `نتیجه_آزمون_ها` AS
  SELECT g.ExamGradeID AS `شناسه`, g.StudentID AS `عضویت_حوزه_شناسه`, g.ExamID AS `مجازی_شناسه`,
         IF(g.IsAbsent = 1, NULL, g.Score * 100 / e.MaxGrade) AS `درصد`, NULL AS `نمره`, e.ExamKind AS `وضعیت`,
         g.IsExcused AS `وضعیت_نهایی_جدول_اصلی`, -1 AS `تصدیق_نمرات`, 0 AS `ایجاد_از_غیبت`,
         e.MinPassGrade * 100 / e.MaxGrade AS `درصد_مقسم`, COALESCE(sub.SubjectType, 'Required') AS `فیلد_آزاد`,
         e.ExamDate AS `تاریخ`, g.IsAbsent AS `غایب`
  FROM exam_grades g JOIN exams e ON e.ExamID = g.ExamID LEFT JOIN subjects sub ON sub.SubjectID = e.SubjectID;

-- ---------------------------------------------------------------- university
CREATE TABLE IF NOT EXISTS courseregistrations (
  CourseRegID INT AUTO_INCREMENT PRIMARY KEY,
  StudentID INT NOT NULL,
  AcademicYearID INT NOT NULL,
  SubjectID INT NOT NULL,
  SectionID INT NULL,
  SemesterNo INT NOT NULL DEFAULT 1,
  CreditHours INT NOT NULL DEFAULT 3,
  RegistrationType VARCHAR(30) NULL,
  Score DECIMAL(10,2) NULL,
  LetterGrade VARCHAR(5) NULL,
  GradePoints DECIMAL(4,2) NULL,
  IsPassed TINYINT(1) NULL,
  Notes VARCHAR(500) NULL,
  IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  DeletedAt DATETIME NULL,
  CreatedBy INT NULL,
  UpdatedBy INT NULL,
  CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);
-- A registration's section, which the section filter and a teacher's load read, is the pupil's section that year.
CREATE OR REPLACE TRIGGER courseregistrations_Section BEFORE INSERT ON courseregistrations FOR EACH ROW
  SET NEW.SectionID = (SELECT SectionID FROM `grade year section` g WHERE g.StudentID = NEW.StudentID AND g.AcademicYearID = NEW.AcademicYearID LIMIT 1);
CREATE TABLE IF NOT EXISTS gpa_scale (
  GpaScaleID INT AUTO_INCREMENT PRIMARY KEY,
  MinScore DECIMAL(6,2) NOT NULL,
  LetterGrade VARCHAR(5) NOT NULL,
  GradePoints DECIMAL(4,2) NOT NULL,
  IsPassing TINYINT(1) NOT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS graduation_requirements (
  ReqID INT AUTO_INCREMENT PRIMARY KEY,
  StageID INT NOT NULL,
  ProgramName VARCHAR(200) NOT NULL,
  TotalCreditsRequired INT NOT NULL,
  MinimumGPA DECIMAL(4,2) NOT NULL,
  MaxYears INT NULL,
  Notes VARCHAR(500) NULL,
  CreatedBy INT NULL
);
-- A student as the GPA pages name them, with the grade of the latest year they are enrolled in.
CREATE OR REPLACE VIEW schoolers AS
  SELECT s.StudentID AS SchoolerID, s.FullName AS SchoolerFirstName, '' AS SchoolerLastName,
         (SELECT c.GradeID FROM StudentEnrollments e JOIN Classes c ON c.ClassID = e.ClassID
           WHERE e.StudentID = s.StudentID ORDER BY e.AcademicYearID DESC LIMIT 1) AS GradeID
  FROM students s;
-- The subjects a student may register for each semester: those on their section's, class's or
-- grade's study plan in the year.
CREATE OR REPLACE VIEW vw_registration_view AS
  SELECT DISTINCT e.StudentID, e.AcademicYearID, sem.SemesterNo, sub.SubjectID, sub.SubjectName, sub.SubjectCode,
         se.Name AS Stages, sub.CreditHours, sub.SubjectType,
         EXISTS (SELECT 1 FROM courseregistrations r WHERE r.StudentID = e.StudentID AND r.AcademicYearID = e.AcademicYearID
                  AND r.SubjectID = sub.SubjectID AND r.SemesterNo = sem.SemesterNo AND r.IsDeleted = 0) AS IsAlreadyRegistered
  FROM StudentEnrollments e
  LEFT JOIN Classes c ON c.ClassID = e.ClassID
  LEFT JOIN Sections se ON se.SectionID = e.SectionID
  JOIN class_subjects cs ON cs.AcademicYearID = e.AcademicYearID
   AND (cs.SectionID = e.SectionID OR (cs.SectionID IS NULL AND (cs.ClassID = e.ClassID OR (cs.ClassID IS NULL AND cs.GradeID = c.GradeID))))
  JOIN subjects sub ON sub.SubjectID = cs.SubjectID
  CROSS JOIN (SELECT 1 AS SemesterNo UNION SELECT 2) sem;

-- ---------------------------------------------------------------- kindergarten
CREATE TABLE IF NOT EXISTS skill_categories (
  CategoryID INT AUTO_INCREMENT PRIMARY KEY, CategoryName VARCHAR(120) NOT NULL, CategoryType VARCHAR(40) NOT NULL DEFAULT '',
  Icon VARCHAR(40) NULL, DisplayOrder INT NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS skills (
  SkillID INT AUTO_INCREMENT PRIMARY KEY, CategoryID INT NOT NULL, SkillName VARCHAR(200) NOT NULL,
  MinAge INT NULL, MaxAge INT NULL, DisplayOrder INT NOT NULL DEFAULT 0, IsActive TINYINT(1) NOT NULL DEFAULT 1);
-- No page edits the skill catalogue, so the schema ships the plainest one an assessment needs.
INSERT INTO skill_categories (CategoryID, CategoryName, CategoryType, DisplayOrder)
SELECT 1, 'المهارات الحركية', 'motor', 1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM skill_categories WHERE CategoryID = 1);
INSERT INTO skills (SkillID, CategoryID, SkillName, MinAge, MaxAge, DisplayOrder)
SELECT n.id, 1, n.name, 3, 6, n.id FROM (SELECT 1 AS id, 'يمسك القلم بشكل صحيح' AS name UNION ALL SELECT 2, 'يقفز على قدم واحدة'
  UNION ALL SELECT 3, 'يرمي الكرة ويلتقطها') n WHERE NOT EXISTS (SELECT 1 FROM skills WHERE SkillID = n.id);
CREATE TABLE IF NOT EXISTS student_skill_assessments (
  AssessmentID INT AUTO_INCREMENT PRIMARY KEY, StudentID INT NOT NULL, SkillID INT NOT NULL, assessment_date DATE NOT NULL,
  proficiency_level INT NOT NULL, `Level` INT NULL, Notes VARCHAR(500) NULL, created_by INT NULL);
CREATE TABLE IF NOT EXISTS kindergarten_activities (
  ActivityID INT AUTO_INCREMENT PRIMARY KEY, AcademicYearID INT NOT NULL, ClassID INT NULL, SectionID INT NULL,
  activity_date DATE NOT NULL, activity_type VARCHAR(40) NOT NULL DEFAULT '', title VARCHAR(200) NOT NULL,
  description TEXT NULL, notes TEXT NULL, mood_overall VARCHAR(40) NULL, created_by INT NULL);
CREATE TABLE IF NOT EXISTS student_daily_notes (
  NoteID INT AUTO_INCREMENT PRIMARY KEY, StudentID INT NOT NULL, note_date DATE NOT NULL, notes TEXT NULL,
  BehaviorNote VARCHAR(500) NULL, AppetiteLevel INT NULL, MealsEaten VARCHAR(200) NULL, snack_items VARCHAR(200) NULL,
  ToiletingNotes VARCHAR(500) NULL, MentalReadiness TEXT NULL,
  parent_message TEXT NULL, sent_to_parent TINYINT(1) NOT NULL DEFAULT 0, sent_at DATETIME NULL, created_by INT NULL,
  UNIQUE KEY uq_student_daily_note (StudentID, note_date));
-- A section that teaches another class besides its own.
CREATE TABLE IF NOT EXISTS section_class_assignments (SectionID INT NOT NULL, ClassID INT NOT NULL, PRIMARY KEY (SectionID, ClassID));

-- Saves one child's note for a day: the day's row is created or replaced. Each value goes to the
-- column KindergartenService.ReadNote reads that field back from.
DROP PROCEDURE IF EXISTS sp_upsert_student_daily_note;
DELIMITER //
CREATE PROCEDURE sp_upsert_student_daily_note(IN p_student INT, IN p_date DATE, IN p_mood VARCHAR(200), IN p_appetite VARCHAR(200),
  IN p_nap INT, IN p_toilet VARCHAR(500), IN p_behavior VARCHAR(500), IN p_health VARCHAR(500), IN p_achievement TEXT,
  IN p_parent TEXT, IN p_by INT)
BEGIN
  INSERT INTO student_daily_notes (StudentID, note_date, notes, BehaviorNote, AppetiteLevel, MealsEaten, snack_items,
                                   ToiletingNotes, MentalReadiness, parent_message, created_by)
  VALUES (p_student, p_date, p_mood, p_appetite, p_nap, p_toilet, p_behavior, p_health, p_achievement, p_parent, p_by)
  ON DUPLICATE KEY UPDATE NoteID = LAST_INSERT_ID(NoteID), notes = p_mood, BehaviorNote = p_appetite, AppetiteLevel = p_nap,
    MealsEaten = p_toilet, snack_items = p_behavior, ToiletingNotes = p_health, MentalReadiness = p_achievement,
    parent_message = p_parent;
END//
DELIMITER ;

-- ---------------------------------------------------------------- analytics
-- Marks as the analytics page averages them per grade.
CREATE OR REPLACE VIEW student_results AS
  SELECT g.StudentID AS Student_ID, e.GradeID AS Grade_id, g.Score, e.MinPassGrade AS PassThreshold, e.AcademicYearID AS AcademicYear_id
  FROM exam_grades g JOIN exams e ON e.ExamID = g.ExamID;
-- Fee and attendance figures it reads.
CREATE TABLE IF NOT EXISTS fee_payments (id INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE fee_payments ADD COLUMN IF NOT EXISTS PaymentDate DATE NULL, ADD COLUMN IF NOT EXISTS PaidAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS Status VARCHAR(20) NULL;
CREATE TABLE IF NOT EXISTS other_income_invoices (id INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE other_income_invoices ADD COLUMN IF NOT EXISTS PaidDate DATE NULL, ADD COLUMN IF NOT EXISTS PaidAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS Status VARCHAR(20) NULL;
CREATE TABLE IF NOT EXISTS tuition_installments (id INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE tuition_installments ADD COLUMN IF NOT EXISTS PaymentDate DATE NULL, ADD COLUMN IF NOT EXISTS AmountPaid DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS Status VARCHAR(20) NULL;
CREATE TABLE IF NOT EXISTS student_tuitions (id INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE student_tuitions ADD COLUMN IF NOT EXISTS Student_id INT NULL, ADD COLUMN IF NOT EXISTS DueAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS PaidAmount DECIMAL(18,4) NULL;
CREATE TABLE IF NOT EXISTS fee_structures (id INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE fee_structures ADD COLUMN IF NOT EXISTS AcademicYear_id INT NULL, ADD COLUMN IF NOT EXISTS AmountDue DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS IsActive TINYINT(1) NOT NULL DEFAULT 1;
CREATE TABLE IF NOT EXISTS daily_roll_call (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE daily_roll_call ADD COLUMN IF NOT EXISTS AcademicYear_id INT NULL;
CREATE TABLE IF NOT EXISTS student_attendance (id INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE student_attendance ADD COLUMN IF NOT EXISTS Student_id INT NULL, ADD COLUMN IF NOT EXISTS RollCall_id INT NULL,
  ADD COLUMN IF NOT EXISTS AttendanceDate DATE NULL, ADD COLUMN IF NOT EXISTS Status VARCHAR(20) NULL;
CREATE TABLE IF NOT EXISTS school_info (id INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE school_info ADD COLUMN IF NOT EXISTS CurrencyName VARCHAR(40) NULL;

-- The sections a teacher teaches (the user scope of a teacher): their section subject assignments.
CREATE OR REPLACE VIEW section_teachers AS
  SELECT DISTINCT SectionID AS section_id, StaffID AS teacher_staff_id FROM class_subjects
  WHERE SectionID IS NOT NULL AND StaffID IS NOT NULL AND IsDeleted = 0;

-- ---------------------------------------------------------------- session 2: class comparison, school forms, promotion
-- The comparison's term filter reads the term's own id from the term view as well.
CREATE OR REPLACE VIEW `ترم` AS SELECT ExamTermID AS `شناسه`, TermName AS `عنوان`, ExamTermID AS `ترم_شناسه` FROM exam_terms;

-- School info form: the academic year as fiscal_years and every active grade in every year (its
-- staff views stand in 50-staff.sql, after the staff tables).
CREATE OR REPLACE VIEW fiscal_years AS SELECT AcademicYearID AS fiscal_year_id, Name AS fiscal_year_name FROM AcademicYears;
CREATE OR REPLACE VIEW grade_level_years AS
  SELECT g.GradeID AS grade_level_id, y.AcademicYearID AS fiscal_year_id, (g.Status = 1 AND g.IsDeleted = 0) AS grade_is_active
  FROM Grades g CROSS JOIN AcademicYears y;
ALTER TABLE Sections
  ADD COLUMN IF NOT EXISTS grade_level_id INT NULL,
  ADD COLUMN IF NOT EXISTS fiscal_year_id INT NULL,
  ADD COLUMN IF NOT EXISTS section_sex VARCHAR(10) NULL,
  ADD COLUMN IF NOT EXISTS reference INT NOT NULL DEFAULT 4;
ALTER TABLE subjects ADD COLUMN IF NOT EXISTS item_name VARCHAR(150) AS (SubjectName) VIRTUAL;

-- Promotion: classes, sections and grades by NameAr and StatusCode, a section's year, stages as
-- curriculum stages, and the promotion history with the marks and statuses it reads.
ALTER TABLE Classes
  ADD COLUMN IF NOT EXISTS NameAr VARCHAR(120) AS (Name) VIRTUAL,
  ADD COLUMN IF NOT EXISTS StatusCode VARCHAR(10) AS (IF(Status = 1 AND IsDeleted = 0, 'active', 'inactive')) VIRTUAL;
ALTER TABLE Sections
  ADD COLUMN IF NOT EXISTS NameAr VARCHAR(120) AS (Name) VIRTUAL,
  ADD COLUMN IF NOT EXISTS StatusCode VARCHAR(10) AS (IF(Status = 1 AND IsDeleted = 0, 'active', 'inactive')) VIRTUAL,
  ADD COLUMN IF NOT EXISTS AcademicYearID INT NULL;
-- A new section takes its class's year and grade (the school-info form counts sections by them; every
-- section the structure saves is a class section, reference 4).
CREATE OR REPLACE TRIGGER Sections_AcademicYear BEFORE INSERT ON Sections FOR EACH ROW
  SET NEW.AcademicYearID = COALESCE(NEW.AcademicYearID, (SELECT c.AcademicYearID FROM Classes c WHERE c.ClassID = NEW.ClassID)),
      NEW.fiscal_year_id = NEW.AcademicYearID,
      NEW.grade_level_id = (SELECT c.GradeID FROM Classes c WHERE c.ClassID = NEW.ClassID);
ALTER TABLE Grades
  ADD COLUMN IF NOT EXISTS NameAr VARCHAR(120) AS (Name) VIRTUAL,
  ADD COLUMN IF NOT EXISTS CurriculumStageID INT AS (StageID) VIRTUAL;
CREATE OR REPLACE VIEW curriculum_stages AS SELECT StageID AS ID, Name AS NameAr, SortOrder, InstitutionType, ParentType FROM Stages;
CREATE TABLE IF NOT EXISTS student_promotions (
  ID INT AUTO_INCREMENT PRIMARY KEY, StudentID INT NOT NULL, AcademicYearID INT NULL, SourceEnrollmentID INT NULL,
  FromGradeID INT NULL, ToGradeID INT NULL, FromSectionID INT NULL, ToSectionID INT NULL, TransitionCode VARCHAR(20) NOT NULL,
  Reason VARCHAR(500) NULL, CreatedBy INT NULL, CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS student_versions (
  ID INT AUTO_INCREMENT PRIMARY KEY, StudentID INT NOT NULL, Purpose VARCHAR(20) NOT NULL, AcademicYearID INT NULL,
  AdmissionID INT NULL, DeletedAt DATETIME NULL);
CREATE TABLE IF NOT EXISTS student_marks (
  ID INT AUTO_INCREMENT PRIMARY KEY, StudentID INT NOT NULL, AcademicYearID INT NOT NULL, FinalStatusCode VARCHAR(20) NULL);
CREATE TABLE IF NOT EXISTS final_statuses (Code VARCHAR(20) PRIMARY KEY, NameAr VARCHAR(100) NOT NULL);
CREATE TABLE IF NOT EXISTS iraqi_final_marks (
  ID INT AUTO_INCREMENT PRIMARY KEY, StudentID INT NOT NULL, AcademicYearID INT NOT NULL, StatusCode VARCHAR(20) NULL,
  StatusLabel VARCHAR(100) NULL, UpdatedAt DATETIME NULL);
-- Promotion and graduation close an enrolment with EndedAt/EndedBy; graduation also ends bus rides.
ALTER TABLE StudentEnrollments
  ADD COLUMN IF NOT EXISTS EndedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS EndedBy INT NULL;
CREATE OR REPLACE VIEW student_enrollments AS SELECT * FROM StudentEnrollments;
CREATE OR REPLACE VIEW transport_assignments AS
  SELECT AssignmentID AS ID, StudentID, IsActive, EndedAt AS EndDate, UpdatedByUserID AS UpdatedBy FROM tbl_PassengerAssignment;

-- ---------------------------------------------------------------- teacher dashboard
-- The teacher dashboard reads staff (and the user each is linked to), their subject assignments,
-- sections, timetable and pupils under icc_* names.
CREATE OR REPLACE VIEW icc_staff_user_map AS SELECT StaffId AS staff_id, UserID AS user_entry_id FROM users WHERE StaffId IS NOT NULL;
CREATE OR REPLACE VIEW icc_staff AS
  SELECT StaffID AS staffCode, FullName AS staffNameAra, StaffCode AS staffNo, JobTitle AS staffPosition, StaffType AS staffType,
         Phone AS staffPhone, Email AS staffEmail, Specialization AS staffSpecialization
  FROM staff WHERE IsDeleted = 0;
CREATE OR REPLACE VIEW icc_subjects AS SELECT SubjectID AS subjectCode, SubjectCode AS engSubj, SubjectName AS subjectName FROM subjects;
CREATE OR REPLACE VIEW icc_section_staff AS
  SELECT ClassSubjectID AS section_assgID, AcademicYearID AS year_id, SubjectID AS subject_id, ClassID AS class_id,
         SectionID AS section_id, StaffID AS staff_id, IsRequired AS is_required, WeeklyHours AS weekly_hours, GradeID AS grade_id
  FROM class_subjects WHERE StaffID IS NOT NULL;
CREATE OR REPLACE VIEW icc_section AS
  SELECT se.SectionID AS section_id, se.Name AS section_name, c.Name AS className, g.Name AS gradeName
  FROM Sections se JOIN Classes c ON c.ClassID = se.ClassID LEFT JOIN Grades g ON g.GradeID = c.GradeID;
CREATE OR REPLACE VIEW icc_section_staff_timetable AS
  SELECT s.Id AS sst_section_staff_timetableID, NULL AS section_staff_assgID, p.PeriodOrder AS timetable_id,
         s.DayOfWeekNo AS week_day_code, s.SubjectID AS subject_id, s.StaffID AS staff_id, p.StartTime AS startTime,
         p.EndTime AS endTime, NULL AS sst_to_date, sub.SubjectName AS subjectName, c.Name AS className,
         se.Name AS sectionName, r.RoomName AS roomName
  FROM school_schedule s JOIN school_periods p ON p.Id = s.PeriodID
  LEFT JOIN subjects sub ON sub.SubjectID = s.SubjectID
  LEFT JOIN Sections se ON se.SectionID = s.SectionID
  LEFT JOIN Classes c ON c.ClassID = COALESCE(s.ClassID, se.ClassID)
  LEFT JOIN school_rooms r ON r.Id = s.RoomID
  WHERE s.IsDeleted = 0;
CREATE OR REPLACE VIEW icc_section_student AS
  SELECT e.EnrollmentID AS enrollment_id, e.StudentID AS student_id, e.AcademicYearID AS student_year, e.ClassID AS class_id,
         e.SectionID AS section_id, se.Name AS section_name
  FROM StudentEnrollments e LEFT JOIN Sections se ON se.SectionID = e.SectionID WHERE e.Status = 'Active';
CREATE OR REPLACE VIEW icc_student AS
  SELECT id AS studentCode, full_name_ar AS full_name, full_name_en AS full_name_eng, student_code FROM students;
