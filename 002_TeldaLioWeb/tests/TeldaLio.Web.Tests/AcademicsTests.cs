using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace TeldaLio.Web.Tests;

[Collection("app")]
public sealed class AcademicsTests(AppFixture app)
{
    private static string Tag() => Guid.NewGuid().ToString("N")[..6];

    // One sign-in for the class: the login route allows only a few sign-ins a minute.
    private static HttpClient? _admin;
    private async Task<HttpClient> Admin() => _admin ??= await app.AdminAsync();

    private static async Task<JsonElement> Ok(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        return JsonDocument.Parse(text).RootElement;
    }

    private static async Task<JsonElement> Post(HttpClient c, string url, object body) => await Ok(await c.PostAsJsonAsync(url, body));
    private static async Task<JsonElement> Get(HttpClient c, string url) => await Ok(await c.GetAsync(url));

    private sealed record Structure(int Year, int Stage, int Grade, int Class, int Section1, int Section2);

    /// <summary>A year (not active, so the setup's year stays current) with one stage, grade and
    /// class and two sections.</summary>
    private static async Task<Structure> NewStructureAsync(HttpClient c, string tag)
    {
        var year = await Post(c, "/api/structure/academic-years", new { yearName = $"Y-{tag}", startDate = "2030-09-01", endDate = "2031-06-30", isActive = false, isClosed = false, notes = "" });
        var yearId = year.GetProperty("academicYearID").GetInt32();
        var stage = await Post(c, "/api/structure/stages", new { stageCode = "P" + tag, stageName = $"Primary {tag}", stageOrder = 1, isForSchool = true, isForInstitute = false, isActive = true });
        var stageId = stage.GetProperty("stageID").GetInt32();
        var grade = await Post(c, "/api/structure/grades", new { stageID = stageId, gradeCode = "G" + tag, gradeName = $"Fourth {tag}", gradeOrder = 4, isActive = true });
        var gradeId = grade.GetProperty("gradeID").GetInt32();
        var cls = await Post(c, "/api/structure/classes", new { academicYearID = yearId, gradeID = gradeId, classCode = "C" + tag, className = $"4A {tag}", capacity = 30, isActive = true });
        var classId = cls.GetProperty("classID").GetInt32();
        var s1 = await Post(c, "/api/structure/sections", new { classID = classId, sectionCode = "S1", sectionName = $"S1 {tag}", capacity = 15, isActive = true });
        var s2 = await Post(c, "/api/structure/sections", new { classID = classId, sectionCode = "S2", sectionName = $"S2 {tag}", capacity = 15, isActive = true });
        return new(yearId, stageId, gradeId, classId, s1.GetProperty("sectionID").GetInt32(), s2.GetProperty("sectionID").GetInt32());
    }

