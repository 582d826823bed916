-- Academics: academic years, stages, grades, classes and sections; subjects and class subjects;
-- exam terms, exams and marks; timetable; kindergarten; university courses.
-- One table holds each thing. Where the code spells the same thing under another table or column
-- name, the other name is a view of that table (or a generated column of it).

-- ---------------------------------------------------------------- academic years
CREATE TABLE IF NOT EXISTS sch_academic_year (
  id INT AUTO_INCREMENT PRIMARY KEY,
  year_name VARCHAR(100) NOT NULL,
  start_date DATE NULL,
  end_date DATE NULL,
  is_active TINYINT(1) NOT NULL DEFAULT 1,
  is_closed TINYINT(1) NOT NULL DEFAULT 0,
  notes VARCHAR(500) NULL,
  created_by INT NULL,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  is_deleted TINYINT(1) NOT NULL DEFAULT 0,
  is_visible TINYINT(1) NOT NULL DEFAULT 1,
  closed_at DATETIME NULL,
  closed_by INT NULL
);
-- columns of sch_academic_year for a table an earlier file creates
ALTER TABLE sch_academic_year
    ADD COLUMN IF NOT EXISTS year_name VARCHAR(100) NOT NULL,
    ADD COLUMN IF NOT EXISTS start_date DATE NULL,
    ADD COLUMN IF NOT EXISTS end_date DATE NULL,
    ADD COLUMN IF NOT EXISTS is_active TINYINT(1) NOT NULL DEFAULT 1,
    ADD COLUMN IF NOT EXISTS is_closed TINYINT(1) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS notes VARCHAR(500) NULL,
    ADD COLUMN IF NOT EXISTS created_by INT NULL,
    ADD COLUMN IF NOT EXISTS created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    ADD COLUMN IF NOT EXISTS is_deleted TINYINT(1) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS is_visible TINYINT(1) NOT NULL DEFAULT 1,
    ADD COLUMN IF NOT EXISTS closed_at DATETIME NULL,
    ADD COLUMN IF NOT EXISTS closed_by INT NULL;
ALTER TABLE sch_academic_year ADD COLUMN IF NOT EXISTS year_title VARCHAR(100) AS (year_name) VIRTUAL;

CREATE OR REPLACE VIEW AcademicYears AS
  SELECT id AS AcademicYearID, year_name AS Name, year_title AS YearName, start_date AS StartDate, end_date AS EndDate,
         is_active AS IsActive, is_active AS IsCurrent, is_closed AS IsClosed, closed_at AS ClosedAt, closed_by AS ClosedBy,
         is_deleted AS IsDeleted
  FROM sch_academic_year;

CREATE OR REPLACE VIEW academic_years AS
  SELECT id, id AS AcademicYearID, id AS academic_year_id, id AS year_id, id AS YearID,
         year_name AS name, year_name, year_name AS YearName, year_name AS NameAr, year_name AS AcademicYearName,
         is_active, is_active AS IsActive, is_active AS is_current, is_closed, is_closed AS IsClosed,
         start_date, end_date, id AS sort_order
  FROM sch_academic_year WHERE is_deleted = 0;

-- ---------------------------------------------------------------- stages
CREATE TABLE IF NOT EXISTS Stages (
  StageID INT AUTO_INCREMENT PRIMARY KEY,
  Name VARCHAR(120) NOT NULL
);
ALTER TABLE Stages
  ADD COLUMN IF NOT EXISTS SortOrder INT DEFAULT 0,
  ADD COLUMN IF NOT EXISTS IsHighSchoolDiplomaOption TINYINT(1) DEFAULT 0,
  ADD COLUMN IF NOT EXISTS IsBuiltIn TINYINT(1) DEFAULT 0,
  ADD COLUMN IF NOT EXISTS FormerName VARCHAR(120) NULL,
  ADD COLUMN IF NOT EXISTS Status TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS AcademicYearID INT NULL,
  ADD COLUMN IF NOT EXISTS StageCode VARCHAR(30) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS IsForSchool TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS IsForInstitute TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS IsVisible TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS DeletedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS InstitutionType VARCHAR(40) NULL,
  ADD COLUMN IF NOT EXISTS ParentType VARCHAR(40) NULL,
  ADD COLUMN IF NOT EXISTS StageName VARCHAR(120) AS (Name) VIRTUAL;

