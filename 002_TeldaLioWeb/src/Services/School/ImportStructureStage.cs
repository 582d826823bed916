/*
 * Nested records form a four-level tree where stages hold grades, grades hold classes, and classes
 * hold sections, each level with a numeric ID and a name.
 */
using System.Collections.Generic;

namespace TeldaLio.Web.Services.School;

public sealed record ImportStructureStage(int StageID, string StageName, IReadOnlyList<ImportStructureGrade> Grades);

public sealed record ImportStructureGrade(int GradeID, string GradeName, IReadOnlyList<ImportStructureClass> Classes);

public sealed record ImportStructureClass(int ClassID, string ClassName, IReadOnlyList<ImportStructureSection> Sections);

/// <summary>
/// Sections are the leaves, carrying a code beside their name instead of a child list.
/// </summary>
public sealed record ImportStructureSection(int SectionID, string SectionName, string SectionCode);
