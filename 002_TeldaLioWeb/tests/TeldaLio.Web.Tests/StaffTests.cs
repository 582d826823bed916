using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using static TeldaLio.Web.Tests.AttendanceTests;

namespace TeldaLio.Web.Tests;

/// <summary>Staff records, cards, staff affairs (day sheet, leaves, advances), the Iraqi payroll
/// settings and service cards, staff load, transport, letters and notifications.</summary>
[Collection("app")]
public sealed class StaffTests(AppFixture app)
{
    private const string Staff = "/api/school/staff", Affairs = "/api/school/staff-affairs", Payroll = "/api/school/iraqi-payroll";

    /// <summary>The smallest JPEG (start and end markers around a JFIF header).</summary>
    internal static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 0, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0, 0xFF, 0xD9];

    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    internal static object StaffBody(string code, string name, decimal salary = 750000) => new
    {
        staffCode = code, fullName = name, staffType = "TEACHER", phone = "07701234567", departmentName = "Science",
        jobTitle = "Teacher", qualification = "BSc", hireDate = "2026-09-01", salaryAmount = salary, status = "ACTIVE",
    };

    internal static async Task<int> AddStaffAsync(HttpClient client, string name)
        => (await PostJson(client, Staff, StaffBody(Unique("S-"), name))).GetProperty("staffID").GetInt32();

    /// <summary>A student registered through the students part, in the given class or in none.</summary>
    private static async Task<int> AddStudentAsync(HttpClient client, int? gradeID = null, int? classID = null, int? sectionID = null, int? yearID = null)
    {
        var phone = "0781" + Random.Shared.Next(1000000, 9999999);
        return (await PostJson(client, "/api/students", new
        {
            studentCode = "", fullNameAr = Unique("Pupil "), gender = "Male", birthDate = "2015-03-01", phone, address = "Baghdad",
            guardianName = Unique("Guardian "), guardianPhone = "0770" + phone[^7..], relationType = "Father",
            academicYearID = yearID ?? await YearAsync(client), gradeID, classID, sectionID,
        })).GetProperty("studentID").GetInt32();
    }

    private static async Task<int> YearAsync(HttpClient client)
        => (await client.GetFromJsonAsync<JsonElement>("/api/students/lookups/years"))[0].GetProperty("id").GetInt32();

    [Fact]
    public async Task Staff_member_is_added_with_a_ledger_account_found_and_edited_and_a_taken_code_refused()
    {
        var client = await Admin(app);
        var (code, name) = (Unique("T-"), Unique("Huda "));
        var created = await PostJson(client, Staff, StaffBody(code, name));
        var id = created.GetProperty("staffID").GetInt32();
        Assert.True(created.GetProperty("accountID").GetInt32() > 0);
        Assert.Contains(name, created.GetProperty("accountName").GetString());
        Assert.StartsWith("2112", created.GetProperty("accountCode").GetString());

        object Edit(string iban) => new { staffCode = code, fullName = name + " Salman", staffType = "TEACHER", salaryAmount = 800000, status = "ACTIVE", bankName = "Rafidain", iban, bankAccountNo = "778" };
        var edited = await client.PutAsJsonAsync($"{Staff}/{id}", Edit("IQ98 NBIQ 8501 2345 6789 012"));
        Assert.True(edited.IsSuccessStatusCode, await edited.Content.ReadAsStringAsync());
        var found = await client.GetFromJsonAsync<JsonElement>($"{Staff}?q={name[5..]}");
        var row = Assert.Single(found.GetProperty("items").EnumerateArray());
        Assert.Equal(name + " Salman", row.GetProperty("fullName").GetString());
        Assert.Equal(800000m, row.GetProperty("salaryAmount").GetDecimal());
        Assert.Equal(("Rafidain", "IQ98NBIQ850123456789012"), (row.GetProperty("bankName").GetString(), row.GetProperty("iban").GetString()));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync($"{Staff}/{id}", Edit("IQ99 NBIQ 8501 2345 6789 012"))).StatusCode);

        Assert.False((await client.PostAsJsonAsync(Staff, StaffBody(code, "Someone Else"))).IsSuccessStatusCode);
        // An owner and an other with a blank code are each given a code of their own.
        foreach (var type in new[] { "OWNER", "OTHER" })
            await PostJson(client, Staff, new { staffCode = "", fullName = Unique(type), staffType = type, status = "ACTIVE" });
    }

    [Fact]
    public async Task Staff_member_without_history_is_deleted_after_the_dependency_check()
    {
        var client = await Admin(app);
        var id = await AddStaffAsync(client, "Leaving Clerk");
        var info = await client.GetFromJsonAsync<JsonElement>($"{Staff}/{id}/delete-info");
        Assert.True(info.GetProperty("canHardDelete").GetBoolean());
        Assert.True((await client.DeleteAsync($"{Staff}/{id}")).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Staff}/{id}")).StatusCode);
    }

    [Fact]
    public async Task Photo_is_stored_and_served_and_an_empty_upload_refused()
    {
        var client = await Admin(app);
        var name = Unique("Photo Teacher ");
        var id = await AddStaffAsync(client, name);
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(Jpeg);
        file.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        form.Add(file, "photo", "face.jpg");
        var saved = await PostForm(client, $"{Staff}/{id}/photo", form);
        var served = await client.GetAsync(saved.GetProperty("path").GetString());
        Assert.Equal(Jpeg, await served.Content.ReadAsByteArrayAsync());
        Assert.Equal(saved.GetProperty("path").GetString(), (await client.GetFromJsonAsync<JsonElement>($"{Staff}/{id}")).GetProperty("photoPath").GetString());
        await PostJson(client, $"{Affairs}/leaves", new { staffID = id, leaveTypeID = 2, reason = "flu", fromDate = "2026-10-05", toDate = "2026-10-06" });
        var info = await client.GetFromJsonAsync<JsonElement>($"/api/school/forms/school-info?yearId={await YearAsync(client)}");
        JsonElement Row(string list) => info.GetProperty(list).EnumerateArray().Single(x => x.GetProperty("fullName").GetString() == name);
        Assert.Equal((false, null), (Row("staff").GetProperty("onLeave").GetBoolean(), Row("staff").GetProperty("leaveName").GetString()));
        Assert.Equal(("Sick leave", "flu"), (Row("leaves").GetProperty("leaveName").GetString(), Row("leaves").GetProperty("reason").GetString()));

        using var empty = new MultipartFormDataContent { { new StringContent("x"), "note" } };
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"{Staff}/{id}/photo", empty)).StatusCode);
    }

    [Fact]
    public async Task Card_tokens_are_kept_until_rotated_and_an_unknown_card_cannot_punch()
    {
        var client = await Admin(app);
        var id = await AddStaffAsync(client, "Card Teacher");
        string Token(JsonElement e) => e.GetProperty("tokens").GetProperty(id.ToString()).GetString()!;
        var first = Token(await PostJson(client, $"{Staff}/qr-tokens", new { staffIds = new[] { id }, rotate = false }));
        Assert.Equal(first, Token(await PostJson(client, $"{Staff}/qr-tokens", new { staffIds = new[] { id, id }, rotate = false })));
        var rotated = Token(await PostJson(client, $"{Staff}/qr-tokens", new { staffIds = new[] { id }, rotate = true }));
        Assert.NotEqual(first, rotated);
        Assert.Equal(rotated, (await client.GetFromJsonAsync<JsonElement>($"{Staff}/{id}")).GetProperty("qrToken").GetString());

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Staff}/qr-tokens", new { staffIds = new[] { 0 } })).StatusCode);
        var punch = await client.PostAsJsonAsync($"{Staff}/punch", new { code = $"DQ-STAFF:{id}:{first}", academicYearID = 1 });
        Assert.Equal(HttpStatusCode.BadRequest, punch.StatusCode);
    }

    [Fact]
    public async Task Day_sheet_records_a_status_and_refuses_an_unknown_one()
    {
        var client = await Admin(app);
        var id = await AddStaffAsync(client, "Sheet Teacher");
        const string date = "2026-10-04";
        var saved = await PostJson(client, $"{Affairs}/day-sheet", new { date, entries = new[] { new { staffID = id, status = "absent", notes = "no call" } } });
        Assert.Equal(0, saved.GetProperty("settledCount").GetInt32());
        var sheet = await client.GetFromJsonAsync<JsonElement>($"{Affairs}/day-sheet?date={date}");
        var row = sheet.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("staffID").GetInt32() == id);
        Assert.True(row.GetProperty("isRecorded").GetBoolean());
        Assert.Equal("absent", row.GetProperty("status").GetString());

        var wrong = await client.PostAsJsonAsync($"{Affairs}/day-sheet", new { date, entries = new[] { new { staffID = id, status = "dancing", notes = "" } } });
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        // A day of a closed year is not entered by hand.
        var year = await YearAsync(client);
        await PostJson(client, $"/api/structure/academic-years/{year}/close", new { reason = "year ended" });
        var closed = await client.PostAsJsonAsync($"{Affairs}/day-sheet", new { date, entries = new[] { new { staffID = id, status = "absent", notes = "" } } });
        await PostJson(client, $"/api/structure/academic-years/{year}/reopen", new { reason = "sheet test" });
        Assert.Equal(HttpStatusCode.BadRequest, closed.StatusCode);
    }

    [Fact]
    public async Task Leave_is_kept_within_the_yearly_balance_without_overlap_and_deleted()
    {
        var client = await Admin(app);
        var id = await AddStaffAsync(client, "Leave Teacher");
        var annual = (await client.GetFromJsonAsync<JsonElement>($"{Affairs}/leave-types")).EnumerateArray()
            .First(t => t.GetProperty("annualBalance").GetInt32() > 0);
        object Leave(int from, int to) => new
        {
            staffID = id, leaveTypeID = annual.GetProperty("leaveTypeID").GetInt32(), reason = "family",
            fromDate = DateTime.Today.AddDays(from).ToString("yyyy-MM-dd"), toDate = DateTime.Today.AddDays(to).ToString("yyyy-MM-dd"),
        };
        var leaveId = (await PostJson(client, $"{Affairs}/leaves", Leave(20, 22))).GetProperty("id").GetInt32();
        var listed = Assert.Single((await client.GetFromJsonAsync<JsonElement>($"{Affairs}/leaves?staffId={id}")).EnumerateArray());
        Assert.Equal(3, listed.GetProperty("daysCount").GetInt32());

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Affairs}/leaves", Leave(21, 23))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Affairs}/leaves", Leave(40, 30))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Affairs}/leaves", Leave(30, 30 + annual.GetProperty("annualBalance").GetInt32()))).StatusCode);

        Assert.True((await client.DeleteAsync($"{Affairs}/leaves/{leaveId}")).IsSuccessStatusCode);
        Assert.Empty((await client.GetFromJsonAsync<JsonElement>($"{Affairs}/leaves?staffId={id}")).EnumerateArray());
    }

    [Fact]
    public async Task Advance_of_no_amount_is_refused()
    {
        var client = await Admin(app);
        var id = await AddStaffAsync(client, "Advance Teacher");
        var response = await client.PostAsJsonAsync($"{Affairs}/advances", new { staffID = id, advanceDate = DateTime.Today.ToString("yyyy-MM-dd"), amount = 0, installmentAmount = 0, reason = "rent" });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Empty((await client.GetFromJsonAsync<JsonElement>($"{Affairs}/advances?staffId={id}")).EnumerateArray());
    }

    [Fact]
    public async Task Payroll_settings_scale_and_service_card_lead_to_a_step_increment()
    {
        var client = await Admin(app);
        Assert.True((await client.PutAsJsonAsync($"{Payroll}/settings", new Dictionary<string, string> { ["payroll.childAllowance"] = "12000" })).IsSuccessStatusCode);
        Assert.Equal(12000m, (await client.GetFromJsonAsync<JsonElement>($"{Payroll}/settings")).GetProperty("childAllowance").GetDecimal());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync($"{Payroll}/settings", new Dictionary<string, string> { ["payroll.childAllowance"] = "-1" })).StatusCode);

        await Put(client, $"{Payroll}/scale", new { gradeNo = 7, stepNo = 1, nominalSalary = 296000 });
        await Put(client, $"{Payroll}/scale", new { gradeNo = 7, stepNo = 2, nominalSalary = 303000 });
        await Put(client, $"{Payroll}/certificates", new { certCode = "BSC", allowancePercent = 45 });
        var id = await AddStaffAsync(client, "Graded Teacher");
        object Card(string marital) => new
        {
            staffID = id, gradeNo = 7, stepNo = 1, certCode = "BSC", maritalStatus = marital, childrenCount = 2, positionAllowance = 0,
            professionalAllowancePercent = 0, serviceStartDate = "2020-01-01", lastIncrementDate = "2025-01-01", lastPromotionDate = "2020-01-01", isPayrollActive = true,
        };
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync($"{Payroll}/service-cards", Card("x"))).StatusCode);
        await Put(client, $"{Payroll}/service-cards", Card("m"));

        var due = await client.GetFromJsonAsync<JsonElement>($"{Payroll}/service-due?asOf={DateTime.Today:yyyy-MM-dd}");
        Assert.Contains(due.EnumerateArray(), d => d.GetProperty("staffId").GetInt32() == id);
        await PostJson(client, $"{Payroll}/service-action", new { staffId = id, kind = "stepUp", effectiveDate = DateTime.Today });
        var card = (await client.GetFromJsonAsync<JsonElement>($"{Payroll}/service-cards?activeOnly=false")).EnumerateArray().Single(c => c.GetProperty("staffID").GetInt32() == id);
        Assert.Equal(("Graded Teacher", 45m, 750000m), (card.GetProperty("fullName").GetString(), card.GetProperty("certPercent").GetDecimal(), card.GetProperty("salaryAmount").GetDecimal()));
        Assert.Equal(2, card.GetProperty("stepNo").GetInt32());
        Assert.Equal(303000m, card.GetProperty("nominalFromScale").GetDecimal());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Payroll}/service-action", new { staffId = id, kind = "fly" })).StatusCode);
        // Preview and run stop on the hidden attendance-settings SQL; their checks and the run lookups answer.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"{Payroll}/preview?year=2026&month=13")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Payroll}/runs/{int.MaxValue}/bank-transfer")).StatusCode);
        // A posted run locks its month: generating the month again is refused and the run stays.
        var posted = await InventorySeed.ScalarAsync(app, "INSERT INTO PayrollRun (PayrollRunTitle, RunYear, RunMonth, Status) VALUES ('Locked', 2031, 7, 'Posted'); SELECT LAST_INSERT_ID();");
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Payroll}/runs", new { year = 2031, month = 7, replaceExisting = true })).StatusCode);
        Assert.Equal(1L, await InventorySeed.ScalarAsync(app, "SELECT COUNT(*) FROM PayrollRun WHERE PayrollRunID = @id", ("@id", posted!)));
    }

    [Fact]
    public async Task Staff_load_lists_the_staff_with_their_hours()
    {
        var client = await Admin(app);
        var id = await AddStaffAsync(client, "Loaded Teacher");
        var load = await client.GetFromJsonAsync<JsonElement>("/api/school/staff-load");
        var row = load.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("staffID").GetInt32() == id);
        Assert.Equal(0, row.GetProperty("scheduledHours").GetInt32());
        Assert.NotEmpty((await client.GetFromJsonAsync<JsonElement>("/api/school/staff-load/types")).EnumerateArray());
    }

    [Fact]
    public async Task Bus_route_and_stop_are_kept_and_a_bus_without_plate_refused()
    {
        var client = await Admin(app);
        const string transport = "/api/transportation";
        var code = Unique("B-");
        var bus = (await PostJson(client, $"{transport}/buses", new { busCode = code, plateNumber = code, driverName = "Kareem", driverPhone = "0771", capacity = 30, isActive = true })).GetProperty("busId").GetInt32();
        var route = (await PostJson(client, $"{transport}/routes", new { busID = bus, routeName = code + " north", direction = "Both", departureTime = "07:00", arrivalTime = "07:45", monthlyFee = 25000, isActive = true })).GetProperty("routeId").GetInt32();
        await PostJson(client, $"{transport}/stops", new { routeID = route, stopName = "Square", stopOrder = 1, neighborhood = "Mansour", estimatedTime = "07:10" });

        var stop = Assert.Single((await client.GetFromJsonAsync<JsonElement>($"{transport}/stops/{route}")).EnumerateArray());
        Assert.Equal("Square", stop.GetProperty("stopName").GetString());
        var routes = await client.GetFromJsonAsync<JsonElement>($"{transport}/routes?busId={bus}");
        var listed = Assert.Single(routes.EnumerateArray());
        Assert.Equal((route, code, code + " north", "both", 30), (listed.GetProperty("routeID").GetInt32(), listed.GetProperty("busCode").GetString(),
            listed.GetProperty("routeName").GetString(), listed.GetProperty("direction").GetString(), listed.GetProperty("busCapacity").GetInt32()));
        var busRow = (await client.GetFromJsonAsync<JsonElement>($"{transport}/buses")).EnumerateArray().Single(b => b.GetProperty("busCode").GetString() == code);
        Assert.Equal(1, busRow.GetProperty("routeCount").GetInt32());
        var sheet = await client.GetFromJsonAsync<JsonElement>($"{transport}/driver-sheet?busId={bus}&direction=Pickup");
        Assert.Empty(sheet.GetProperty("groups").EnumerateArray());
        Assert.False((await client.PostAsJsonAsync($"{transport}/buses", new { busCode = Unique("B-"), driverName = "X", capacity = 10, isActive = true })).IsSuccessStatusCode);

        // Only a pupil of a primary-stage class rides; one without a class is refused.
        var student = await AddStudentAsync(client);
        Assert.False((await client.PostAsJsonAsync($"{transport}/assignments", new { studentID = student, routeID = route, direction = "both", isActive = true })).IsSuccessStatusCode);
        Assert.Empty((await client.GetFromJsonAsync<JsonElement>($"{transport}/assignments?routeId={route}")).EnumerateArray());

        // A pupil of a class under the primary stage (its code PRIMARY, as the structure page writes it) rides.
        var stage = (await PostJson(client, "/api/structure/stages", new { stageCode = "PRIMARY", stageName = Unique("Primary "), stageOrder = 1, isForSchool = true, isForInstitute = false, isActive = true })).GetProperty("stageID").GetInt32();
        var grade = (await PostJson(client, "/api/structure/grades", new { stageID = stage, gradeCode = Unique("G"), gradeName = Unique("First "), gradeOrder = 1, isActive = true })).GetProperty("gradeID").GetInt32();
        var cls = (await PostJson(client, "/api/structure/classes", new { academicYearID = await YearAsync(client), gradeID = grade, classCode = Unique("C"), className = code + " 1A", capacity = 30, isActive = true })).GetProperty("classID").GetInt32();
        var rider = await AddStudentAsync(client, grade, cls);
        await PostJson(client, $"{transport}/assignments", new { studentID = rider, routeID = route, direction = "both", isActive = true });
        var assigned = Assert.Single((await client.GetFromJsonAsync<JsonElement>($"{transport}/assignments?routeId={route}")).EnumerateArray());
        Assert.Equal((rider, code + " 1A"), (assigned.GetProperty("studentID").GetInt32(), assigned.GetProperty("className").GetString()));
    }

    [Fact]
    public async Task Class_attendance_is_taken_and_reported_and_an_unknown_status_refused()
    {
        var client = await Admin(app);
        var (tag, year) = (Guid.NewGuid().ToString("N")[..6], await YearAsync(client));
        var stage = (await PostJson(client, "/api/structure/stages", new { stageCode = "P" + tag, stageName = "Primary " + tag, stageOrder = 1, isForSchool = true, isForInstitute = false, isActive = true })).GetProperty("stageID").GetInt32();
        var grade = (await PostJson(client, "/api/structure/grades", new { stageID = stage, gradeCode = "G" + tag, gradeName = "First " + tag, gradeOrder = 1, isActive = true })).GetProperty("gradeID").GetInt32();
        var cls = (await PostJson(client, "/api/structure/classes", new { academicYearID = year, gradeID = grade, classCode = "C" + tag, className = "1A " + tag, capacity = 30, isActive = true })).GetProperty("classID").GetInt32();
        var sec = (await PostJson(client, "/api/structure/sections", new { classID = cls, sectionCode = "S" + tag, sectionName = "1A-S " + tag, capacity = 30, isActive = true })).GetProperty("sectionID").GetInt32();
        var student = await AddStudentAsync(client, grade, cls, sec);
        const string attendance = "/api/school/attendance";
        var roster = await client.GetFromJsonAsync<JsonElement>($"{attendance}/enrolled-students?yearId={year}&classId={cls}");
        var pupil = Assert.Single(roster.EnumerateArray());
        Assert.Equal(student, pupil.GetProperty("studentID").GetInt32());
        Assert.StartsWith("Pupil ", pupil.GetProperty("studentName").GetString());
        Assert.StartsWith("STU-", pupil.GetProperty("studentCode").GetString());

        object Session(string status) => new { academicYearID = year, classID = cls, attendanceDate = "2026-10-05", lines = new[] { new { studentID = student, attendanceStatus = status, notes = "sick" } } };
        Assert.False((await client.PostAsJsonAsync($"{attendance}/sessions", Session("absent"))).IsSuccessStatusCode);
        var session = await PostJson(client, $"{attendance}/sessions", Session("Absent"));
        Assert.Equal((0, 1, 1), (session.GetProperty("presentCount").GetInt32(), session.GetProperty("absentCount").GetInt32(), session.GetProperty("totalCount").GetInt32()));
        var report = await client.GetFromJsonAsync<JsonElement>($"{attendance}/student-report?studentId={student}&yearId={year}");
        Assert.Equal("Absent", Assert.Single(report.GetProperty("details").EnumerateArray()).GetProperty("attendance_status").GetString());
        var month = await client.GetFromJsonAsync<JsonElement>($"{attendance}/monthly-report?yearId={year}&classId={cls}&year=2026&month=10");
        var monthRow = Assert.Single(month.GetProperty("students").EnumerateArray());
        Assert.Equal((pupil.GetProperty("studentName").GetString(), 1), (monthRow.GetProperty("studentName").GetString(), monthRow.GetProperty("absent").GetInt32()));
        // The pupil's profile lists the same line under its class.
        var tab = await client.GetFromJsonAsync<JsonElement>($"/api/student-profile/{student}/details?tab=attendance");
        var line = Assert.Single(tab.GetProperty("items").EnumerateArray());
        Assert.Equal(("Absent", "sick", "1A " + tag), (line.GetProperty("status").GetString(), line.GetProperty("note").GetString(), line.GetProperty("className").GetString()));
        // A section's session takes the section's class, and the list with no filter shows it.
        var bySection = await PostJson(client, $"{attendance}/sessions", new { academicYearID = year, sectionID = sec, attendanceDate = "2026-10-05", lines = new[] { new { studentID = student, attendanceStatus = "Present", notes = "" } } });
        Assert.Equal((cls, 1), (bySection.GetProperty("classID").GetInt32(), bySection.GetProperty("presentCount").GetInt32()));
        Assert.Contains((await client.GetFromJsonAsync<JsonElement>($"{attendance}/sessions")).GetProperty("items").EnumerateArray(),
            x => x.GetProperty("attendanceSessionID").GetInt32() == bySection.GetProperty("attendanceSessionID").GetInt32() && x.GetProperty("sectionName").GetString() == "1A-S " + tag);
        // The class's session saved again is given back, not the section's later one of that day.
        Assert.Equal(session.GetProperty("attendanceSessionID").GetInt32(), (await PostJson(client, $"{attendance}/sessions", Session("Absent"))).GetProperty("attendanceSessionID").GetInt32());

        // The QR scan at the gate records today's attendance, which the day's list shows.
        var qr = await client.GetFromJsonAsync<JsonElement>($"/api/attendance/qr-data/{student}");
        Assert.True((await PostJson(client, "/api/attendance/qr-scan", new { studentID = qr.GetProperty("student_id").GetInt32(), status = "Late" })).GetProperty("success").GetBoolean());
        Assert.Contains((await client.GetFromJsonAsync<JsonElement>("/api/attendance/today")).EnumerateArray(),
            a => a.GetProperty("StudentID").GetInt32() == student && a.GetProperty("AttendanceType").GetString() == "Late");
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/attendance/qr-scan", new { studentID = int.MaxValue })).StatusCode);
        // A past year's pupil promoted into this one: that year's absence report counts only its own session, not today's scan.
        var old = (await PostJson(client, "/api/structure/academic-years", new { yearName = "O-" + tag, startDate = "2025-09-01", endDate = "2026-06-30", isActive = false, isClosed = false, notes = "" })).GetProperty("academicYearID").GetInt32();
        var oldCls = (await PostJson(client, "/api/structure/classes", new { academicYearID = old, gradeID = grade, classCode = "O" + tag, className = "0A " + tag, capacity = 30, isActive = true })).GetProperty("classID").GetInt32();
        var elder = await AddStudentAsync(client, grade, oldCls, yearID: old);
        await PostJson(client, $"{attendance}/sessions", new { academicYearID = old, classID = oldCls, attendanceDate = "2026-03-01", lines = new[] { new { studentID = elder, attendanceStatus = "Absent", notes = "" } } });
        Assert.Equal(1, (await PostJson(client, "/api/school/promotion/execute", new { sourceYearID = old, targetYearID = year, targetGradeID = grade, targetClassID = cls, studentIDs = new[] { elder } })).GetProperty("promoted").GetInt32());
        await PostJson(client, "/api/attendance/qr-scan", new { studentID = elder, status = "Present" });
        var past = Assert.Single((await client.GetFromJsonAsync<JsonElement>($"{attendance}/report/absences?yearId={old}")).EnumerateArray());
        Assert.Equal((1, 1, 0), (past.GetProperty("totalSessions").GetInt32(), past.GetProperty("absentCount").GetInt32(), past.GetProperty("presentCount").GetInt32()));
        // Deleting the pupil for good takes its class attendance lines with it.
        Assert.True((await client.DeleteAsync($"/api/students/{student}?reason=left")).IsSuccessStatusCode);
        Assert.True((await client.DeleteAsync($"/api/students/{student}/hard")).IsSuccessStatusCode);
        Assert.Empty((await client.GetFromJsonAsync<JsonElement>($"{attendance}/student-report?studentId={student}&yearId={year}")).GetProperty("details").EnumerateArray());
    }

    [Fact]
    public async Task Health_profile_visit_and_vaccination_are_kept_for_a_student_and_an_unknown_student_refused()
    {
        var client = await Admin(app);
        var student = await AddStudentAsync(client);
        await PostJson(client, "/api/health/profile", new { studentID = student, bloodType = "O+", allergies = "Peanuts", emergencyContact = "Guardian", emergencyPhone = "0770" });
        var profile = await client.GetFromJsonAsync<JsonElement>($"/api/health/profile/{student}");
        Assert.Equal("Peanuts", profile.GetProperty("allergies").GetString());
        Assert.StartsWith("STU-", profile.GetProperty("studentCode").GetString());

        await PostJson(client, "/api/health/visits", new { studentID = student, visitDate = DateTime.Today.ToString("yyyy-MM-dd"), complaint = "Headache", temperature = 37.5, sentHome = false, parentNotified = true });
        var visit = Assert.Single((await client.GetFromJsonAsync<JsonElement>($"/api/health/visits?studentId={student}")).EnumerateArray());
        Assert.Equal("Headache", visit.GetProperty("complaint").GetString());

        var next = DateTime.Today.AddDays(10).ToString("yyyy-MM-dd");
        await PostJson(client, "/api/health/vaccinations", new { studentID = student, vaccineName = "MMR", vaccDate = DateTime.Today.ToString("yyyy-MM-dd"), doseNumber = 1, nextDoseDate = next });
        Assert.Equal(next, Assert.Single((await client.GetFromJsonAsync<JsonElement>($"/api/health/vaccinations?studentId={student}")).EnumerateArray()).GetProperty("nextDoseDate").GetString());

        Assert.False((await client.PostAsJsonAsync("/api/health/visits", new { studentID = int.MaxValue, visitDate = "2026-10-05", sentHome = false, parentNotified = false })).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Letter_is_drafted_then_issued_with_a_number_and_an_unknown_status_refused()
    {
        var client = await Admin(app);
        var staffId = await AddStaffAsync(client, "Certified Teacher");
        var subject = Unique("Work certificate ");
        var letter = await PostJson(client, "/api/letters", new
        {
            category = "outgoing", letterDate = DateTime.Today, subject, recipient = "Ministry", bodyText = "Works here.", targetKind = "staff",
            status = "pending", recipients = new[] { new { entityType = "staff", entityID = staffId, seqNo = 1, name = "Certified Teacher" } },
        });
        var id = letter.GetProperty("letterID").GetInt32();
        Assert.Equal(JsonValueKind.Null, letter.GetProperty("letterNo").ValueKind);
        Assert.Equal("classic", letter.GetProperty("designKey").GetString());
        var row = (await client.GetFromJsonAsync<JsonElement>("/api/letters")).EnumerateArray().Single(l => l.GetProperty("letterID").GetInt32() == id);
        Assert.Equal((subject, "Ministry"), (row.GetProperty("subject").GetString(), row.GetProperty("recipient").GetString()));

        await PostJson(client, $"/api/letters/{id}/status", new { status = "issued" });
        var issued = await client.GetFromJsonAsync<JsonElement>($"/api/letters/{id}");
        Assert.Equal("issued", issued.GetProperty("status").GetString());
        Assert.EndsWith($"/{DateTime.Today.Year}", issued.GetProperty("letterNo").GetString());
        Assert.False((await client.PostAsJsonAsync($"/api/letters/{id}/status", new { status = "lost" })).IsSuccessStatusCode);

        // No job creates a template (they are only edited), so one is written straight into the database.
        var code = Unique("T");
        await InventorySeed.ScalarAsync(app, """
            INSERT INTO letter_templates (tpl_code, tpl_name, category, default_subject, default_recipient, default_body, design_key, target_kind, notes, active)
            VALUES (@c, 'Leave grant', 'outgoing', 'Leave', 'Ministry', 'Dear {name}', 'formal', 'staff', 'a note', 1)
            """, ("@c", code));
        var template = (await client.GetFromJsonAsync<JsonElement>("/api/letters/templates")).EnumerateArray().Single(t => t.GetProperty("templateCode").GetString() == code);
        Assert.Equal(("outgoing", "Leave grant", "Dear {name}", "staff", "Ministry", "formal"), (template.GetProperty("category").GetString(), template.GetProperty("templateName").GetString(),
            template.GetProperty("bodyTemplate").GetString(), template.GetProperty("targetKind").GetString(), template.GetProperty("defaultRecipient").GetString(), template.GetProperty("designKey").GetString()));
    }

    [Fact]
    public async Task Notifications_go_out_through_the_mail_and_message_gateways_and_are_logged()
    {
        var client = await Admin(app);
        using var gateway = StandIn.Gateway();
        await PostJson(client, "/api/notifications/settings", new Dictionary<string, string>
        {
            ["email_provider"] = "smtp", ["smtp_host"] = "127.0.0.1", ["smtp_port"] = gateway.Port.ToString(), ["smtp_from_email"] = "office@school.test",
            ["whatsapp_provider"] = "clickmebd", ["whatsapp_api_host"] = $"127.0.0.1:{gateway.Port2}", ["wa_twilio_account_sid"] = "school-1", ["wa_twilio_auth_token"] = "token-1",
        });
        var mail = Unique("parent") + "@home.test";
        foreach (var (channel, to) in new[] { ("email", mail), ("whatsapp", "+9647700000002") })
        {
            var sent = await PostJson(client, "/api/notifications/test", new { channel, recipient = to });
            Assert.True(sent.GetProperty("success").GetBoolean(), sent.ToString());
        }
        Assert.False((await PostJson(client, "/api/notifications/test", new { channel = "pigeon", recipient = "x" })).GetProperty("success").GetBoolean());
        var subject = Unique("Absence ");
        await PostJson(client, "/api/notifications/send", new { channel = "email", recipient = mail, subject, body = "Absent today", triggerType = "manual" });

        var received = (await gateway.StateAsync()).EnumerateArray().ToList();
        Assert.Contains(received, m => m.GetProperty("channel").GetString() == "email" && m.GetProperty("to")[0].GetString() == mail);
        Assert.Contains(received, m => m.GetProperty("channel").GetString() == "whatsapp" && m.GetProperty("instance").GetString() == "school-1");
        var log = await client.GetFromJsonAsync<JsonElement>("/api/notifications/log?channel=email");
        Assert.Contains(log.EnumerateArray(), l => l.GetProperty("recipient").GetString() == mail && l.GetProperty("status").GetString() == "sent");
        Assert.Contains(log.EnumerateArray(), l => l.GetProperty("subject").GetString() == subject && l.GetProperty("sentAt").ValueKind == JsonValueKind.String);
        Assert.All((await client.GetFromJsonAsync<JsonElement>("/api/notifications/log?channel=whatsapp")).EnumerateArray(), l => Assert.Equal(JsonValueKind.Null, l.GetProperty("studentName").ValueKind));
    }

    private static async Task Put(HttpClient client, string url, object body)
    {
        var response = await client.PutAsJsonAsync(url, body);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
    }

    private static async Task<JsonElement> PostForm(HttpClient client, string url, HttpContent form)
    {
        var response = await client.PostAsync(url, form);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        return JsonDocument.Parse(text).RootElement.Clone();
    }
}