CREATE OR REPLACE VIEW sch_stage AS
  SELECT StageID AS id, AcademicYearID AS academic_year_id, StageCode AS stage_code, Name AS stage_name,
         SortOrder AS stage_order, IsForSchool AS is_for_school, IsForInstitute AS is_for_institute, Status AS is_active,
         IsDeleted AS is_deleted, IsVisible AS is_visible, DeletedAt AS deleted_at, InstitutionType, ParentType
  FROM Stages;

CREATE OR REPLACE VIEW SchoolStages AS SELECT StageID, StageName, StageCode FROM Stages;

-- ---------------------------------------------------------------- grades
CREATE TABLE IF NOT EXISTS Grades (
  GradeID INT AUTO_INCREMENT PRIMARY KEY,
  StageID INT NULL,
  Name VARCHAR(120) NOT NULL
);
ALTER TABLE Grades
  ADD COLUMN IF NOT EXISTS GradeTypeKey VARCHAR(30) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS GradeLevelNo INT NULL,
  ADD COLUMN IF NOT EXISTS IsGraduationGrade TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS SortOrder INT DEFAULT 0,
  ADD COLUMN IF NOT EXISTS Status TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS AcademicYearID INT NULL,
  ADD COLUMN IF NOT EXISTS IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS IsVisible TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS CreatedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS CreatedBy INT NULL,
  ADD COLUMN IF NOT EXISTS UpdatedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS UpdatedBy INT NULL,
  ADD COLUMN IF NOT EXISTS GradeName VARCHAR(120) AS (Name) VIRTUAL,
  ADD COLUMN IF NOT EXISTS GradeCode VARCHAR(30) AS (GradeTypeKey) VIRTUAL;

CREATE OR REPLACE VIEW sch_grade AS
  SELECT GradeID AS id, StageID AS stage_id, AcademicYearID AS academic_year_id, GradeTypeKey AS grade_code, Name AS grade_name,
         SortOrder AS grade_order, IsGraduationGrade AS is_terminal, Status AS is_active, IsDeleted AS is_deleted, IsVisible AS is_visible
  FROM Grades;

CREATE OR REPLACE VIEW school_grades AS SELECT GradeID AS id, StageID AS stage_id, Name AS name FROM Grades;

CREATE OR REPLACE VIEW SchoolGrades AS SELECT GradeID, StageID, GradeName, GradeCode, SortOrder FROM Grades;

-- ---------------------------------------------------------------- classes
CREATE TABLE IF NOT EXISTS Classes (
  ClassID INT AUTO_INCREMENT PRIMARY KEY,
  AcademicYearID INT NULL,
  GradeID INT NULL,
  Name VARCHAR(120) NOT NULL
);
ALTER TABLE Classes
  ADD COLUMN IF NOT EXISTS ClassCode VARCHAR(30) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS Capacity INT NULL,
  ADD COLUMN IF NOT EXISTS CustomClassTypeID INT NULL,
  ADD COLUMN IF NOT EXISTS SortOrder INT DEFAULT 0,
  ADD COLUMN IF NOT EXISTS StudentCount INT DEFAULT 0,
  ADD COLUMN IF NOT EXISTS RoomNumber VARCHAR(30) NULL,
  ADD COLUMN IF NOT EXISTS Status TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS IsVisible TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS CreatedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS CreatedBy INT NULL,
  ADD COLUMN IF NOT EXISTS UpdatedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS UpdatedBy INT NULL,
  ADD COLUMN IF NOT EXISTS ClassName VARCHAR(120) AS (Name) VIRTUAL,
  ADD COLUMN IF NOT EXISTS GradeLevelID INT AS (GradeID) VIRTUAL;