    [Fact]
    public async Task Structure_is_built_year_to_sections_and_listed_and_summarised()
    {
        var c = await Admin();
        var tag = Tag();
        var s = await NewStructureAsync(c, tag);

        var years = await Get(c, "/api/structure/academic-years");
        Assert.Contains(years.EnumerateArray(), y => y.GetProperty("academicYearID").GetInt32() == s.Year);
        var cls = (await Get(c, $"/api/structure/classes?yearId={s.Year}")).EnumerateArray().Single(x => x.GetProperty("classID").GetInt32() == s.Class);
        Assert.Equal(($"Y-{tag}", "C" + tag, 30), (cls.GetProperty("yearName").GetString(), cls.GetProperty("classCode").GetString(), cls.GetProperty("capacity").GetInt32()));
        var sections = await Get(c, $"/api/structure/sections?classId={s.Class}");
        Assert.Equal(2, sections.GetArrayLength());
        Assert.Equal(("S1", 15, $"4A {tag}"), (sections[0].GetProperty("sectionCode").GetString(), sections[0].GetProperty("capacity").GetInt32(), sections[0].GetProperty("className").GetString()));
        var summary = await Get(c, "/api/structure");
        Assert.Contains(summary.GetProperty("sections").EnumerateArray(), x => x.GetProperty("id").GetInt32() == s.Section1);
        Assert.Contains(summary.GetProperty("stages").EnumerateArray(), x => x.GetProperty("id").GetInt32() == s.Stage);
        Assert.Contains(summary.GetProperty("grades").EnumerateArray(), x => x.GetProperty("id").GetInt32() == s.Grade);
        var grade = (await Get(c, "/api/structure/grades")).EnumerateArray().Single(g => g.GetProperty("gradeID").GetInt32() == s.Grade);
        Assert.Equal(($"Fourth {tag}", $"Primary {tag}", 4, 1), (grade.GetProperty("gradeName").GetString(), grade.GetProperty("stageName").GetString(), grade.GetProperty("gradeOrder").GetInt32(), grade.GetProperty("classCount").GetInt32()));
        var stage = (await Get(c, "/api/structure/stages")).EnumerateArray().Single(g => g.GetProperty("stageID").GetInt32() == s.Stage);
        Assert.Equal(("P" + tag, $"Primary {tag}", true), (stage.GetProperty("stageCode").GetString(), stage.GetProperty("stageName").GetString(), stage.GetProperty("isForSchool").GetBoolean()));

        // A grade needs a stage.
        Assert.False((await c.PostAsJsonAsync("/api/structure/grades", new { stageID = 0, gradeCode = "X", gradeName = "X", gradeOrder = 1, isActive = true })).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Closed_year_refuses_new_classes_until_reopened_and_needs_a_reason()
    {
        var c = await Admin();
        var s = await NewStructureAsync(c, Tag());
        Assert.False((await c.PostAsJsonAsync($"/api/structure/academic-years/{s.Year}/close", new { reason = "x" })).IsSuccessStatusCode);
        var closed = await Post(c, $"/api/structure/academic-years/{s.Year}/close", new { reason = "year ended" });
        Assert.True(closed.GetProperty("isClosed").GetBoolean());

        var newClass = new { academicYearID = s.Year, gradeID = s.Grade, classCode = "Z", className = "Closed Z", capacity = 10, isActive = true };
        Assert.False((await c.PostAsJsonAsync("/api/structure/classes", newClass)).IsSuccessStatusCode);
        Assert.False((await c.PostAsJsonAsync($"/api/structure/academic-years/{s.Year}/close", new { reason = "again" })).IsSuccessStatusCode);

        await Post(c, $"/api/structure/academic-years/{s.Year}/reopen", new { reason = "entered too early" });
        await Post(c, "/api/structure/classes", newClass);
    }

    [Fact]
    public async Task Copying_a_year_copies_its_classes_and_sections()
    {
        var c = await Admin();
        var tag = Tag();
        var s = await NewStructureAsync(c, tag);
        var copy = await Post(c, $"/api/structure/academic-years/{s.Year}/copy", new
        {
            newYear = new { yearName = $"Y2-{tag}", startDate = "2031-09-01", endDate = "2032-06-30", isActive = false, isClosed = false, notes = "" },
            copySubjectAssignments = true,
        });
        Assert.Equal(1, copy.GetProperty("classesCopied").GetInt32());
        Assert.Equal(2, copy.GetProperty("sectionsCopied").GetInt32());
        var newYear = copy.GetProperty("newYearID").GetInt32();
        var classes = await Get(c, $"/api/structure/classes?yearId={newYear}");
        Assert.Equal(s.Grade, classes.EnumerateArray().Single().GetProperty("gradeID").GetInt32());
    }

    [Fact]
    public async Task Deleting_keeps_rows_that_others_still_use_and_removes_the_rest()
    {
        var c = await Admin();
        var s = await NewStructureAsync(c, Tag());
        var grade = await Ok(await c.DeleteAsync($"/api/structure/grades/{s.Grade}"));
        Assert.Equal("soft_deleted", grade.GetProperty("action").GetString());
        var cls = await Ok(await c.DeleteAsync($"/api/structure/classes/{s.Class}"));
        Assert.Equal("soft_deleted", cls.GetProperty("action").GetString());
        var section = await Ok(await c.DeleteAsync($"/api/structure/sections/{s.Section2}"));
        Assert.Equal("deleted", section.GetProperty("action").GetString());
        Assert.DoesNotContain((await Get(c, $"/api/structure/sections?classId={s.Class}")).EnumerateArray(),
            x => x.GetProperty("sectionID").GetInt32() == s.Section2);
        Assert.False((await c.DeleteAsync("/api/structure/academic-years/999999")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Subjects_defined_for_a_grade_reach_its_study_plan_and_sections()
    {
        var c = await Admin();
        var tag = Tag();
        var s = await NewStructureAsync(c, tag);
        var defined = await Post(c, "/api/school/subjects/bulk-define", new
        {
            academicYearID = s.Year, targetGradeIDs = new[] { s.Grade },
            subjects = new[] { new { subjectCode = "AR" + tag, subjectName = "Arabic", weeklyPeriods = 5 }, new { subjectCode = "SC" + tag, subjectName = "Science", weeklyPeriods = 3 } },
        });
        Assert.Equal(2, defined.GetProperty("subjectsCreatedOrUpdated").GetInt32());
        Assert.Equal(2, defined.GetProperty("sectionAssignmentsUpdated").GetInt32());
        var rows = await Get(c, $"/api/school/subjects/class-assignments?yearId={s.Year}&sectionId={s.Section1}");
        Assert.Equal(2, rows.GetArrayLength());
        var arabic = rows.EnumerateArray().Single(r => r.GetProperty("subjectName").GetString() == "Arabic");
        Assert.Equal(5, arabic.GetProperty("weeklyHours").GetInt32());

        // A subject on a plan cannot be deleted; its assignment can be removed.
        var subjectId = arabic.GetProperty("subjectID").GetInt32();
        Assert.False((await c.DeleteAsync($"/api/school/subjects/{subjectId}")).IsSuccessStatusCode);
        Assert.True((await Ok(await c.DeleteAsync($"/api/school/subjects/class-assignments/{arabic.GetProperty("classSubjectID").GetInt32()}"))).GetBoolean());
        Assert.False((await c.PostAsJsonAsync("/api/school/subjects/bulk-define", new { academicYearID = s.Year, targetGradeIDs = Array.Empty<int>(), subjects = Array.Empty<object>() })).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Subjects_assigned_in_bulk_feed_the_timetable_demand()
    {
        var c = await Admin();
        var tag = Tag();
        var s = await NewStructureAsync(c, tag);
        await Post(c, "/api/school/subjects/bulk-define", new
        {
            academicYearID = s.Year, targetGradeIDs = new[] { s.Grade }, applyToStudyPlans = false, applyToAllSections = false,
            subjects = new[] { new { subjectCode = "MA" + tag, subjectName = $"Maths {tag}", weeklyPeriods = 4 } },
        });
        var subject = (await Get(c, $"/api/school/subject-print?docKey=report_card&gradeId={s.Grade}")).GetProperty("items")
            .EnumerateArray().Single(i => i.GetProperty("subjectName").GetString() == $"Maths {tag}").GetProperty("subjectID").GetInt32();
        var bulk = await Post(c, "/api/school/subjects/class-assignments/bulk", new
        {
            academicYearID = s.Year, sectionIDs = new[] { s.Section1, s.Section2 },
            lines = new[] { new { subjectID = subject, staffID = 7001, weeklyHours = 4 } },
        });
        Assert.Equal(2, bulk.GetProperty("created").GetInt32());
        Assert.Equal(s.Class, (await Get(c, $"/api/school/subjects/class-assignments?yearId={s.Year}&sectionId={s.Section2}")).EnumerateArray().Single().GetProperty("classID").GetInt32());
        var demand = await Get(c, $"/api/school/schedule/generate/demand?yearId={s.Year}");
        Assert.Equal(8, demand.GetProperty("lessons").GetInt32());
        Assert.Equal(2, demand.GetProperty("sections").GetInt32());
    }

    [Fact]
    public async Task Subject_print_rules_are_saved_per_document_and_grade()
    {
        var c = await Admin();
        var tag = Tag();
        var s = await NewStructureAsync(c, tag);
        await Post(c, "/api/school/subjects/bulk-define", new
        {
            academicYearID = s.Year, targetGradeIDs = new[] { s.Grade },
            subjects = new[] { new { subjectCode = "HI" + tag, subjectName = $"History {tag}", weeklyPeriods = 2 } },
        });
        var url = $"/api/school/subject-print?docKey=class_report&gradeId={s.Grade}";
        var subject = (await Get(c, url)).GetProperty("items").EnumerateArray().Single(i => i.GetProperty("subjectName").GetString() == $"History {tag}").GetProperty("subjectID").GetInt32();
        // No screen writes a subject's Arabic display name; the list carries it under its own name.
        await InventorySeed.ScalarAsync(app, "UPDATE subjects SET DisplayNameAr = 'تاريخ' WHERE SubjectID = @s", ("@s", subject));
        var save = await c.PutAsJsonAsync("/api/school/subject-print", new { docKey = "class_report", gradeID = s.Grade, rows = new[] { new { subjectID = subject, isVisible = false, sortOrder = (int?)null, captionAr = (string?)null } } });
        await Ok(save);
        var item = (await Get(c, url)).GetProperty("items").EnumerateArray().Single(i => i.GetProperty("subjectID").GetInt32() == subject);
        Assert.False(item.GetProperty("isVisible").GetBoolean());
        Assert.True(item.GetProperty("hasRule").GetBoolean());
        Assert.Equal("تاريخ", item.GetProperty("displayNameAr").GetString());
        var unknown = await c.PutAsJsonAsync("/api/school/subject-print", new { docKey = "nope", gradeID = s.Grade, rows = Array.Empty<object>() });
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, unknown.StatusCode);
    }

    [Fact]
    public async Task The_curriculum_seed_gives_a_grade_the_catalogue_subjects_once()
    {
        var c = await Admin();
        var (tag, s) = (Tag(), await NewStructureAsync(c, Tag()));
        async Task<int[]> Seed(int grade)
        {
            var r = await Post(c, "/api/school/subjects/seed-iraqi-curriculum", new { academicYearID = s.Year, gradeID = grade });
            return [r.GetProperty("gradesSeeded").GetInt32(), r.GetProperty("subjectsCreatedOrUpdated").GetInt32(), r.GetProperty("studyPlansConfigured").GetInt32()];
        }
        Assert.Equal(new[] { 1, 9, 9 }, await Seed(s.Grade));
        Assert.Equal(new[] { 1, 0, 9 }, await Seed(s.Grade));
        // Another grade of the stage gets subjects of its own, and a first grade's rerun finds its own.
        async Task<int> Grade(string name, int order) => (await Post(c, "/api/structure/grades", new { stageID = s.Stage, gradeCode = "G" + order + tag, gradeName = name, gradeOrder = order, isActive = true })).GetProperty("gradeID").GetInt32();
        var fifth = await Grade("Fifth " + tag, 5);
        Assert.Equal(new[] { 1, 9, 9 }, await Seed(fifth));
        // Its rerun keeps the codes it was given, so no other subject shares one.
        Assert.Equal(new[] { 1, 0, 9 }, await Seed(fifth));
        Assert.Equal(0L, await InventorySeed.ScalarAsync(app, "SELECT COUNT(*) FROM subjects a JOIN subjects b ON b.SubjectCode = a.SubjectCode AND b.SubjectID <> a.SubjectID WHERE a.ClassId = @g", ("@g", fifth)));
        var first = await Grade("الصف الأول " + tag, 1);
        Assert.Equal(new[] { 1, 7, 7 }, await Seed(first));
        Assert.Equal(new[] { 1, 0, 7 }, await Seed(first));
        var rules = await Get(c, $"/api/school/schedule/rules?yearId={s.Year}");
        Assert.Contains(rules.GetProperty("subjects").EnumerateArray(), x => x.GetProperty("subjectName").GetString() == "الاجتماعيات");
    }

    [Fact]
    public async Task Periods_and_rooms_are_kept_and_a_period_needs_a_code()
    {
        var c = await Admin();
        var tag = Tag();
        var period = await Post(c, "/api/school/schedule/periods", new { periodID = (int?)null, periodCode = "P" + tag, periodName = $"First {tag}", startTime = "08:00", endTime = "08:45", periodOrder = 1, isActive = true });
        var room = await Post(c, "/api/school/schedule/rooms", new { roomID = (int?)null, roomCode = "R" + tag, roomName = $"Lab {tag}", capacity = 20, isActive = true });
        Assert.Contains((await Get(c, "/api/school/schedule/periods")).EnumerateArray(), p => p.GetProperty("Id").GetInt32() == period.GetProperty("id").GetInt32());
        Assert.Contains((await Get(c, "/api/school/schedule/rooms")).EnumerateArray(), r => r.GetProperty("RoomName").GetString() == $"Lab {tag}");
        var noCode = await c.PostAsJsonAsync("/api/school/schedule/periods", new { periodID = (int?)null, periodCode = "", periodName = "x", startTime = "09:00", endTime = "09:45", periodOrder = 2, isActive = true });
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, noCode.StatusCode);
        await Ok(await c.DeleteAsync($"/api/school/schedule/rooms/{room.GetProperty("id").GetInt32()}"));

        // Saving a lesson finds its year (it then stops at the rule book's hidden SQL).
        var s = await NewStructureAsync(c, tag);
        var entry = await c.PostAsJsonAsync("/api/school/schedule", new { scheduleID = (int?)null, academicYearID = s.Year, sectionID = s.Section1, subjectID = 1, staffID = (int?)null, roomID = (int?)null, dayOfWeekNo = 1, periodID = period.GetProperty("id").GetInt32() });
        Assert.DoesNotContain("سال تحصیلی پیدا نشد", await entry.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Timetable_rules_keep_stage_days_subject_caps_and_a_study_plan()
    {
        var c = await Admin();
        var tag = Tag();
        var s = await NewStructureAsync(c, tag);
        await Post(c, "/api/school/subjects/bulk-define", new
        {
            academicYearID = s.Year, targetGradeIDs = new[] { s.Grade }, applyToAllSections = false,
            subjects = new[] { new { subjectCode = "GE" + tag, subjectName = $"Geo {tag}", weeklyPeriods = 2 } },
        });
        // A stage day is kept only when it has fewer periods than the school day.
        for (var i = 0; i < 2; i++)
            await Post(c, "/api/school/schedule/periods", new { periodID = (int?)null, periodCode = $"Q{i}{tag}", periodName = $"Q{i} {tag}", startTime = "10:00", endTime = "10:40", periodOrder = 10 + i, isActive = true });
        await Post(c, "/api/school/schedule/rules/stage-days", new { stageID = s.Stage, days = new[] { new { dayOfWeekNo = 0, periodsCount = 1 } } });
        var rules = await Get(c, $"/api/school/schedule/rules?yearId={s.Year}");
        var stage = rules.GetProperty("stages").EnumerateArray().Single(x => x.GetProperty("stageID").GetInt32() == s.Stage);
        Assert.Single(stage.GetProperty("days").EnumerateArray());
        var subject = rules.GetProperty("subjects").EnumerateArray().Single(x => x.GetProperty("subjectName").GetString() == $"Geo {tag}").GetProperty("subjectID").GetInt32();
        // The approval sheet names the institution and its director.
        var info = await Get(c, "/api/settings/company-info");
        var approval = await Get(c, $"/api/school/schedule/rules/approval?yearId={s.Year}");
        Assert.Equal((info.GetProperty("directorName").GetString(), info.GetProperty("companyName").GetString()),
            (approval.GetProperty("directorName").GetString(), approval.GetProperty("institutionName").GetString()));
        await Post(c, $"/api/school/schedule/rules/subjects/{subject}", new { maxPerDay = 1, timePreference = "Morning" });
        Assert.False((await c.PostAsJsonAsync($"/api/school/schedule/rules/subjects/{subject}", new { maxPerDay = 1, timePreference = "Noon" })).IsSuccessStatusCode);

        await Post(c, $"/api/school/schedule/rules/study-plan/{s.Section1}", new { lines = new[] { new { subjectID = subject, subjectName = $"Geo {tag}", weeklyPeriods = 3 } } });
        Assert.Single((await Get(c, $"/api/school/schedule/rules/study-plan?gradeId={s.Section1}")).EnumerateArray());
        var plan = (await Get(c, $"/api/school/schedule/rules/study-plan/grades?yearId={s.Year}")).EnumerateArray().Single(g => g.GetProperty("gradeID").GetInt32() == s.Section1);
        Assert.Equal((1, 3), (plan.GetProperty("planLines").GetInt32(), plan.GetProperty("planPeriods").GetInt32()));
        var copied = await Post(c, $"/api/school/schedule/rules/study-plan/copy-from-sections?yearId={s.Year}", new { });
        Assert.Equal(1, copied.GetProperty("copied").GetInt32());

        // The standard template finds the subjects it made before, in a grade 1–3 section too.
        var firstGrade = (await Post(c, "/api/structure/grades", new { stageID = s.Stage, gradeCode = "F" + tag, gradeName = "الصف الأول " + tag, gradeOrder = 1, isActive = true })).GetProperty("gradeID").GetInt32();
        var firstClass = (await Post(c, "/api/structure/classes", new { academicYearID = s.Year, gradeID = firstGrade, classCode = "F" + tag, className = $"1A {tag}", capacity = 30, isActive = true })).GetProperty("classID").GetInt32();
        var firstSection = (await Post(c, "/api/structure/sections", new { classID = firstClass, sectionCode = "S1", sectionName = $"1S1 {tag}", capacity = 15, isActive = true })).GetProperty("sectionID").GetInt32();
        foreach (var section in new[] { s.Section2, firstSection })
        {
            async Task<string> Template() => (await Get(c, $"/api/school/schedule/rules/study-plan/standard-template?gradeId={section}")).ToString();
            Assert.Equal(await Template(), await Template());
        }
    }

    [Fact]
    public async Task University_scale_and_graduation_requirements_are_kept()
    {
        var c = await Admin();
        var tag = Tag();
        await Ok(await c.PostAsJsonAsync("/api/university/gpa-scale", new[]
        {
            new { scaleID = 0, minScore = 90m, letterGrade = "A", gradePoints = 4m, isPassing = true },
            new { scaleID = 0, minScore = 0m, letterGrade = "F", gradePoints = 0m, isPassing = false },
        }));
        Assert.Equal(2, (await Get(c, "/api/university/gpa-scale")).GetArrayLength());
        await Post(c, "/api/university/graduation-requirements", new { reqID = 0, stageID = 1, programName = $"BSc {tag}", totalCreditsRequired = 120, minimumGPA = 2m, maxYears = 6, notes = (string?)null });
        Assert.Contains((await Get(c, "/api/university/graduation-requirements")).EnumerateArray(), r => r.GetProperty("programName").GetString() == $"BSc {tag}");
        // A registration carries its pupil's section, which the section filter reads.
        var (s, _, good, _) = await MarkedExamAsync(c, tag);
        var subject = (await Get(c, $"/api/school/subjects/class-assignments?yearId={s.Year}&sectionId={s.Section1}"))[0].GetProperty("subjectID").GetInt32();
        await Post(c, "/api/university/registrations", new { studentId = good, subjectId = subject, yearId = s.Year, semesterNo = 1 });
        Assert.Equal(good, (await Get(c, $"/api/university/registrations?sectionId={s.Section1}")).EnumerateArray().Single().GetProperty("studentID").GetInt32());
    }

    [Fact]
    public async Task Kindergarten_activities_are_saved_listed_and_deleted_and_need_a_title()
    {
        var c = await Admin();
        var s = await NewStructureAsync(c, Tag());
        var activity = new { activityID = 0, academicYearID = s.Year, classID = s.Class, sectionID = (int?)null, activityDate = "2030-10-05", activityType = "art", title = "Painting", description = "colours", notes = (string?)null, mood = "happy" };
        var id = (await Post(c, "/api/kindergarten/activities", activity)).GetProperty("id").GetInt32();
        var list = await Get(c, $"/api/kindergarten/activities?yearId={s.Year}&date=2030-10-05&classId={s.Class}");
        Assert.Equal("Painting", list.EnumerateArray().Single().GetProperty("title").GetString());
        Assert.False((await c.PostAsJsonAsync("/api/kindergarten/activities", activity with { title = " " })).IsSuccessStatusCode);
        await Ok(await c.DeleteAsync($"/api/kindergarten/activities/{id}"));
        Assert.Equal(0, (await Get(c, $"/api/kindergarten/activities?yearId={s.Year}&date=2030-10-05")).GetArrayLength());

        // The shipped skill catalogue lets a skill be assessed.
        Assert.NotEqual(0, (await Get(c, "/api/kindergarten/skill-categories")).GetArrayLength());
        var skill = (await Get(c, "/api/kindergarten/skills"))[0].GetProperty("skillID").GetInt32();
        var pupil = await PupilAsync(c, s, s.Section1, "kg");
        await Post(c, $"/api/kindergarten/student/{pupil}/skills", new { skillID = skill, assessDate = "2030-10-05", level = 3, notes = "steady" });
        Assert.Equal(3, (await Get(c, $"/api/kindergarten/student/{pupil}/skills")).EnumerateArray().Single(x => x.GetProperty("skillID").GetInt32() == skill).GetProperty("level").GetInt32());
        // As of a date the nearest assessment counts; a skill never assessed keeps its own ids.
        await Post(c, $"/api/kindergarten/student/{pupil}/skills", new { skillID = skill, assessDate = "2030-11-05", level = 4, notes = "later" });
        var asOf = await Get(c, $"/api/kindergarten/student/{pupil}/skills?date=2030-10-06");
        Assert.Equal(3, asOf.EnumerateArray().Single(x => x.GetProperty("skillID").GetInt32() == skill).GetProperty("level").GetInt32());
        Assert.All(asOf.EnumerateArray(), x => Assert.True(x.GetProperty("studentID").GetInt32() == pupil && x.GetProperty("skillID").GetInt32() > 0));
    }

    [Fact]
    public async Task Class_comparison_and_analytics_answer_for_a_year()
    {
        var c = await Admin();
        var tag = Tag();
        var (s, _, good, _) = await MarkedExamAsync(c, tag);
        var comparison = await Get(c, $"/api/school/class-comparison?yearId={s.Year}");
        Assert.Equal($"Y-{tag}", comparison.GetProperty("yearName").GetString());
        // 36 and 8 of 40: 90 % and 20 %, one of two passes.
        var section = comparison.GetProperty("sections").EnumerateArray().Single();
        Assert.Equal(($"Fourth {tag}", 55m, 50m), (section.GetProperty("gradeName").GetString(), section.GetProperty("avgPct").GetDecimal(), section.GetProperty("passRate").GetDecimal()));
        Assert.Equal(good, comparison.GetProperty("topStudents")[0].GetProperty("studentID").GetInt32());
        // Only the payment dated within the year counts against its fees: 400 of 1000.
        await InventorySeed.ScalarAsync(app, "INSERT INTO fee_structures (AcademicYear_id, AmountDue) VALUES (@y, 1000); INSERT INTO fee_payments (PaymentDate, PaidAmount, Status) VALUES ('2030-10-01', 400, 'paid'), ('2020-10-01', 900, 'paid')", ("@y", s.Year));
        var analytics = await Get(c, $"/api/school/analytics?yearId={s.Year}");
        Assert.True(analytics.TryGetProperty("gradePerformance", out _));
        Assert.Equal((400m, 40m), (analytics.GetProperty("feeKpi").GetProperty("totalCollected").GetDecimal(), analytics.GetProperty("feeKpi").GetProperty("collectionRate").GetDecimal()));
        await Get(c, $"/api/school/class-comparison?yearId={s.Year}&gradeId={s.Grade}&termId=1");
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await c.GetAsync("/api/school/class-comparison?yearId=999999")).StatusCode);
    }

    [Fact]
    public async Task Transcript_settings_are_saved_per_year()
    {
        var c = await Admin();
        var s = await NewStructureAsync(c, Tag());
        var before = await Get(c, $"/api/school/transcripts/settings?yearId={s.Year}");
        Assert.Equal(0, before.GetProperty("settingID").GetInt32());
        await Post(c, "/api/school/transcripts/settings", new { academicYearID = s.Year, passPercent = 60m, gradeScaleJson = "[{\"min\":60,\"label\":\"pass\"},{\"min\":0,\"label\":\"fail\"}]", headerText = "H", footerText = "F", signatureLabel = "Head", showRank = true, showPercent = true, maxExamRounds = 2, maxFailedForCompletion = 3, decisionMarks = 5m, decisionRounds = 1, maxDecisionPerSubject = 5m, roundFinalGrade = false });
        var after = await Get(c, $"/api/school/transcripts/settings?yearId={s.Year}");
        Assert.Equal(60m, after.GetProperty("passPercent").GetDecimal());
        // Without a round-2 mode the default one is read back.
        Assert.Equal("WithCoursework", after.GetProperty("round2Mode").GetString());
    }

    private static async Task<int> PupilAsync(HttpClient c, Structure s, int section, string tag)
    {
        var phone = "0781" + Random.Shared.Next(1000000, 9999999);
        return (await Ok(await c.PostAsJsonAsync("/api/students", new
        {
            studentCode = "", fullNameAr = $"Pupil {tag} {phone[^4..]}", gender = "Male", birthDate = "2015-03-01", phone, address = "Baghdad",
            guardianName = $"Guardian {phone}", guardianPhone = "0770" + phone[^7..], relationType = "Father",
            academicYearID = s.Year, gradeID = s.Grade, classID = s.Class, sectionID = section,
        }))).GetProperty("studentID").GetInt32();
    }

    /// <summary>A term and an Arabic exam for the class, marked for two pupils of section 1.</summary>
    private static async Task<(Structure S, int Exam, int Good, int Weak)> MarkedExamAsync(HttpClient c, string tag)
    {
        var s = await NewStructureAsync(c, tag);
        await Post(c, "/api/school/subjects/bulk-define", new
        {
            academicYearID = s.Year, targetGradeIDs = new[] { s.Grade },
            subjects = new[] { new { subjectCode = "AR" + tag, subjectName = $"Arabic {tag}", weeklyPeriods = 5 } },
        });
        var subject = (await Get(c, $"/api/school/subjects/class-assignments?yearId={s.Year}&sectionId={s.Section1}"))[0].GetProperty("subjectID").GetInt32();
        var (good, weak) = (await PupilAsync(c, s, s.Section1, tag), await PupilAsync(c, s, s.Section1, tag));
        var term = await Post(c, "/api/school/exams/terms", new { academicYearID = s.Year, termCode = "T1", termName = "First term", startDate = "2030-09-15", endDate = "2031-01-15", isActive = true, notes = (string?)null });
        var exam = await Post(c, "/api/school/exams", new
        {
            examTermID = term.GetProperty("examTermID").GetInt32(), academicYearID = s.Year, classID = s.Class, sectionID = (int?)null, subjectID = subject,
            examCode = "AR1", examName = "Arabic monthly", examDate = "2030-10-10", startTime = "08:30:00", durationMinutes = 60, maxGrade = 40, minPassGrade = 20, notes = (string?)null,
        });
        var examId = exam.GetProperty("examID").GetInt32();
        Assert.True((await Post(c, $"/api/school/exams/{examId}/grades", new { grades = new[] { new { studentID = good, score = 36m, isAbsent = false, notes = "" }, new { studentID = weak, score = 8m, isAbsent = false, notes = "" } } })).GetBoolean());
        return (s, examId, good, weak);
    }

    [Fact]
    public async Task Exam_marks_are_entered_within_range_and_a_locked_exam_refuses_marks_and_deletion()
    {
        var c = await Admin();
        var (s, exam, good, weak) = await MarkedExamAsync(c, Tag());
        var marks = await Get(c, $"/api/school/exams/{exam}/grades");
        Assert.Equal(36m, marks.EnumerateArray().Single(m => m.GetProperty("studentID").GetInt32() == good).GetProperty("score").GetDecimal());
        Assert.False(marks.EnumerateArray().Single(m => m.GetProperty("studentID").GetInt32() == weak).GetProperty("isPassed").GetBoolean());
        Assert.Equal(1, (await Get(c, $"/api/school/exams?yearId={s.Year}")).GetProperty("total").GetInt32());
        // The parent report shows the mark against the exam's maximum and pass mark, and of three
        // installments the one past due and unpaid as overdue and due next.
        await InventorySeed.ScalarAsync(app, "INSERT INTO FeeInstallments (StudentID, DueDate, PayableAmount, PaidAmount) VALUES (@s, '2020-01-05', 100, 100), (@s, '2020-01-10', 100, 0), (@s, '2099-01-10', 100, 0)", ("@s", good));
        var report = await Get(c, $"/api/school/parent-report/{good}?yearId={s.Year}");
        var result = report.GetProperty("examTerms")[0].GetProperty("results")[0];
        Assert.Equal((40m, 20m, 36m), (result.GetProperty("maxGrade").GetDecimal(), result.GetProperty("minPassGrade").GetDecimal(), result.GetProperty("score").GetDecimal()));
        var fees = report.GetProperty("financial");
        Assert.Equal((3, 1, "2020-01-10T00:00:00"), (fees.GetProperty("totalInstallments").GetInt32(), fees.GetProperty("overdueCount").GetInt32(), fees.GetProperty("nextDueDate").GetString()));
        // An exam named final, given no kind, is a final exam.
        var listed = (await Get(c, $"/api/school/exams?yearId={s.Year}")).GetProperty("items")[0];
        var final = await Post(c, "/api/school/exams", new { examTermID = listed.GetProperty("examTermID").GetInt32(), academicYearID = s.Year, classID = s.Class, sectionID = (int?)null, subjectID = listed.GetProperty("subjectID").GetInt32(), examCode = "AR9", examName = "Arabic نهائي", examDate = "2030-12-10", startTime = "08:30:00", durationMinutes = 60, maxGrade = 100, minPassGrade = 50, notes = (string?)null });
        Assert.Equal("Final", final.GetProperty("examKind").GetString());
        Assert.False((await c.PostAsJsonAsync($"/api/school/exams/{exam}/grades", new { grades = new[] { new { studentID = good, score = 41m, isAbsent = false, notes = "" } } })).IsSuccessStatusCode);

        await Post(c, $"/api/school/exams/{exam}/lock", new { @lock = true });
        Assert.False((await c.PostAsJsonAsync($"/api/school/exams/{exam}/grades", new { grades = new[] { new { studentID = good, score = 30m, isAbsent = false, notes = "" } } })).IsSuccessStatusCode);
        Assert.False((await c.DeleteAsync($"/api/school/exams/{exam}")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Transcripts_rank_a_class_by_its_marks_and_promotion_lists_its_final_results()
    {
        var c = await Admin();
        var tag = Tag();
        var (s, _, good, weak) = await MarkedExamAsync(c, tag);
        var transcript = await Get(c, $"/api/school/transcripts/{good}?yearId={s.Year}");
        Assert.Equal(90m, transcript.GetProperty("grandPercentage").GetDecimal());
        Assert.StartsWith($"Pupil {tag}", transcript.GetProperty("fullNameAr").GetString());
        Assert.Equal($"S1 {tag}", transcript.GetProperty("sectionName").GetString());
        var rows = (await Get(c, $"/api/school/transcripts/class?classId={s.Class}&yearId={s.Year}")).GetProperty("rows");
        Assert.Equal(good, rows[0].GetProperty("studentID").GetInt32());
        var bySection = (await Get(c, $"/api/school/transcripts/class?sectionId={s.Section1}&yearId={s.Year}")).GetProperty("rows");
        Assert.Equal(2, bySection.GetArrayLength());
        Assert.StartsWith($"Pupil {tag}", bySection[0].GetProperty("fullNameAr").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await c.GetAsync($"/api/school/transcripts/class?yearId={s.Year}")).StatusCode);

        var candidates = await Get(c, $"/api/school/promotion/candidates?yearId={s.Year}&classId={s.Class}");
        Assert.Equal("Passed", candidates.EnumerateArray().Single(x => x.GetProperty("studentID").GetInt32() == good).GetProperty("finalStatus").GetString());
        Assert.NotEqual("Passed", candidates.EnumerateArray().Single(x => x.GetProperty("studentID").GetInt32() == weak).GetProperty("finalStatus").GetString());
        Assert.False((await c.PostAsJsonAsync("/api/school/promotion/execute", new { sourceYearID = s.Year, targetYearID = s.Year, studentIDs = new[] { good } })).IsSuccessStatusCode);
        // The pupil who passed graduates (its enrolment closes as completed); the one who did not is refused.
        var graduated = await Post(c, "/api/school/promotion/graduate", new { yearId = s.Year, studentIDs = new[] { weak, good } });
        Assert.Equal(1, graduated.GetProperty("promoted").GetInt32());
    }

    [Fact]
    public async Task Promotion_offers_the_next_grades_and_moves_a_passed_pupil_into_another_year()
    {
        var c = await Admin();
        var tag = Tag();
        var (s, _, good, weak) = await MarkedExamAsync(c, tag);
        var next = (await Post(c, "/api/structure/grades", new { stageID = s.Stage, gradeCode = "N" + tag, gradeName = $"Fifth {tag}", gradeOrder = 5, isActive = true })).GetProperty("gradeID").GetInt32();
        var options = await Get(c, $"/api/school/promotion/grades?currentGradeId={s.Grade}");
        Assert.Contains(options.EnumerateArray(), o => o.GetProperty("gradeID").GetInt32() == next && o.GetProperty("stageName").GetString() == $"Primary {tag}");
        var target = (await Post(c, "/api/structure/academic-years", new { yearName = $"N-{tag}", startDate = "2031-09-01", endDate = "2032-06-30", isActive = false, isClosed = false, notes = "" })).GetProperty("academicYearID").GetInt32();

        var candidate = (await Get(c, $"/api/school/promotion/candidates?yearId={s.Year}&classId={s.Class}&targetYearId={target}")).EnumerateArray().Single(x => x.GetProperty("studentID").GetInt32() == good);
        Assert.Equal(($"Fourth {tag}", $"4A {tag}", $"S1 {tag}", false), (candidate.GetProperty("gradeName").GetString(), candidate.GetProperty("className").GetString(), candidate.GetProperty("sectionName").GetString(), candidate.GetProperty("alreadyEnrolledNextYear").GetBoolean()));
        var result = await Post(c, "/api/school/promotion/execute", new { sourceYearID = s.Year, targetYearID = target, targetGradeID = next, studentIDs = new[] { good, weak } });
        Assert.Equal((1, 1), (result.GetProperty("promoted").GetInt32(), result.GetProperty("skipped").GetInt32()));
    }

    [Fact]
    public async Task Teacher_dashboard_and_staff_load_show_a_teachers_assignments()
    {
        var c = await Admin();
        var tag = Tag();
        var (s, _, good, weak) = await MarkedExamAsync(c, tag);
        var staff = await StaffTests.AddStaffAsync(c, $"Teacher {tag}");
        var subject = (await Get(c, $"/api/school/subjects/class-assignments?yearId={s.Year}&sectionId={s.Section1}"))[0].GetProperty("subjectID").GetInt32();
        await Post(c, "/api/school/subjects/class-assignments/bulk", new { academicYearID = s.Year, sectionIDs = new[] { s.Section1 }, lines = new[] { new { subjectID = subject, staffID = staff, weeklyHours = 5 } } });
        await Post(c, $"/api/school/staff/{staff}/subjects", new { subjectID = subject, academicYearID = s.Year, classID = s.Class, sectionID = s.Section1, isPrimaryTeacher = true });
        Assert.Equal($"S1 {tag}", (await Get(c, $"/api/school/staff/{staff}/subjects")).EnumerateArray().Single().GetProperty("sectionName").GetString());

        Assert.Contains((await Get(c, "/api/teacher/teachers")).EnumerateArray(), t => t.GetProperty("staffID").GetInt32() == staff);
        var board = await Get(c, $"/api/teacher/dashboard?yearId={s.Year}&staffId={staff}");
        var lesson = board.GetProperty("assignments").EnumerateArray().Single();
        Assert.Equal(($"4A {tag}", $"S1 {tag}", $"Arabic {tag}", 5), (lesson.GetProperty("className").GetString(), lesson.GetProperty("sectionName").GetString(), lesson.GetProperty("subjectName").GetString(), lesson.GetProperty("weeklyHours").GetInt32()));
        Assert.Equal(2, board.GetProperty("stats").GetProperty("studentCount").GetInt32());
        var pupils = await Get(c, $"/api/teacher/class-students?yearId={s.Year}&classId={s.Class}&staffId={staff}");
        Assert.Equal(new[] { good, weak }.Order(), pupils.EnumerateArray().Select(p => p.GetProperty("studentID").GetInt32()).Order());
        // A user linked to the staff record sees the teacher's own dashboard and pupils.
        var user = (await Post(c, "/api/users-management/users", new { userName = $"t{tag}", fullName = $"Teacher {tag}", password = "Teach#2026xy", roleID = 1, isActive = true })).GetProperty("userID").GetInt32();
        await Ok(await c.PutAsJsonAsync($"/api/users-management/users/{user}/staff-link", new { staffId = staff }));
        var teacher = await app.SignInAsync($"t{tag}", "Teach#2026xy");
        Assert.Equal(staff, (await Get(teacher, "/api/teacher/me")).GetProperty("staffId").GetInt32());
        Assert.Equal(2, (await Get(teacher, $"/api/teacher/class-students?yearId={s.Year}&classId={s.Class}")).GetArrayLength());

        // The staff load counts the same assignment in its year.
        var load = await Get(c, $"/api/school/staff-load?yearId={s.Year}");
        Assert.Equal($"Y-{tag}", load.GetProperty("yearName").GetString());
        Assert.Equal(5, load.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("staffID").GetInt32() == staff).GetProperty("plannedHours").GetInt32());
        // A specialty is a subject, named by the subject's name.
        var expert = (await Post(c, "/api/school/staff", new { staffCode = "X" + tag, fullName = $"Expert {tag}", staffType = "TEACHER", gender = "Male", hireDate = "2026-09-01", salaryAmount = 0, status = "ACTIVE", specialtySubjectID = subject })).GetProperty("staffID").GetInt32();
        Assert.Equal($"Arabic {tag}", (await Get(c, $"/api/school/staff-load?yearId={s.Year}")).GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("staffID").GetInt32() == expert).GetProperty("specialty").GetString());
    }

    [Fact]
    public async Task School_info_form_lists_the_years_grades()
    {
        var c = await Admin();
        var tag = Tag();
        var s = await NewStructureAsync(c, tag);
        await Post(c, "/api/school/staff", new { staffCode = "F" + tag, fullName = "Lina " + tag, staffType = "TEACHER", gender = "Female", hireDate = "2026-09-01", salaryAmount = 0, status = "ACTIVE" });
        var form = await Get(c, $"/api/school/forms/school-info?yearId={s.Year}");
        Assert.Equal($"Y-{tag}", form.GetProperty("yearName").GetString());
        Assert.Equal("Female", form.GetProperty("staff").EnumerateArray().Single(x => x.GetProperty("fullName").GetString() == "Lina " + tag).GetProperty("gender").GetString());
        Assert.Equal(2, form.GetProperty("grades").EnumerateArray().Single(g => g.GetProperty("gradeName").GetString() == $"Fourth {tag}").GetProperty("sections").GetInt32());
    }
}