CREATE OR REPLACE VIEW sch_class AS
  SELECT ClassID AS id, AcademicYearID AS academic_year_id, GradeID AS grade_id, ClassCode AS class_code, Name AS class_name,
         Capacity AS capacity, Status AS is_active, IsDeleted AS is_deleted, IsVisible AS is_visible
  FROM Classes;

-- ---------------------------------------------------------------- sections
CREATE TABLE IF NOT EXISTS Sections (
  SectionID INT AUTO_INCREMENT PRIMARY KEY,
  ClassID INT NOT NULL,
  Name VARCHAR(120) NOT NULL
);
ALTER TABLE Sections
  ADD COLUMN IF NOT EXISTS GradeID INT NULL,
  ADD COLUMN IF NOT EXISTS SectionCode VARCHAR(30) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS Capacity INT NULL,
  ADD COLUMN IF NOT EXISTS SchoolID INT DEFAULT 0,
  ADD COLUMN IF NOT EXISTS RoomNumber VARCHAR(30) NULL,
  ADD COLUMN IF NOT EXISTS RoomCode VARCHAR(30) NULL,
  ADD COLUMN IF NOT EXISTS FloorNumber INT DEFAULT 0,
  ADD COLUMN IF NOT EXISTS GenderType VARCHAR(20) NULL,
  ADD COLUMN IF NOT EXISTS Status TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS IsVisible TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS CreatedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS CreatedBy INT NULL,
  ADD COLUMN IF NOT EXISTS UpdatedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS UpdatedBy INT NULL,
  ADD COLUMN IF NOT EXISTS SectionName VARCHAR(120) AS (Name) VIRTUAL;

CREATE OR REPLACE VIEW sch_section AS
  SELECT SectionID AS id, ClassID AS class_id, SectionCode AS section_code, Name AS section_name, Capacity AS capacity,
         Status AS is_active, IsDeleted AS is_deleted, IsVisible AS is_visible
  FROM Sections;

CREATE OR REPLACE VIEW school_grade_sections AS SELECT SectionID AS id, ClassID AS class_id, Name AS name FROM Sections;

-- ---------------------------------------------------------------- enrolments (a student's class and section in a year)
CREATE TABLE IF NOT EXISTS StudentEnrollments (
  EnrollmentID INT AUTO_INCREMENT PRIMARY KEY,
  StudentID INT NOT NULL
);
ALTER TABLE StudentEnrollments
  ADD COLUMN IF NOT EXISTS AcademicYearID INT NULL,
  ADD COLUMN IF NOT EXISTS ClassID INT NULL,
  ADD COLUMN IF NOT EXISTS SectionID INT NULL,
  ADD COLUMN IF NOT EXISTS Status VARCHAR(20) NOT NULL DEFAULT 'Active';

CREATE OR REPLACE VIEW sch_enrollment AS
  SELECT EnrollmentID AS id, StudentID AS student_id, AcademicYearID AS academic_year_id, ClassID AS class_id,
         SectionID AS section_id, Status AS status, 0 AS is_deleted, 1 AS is_visible
  FROM StudentEnrollments;

-- ---------------------------------------------------------------- structure listings
CREATE OR REPLACE VIEW vw_StagesComplete AS
  SELECT s.StageID, s.Name, s.SortOrder, s.IsHighSchoolDiplomaOption, s.IsBuiltIn, s.FormerName, s.Status,
         s.InstitutionType, s.ParentType,
         (SELECT COUNT(*) FROM Grades g WHERE g.StageID = s.StageID AND g.IsDeleted = 0) AS GradeCount
  FROM Stages s WHERE s.IsDeleted = 0;

CREATE OR REPLACE VIEW vw_ClassesComplete AS
  SELECT c.ClassID, c.SortOrder, st.Name AS StageName, c.GradeID, g.Name AS GradeName, c.Name, g.GradeTypeKey,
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
