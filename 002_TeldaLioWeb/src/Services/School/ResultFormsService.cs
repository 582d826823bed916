/*
 * Builds the data behind printed result documents: class result sheets, single-student forms and
 * bulk batches, plus recording whether a document was handed over. Grades, percentages and final
 * decisions all come from TranscriptService. This class adds the student's details, delivery
 * records, balances, the terminal-grade flag and the summary statistics. Each public method opens
 * one connection from the factory and passes it to the private loaders, so those loaders run in
 * sequence on that connection. The meta, delivery and balance loaders return dictionaries keyed by
 * student id, and callers read them with TryGetValue, so a missing student gets default values.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.School;

/// <summary>نماذج الشهادات الموحّدة: بيانات الورقة + بيانات الطالب + التسليم.
/// يستهلك TranscriptService ولا يعيد احتساب المعدلات — مصدر واحد للحقيقة.</summary>
public sealed class ResultFormsService
{
    /// <summary>
    /// Connection factory. Every public method creates and disposes its own connection from it and
    /// never keeps one between calls.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;

    /// <summary>
    /// Source of class and student transcripts and final results. Sheets and bulk documents take
    /// their scores and statuses from here.
    /// </summary>
    private readonly TranscriptService _transcripts;

    /// <summary>الوثيقة الافتراضية = استمارة نتيجة الامتحان.</summary>
    public const string DefaultDocument = "ResultSlip";

    public ResultFormsService(MelroliaConnectionFactory db, TranscriptService transcripts)
    {
        _db = db;
        _transcripts = transcripts;
    }
    /// <summary>أوراق النتائج: ورقة لكل صف له درجات (أو للصف/الشعبة المحدّدة عند تحديدهما).</summary>
    public async Task<IReadOnlyList<ResultSheetData>> GetSheetsAsync(int yearId, int? gradeId, int?
        sectionId, int round, string documentType)
    {
        // If either a grade or a section is given, only one sheet is built. A null sheet becomes
        // an empty list rather than a list holding null.
        if (gradeId.HasValue || sectionId.HasValue)
        {
            ResultSheetData resultSheetData = await GetSheetAsync(yearId, gradeId, sectionId, round, documentType);
            IReadOnlyList<ResultSheetData> sheets =
                resultSheetData == null ? Array.Empty<ResultSheetData>() : (new ResultSheetData[1]
                    { resultSheetData });
            return sheets;
        }
        // With no filter, one sheet is built per grade that the query reports, in the order the
        // query returns them. Grades whose sheet comes back null are left out.
        List<ResultSheetData> list = new List<ResultSheetData>();
        IReadOnlyList<int> gradeIds =
            await GradesWithMarksAsync(yearId); // صفوف لها نتائج فعلاً، لا كل الصفوف
        foreach (int id in gradeIds)
        {
            ResultSheetData resultSheetData2 = await GetSheetAsync(yearId, id, null, round, documentType);
            if (resultSheetData2 != null)
                list.Add(resultSheetData2);
        }

        return list;
    }

    /// <summary>
    /// Runs a year-filtered query and collects one integer grade id per returned row. The list is
    /// empty when the query returns no rows.
    /// </summary>
    private async Task<IReadOnlyList<int>> GradesWithMarksAsync(int yearId)
    {
        DbConnection connection;
        await using (connection = _db.CreateConnection())
        {
            await connection.OpenAsync();
            DbCommand cmd = connection
                .CreateCommand(daa.hnb.cgF());
            await using (cmd)
            {
                cmd.Parameters.AddWithValue(
                    daa.hnb.BgN(), yearId);
                List<int> ids = new List<int>();
                DbDataReader reader = await cmd.ExecuteReaderAsync();
                await using (reader)
                {
                    while (await reader.ReadAsync())
                        ids.Add(reader.Int(daa.hnb.SY()));
                }

                return ids;
            }
        }
    }

    /// <summary>ورقة النتائج لصف كامل (أو لشعبة معيّنة إن حُدّدت).</summary>
    public async Task<ResultSheetData?> GetSheetAsync(int yearId, int? gradeId, int? sectionId, int round,
        string documentType)
    {
        // A round of zero or less means no round limit. For example, round 2 caps the transcript
        // at round 2, while round 0 passes null.
        int? maxRound = round > 0 ? round : null;
        ClassTranscript sheet = await _transcripts.GetClassTranscriptAsync(null, sectionId, yearId,
            null, gradeId, daa.hnb.aaz(), maxRound);
        // No class transcript means no sheet. This also stops the final-results query and the
        // connection below from running.
        if (sheet == null)
            return null;
        IReadOnlyList<(int StudentId, decimal Percentage, IraqiFinalResult Result)> finalResults =
            await _transcripts.GetFinalResultsAsync(yearId, null, sectionId, gradeId, maxRound);
        // Keys the final decision by student id. ToDictionary throws if the final results list the
        // same student twice.
        Dictionary<int, IraqiFinalResult>
            finals = finalResults.ToDictionary(x => x.Item1, x => x.Item3);
        // One connection is shared by the metadata, delivery, balance and terminal-grade lookups,
        // and it is disposed in the finally block.
        DbConnection conn = _db.CreateConnection();
        try
        {
            await conn.OpenAsync();
            List<int> ids = sheet.Rows.Select(r => r.StudentID).ToList();
            Dictionary<int, (string Gender, string GuardianName, string GuardianPhone)> meta =
                await LoadStudentMetaAsync(conn, ids);
            Dictionary<int, (bool Yes, DateTime? At, string Receiver)> delivery =
                await LoadDeliveryAsync(conn, yearId, documentType, round, ids);
            Dictionary<int, decimal> balances = await LoadBalancesAsync(conn, ids);
            // The terminal flag is only looked up when a grade id is given. A sheet filtered by
            // section alone is always marked non-terminal.
            bool terminalGrade;
            if (gradeId.HasValue)
            {
                terminalGrade = await IsTerminalGradeAsync(conn, gradeId.Value);
            }
            else
                terminalGrade = false;

            bool terminal = terminalGrade;
            // The comparer uses the culture named by daa.hnb.CVP() and ignores case. It sorts
            // students by their Arabic full name.
            StringComparer arCompare =
                StringComparer.Create(new CultureInfo(daa.hnb.CVP()), ignoreCase: true);
            // The serial number is i + 1 and is assigned after sorting, so number 1 is the first
            // name in that order. A student missing from any lookup gets default values: null
            // gender and guardian, not delivered, zero balance. A student with no final result
            // gets the daa.hnb.cr() status and FailedAfter 0. The percentage is rounded to two
            // places, so 87.456 becomes 87.46.
            var rows = sheet.Rows.OrderBy(r => r.FullNameAr, arCompare).Select((r, i) =>
            {
                meta.TryGetValue(r.StudentID, out var m);
                delivery.TryGetValue(r.StudentID, out var d);
                balances.TryGetValue(r.StudentID, out var bal);
                finals.TryGetValue(r.StudentID, out var fr);
                return new ResultSheetStudent(i + 1, r.StudentID, r.StudentCode, m.Gender, m.GuardianName,
                    r.FullNameAr, m.GuardianPhone, r.Subjects.Select(s => s.Score).ToList<decimal?>(),
                    r.Subjects.Select(s => s.IsAbsent).ToList(), r.TotalScore, r.TotalMax, Math.Round(r.Percentage, 2),
                    r.GradeLabel, fr == null ? daa.hnb.cr() : fr.Status.ToString(),
                    fr?.StatusLabel ?? daa.hnb.cr(), fr?.FailedAfter ?? 0,
                    d.Yes, d.At, d.Receiver, bal,
                    r.Subjects.Select(s => s.IsDeferred).ToList());
            }).ToList();
            // Statistics are computed from the sorted rows and the same final-results dictionary,
            // so the sheet and its summary agree.
            ResultStats stats = BuildStats(rows, sheet.SubjectNames, finals);
            // maxGrades and minPasses line up by index with SubjectNames, one entry per subject in
            // the same order.
            List<decimal> maxGrades = new List<decimal>(sheet.SubjectNames.Count);
            List<decimal> minPasses = new List<decimal>(sheet.SubjectNames.Count);
            foreach (string name in sheet.SubjectNames)
            {
                // The maximum and pass mark are first taken from the first decided subject
                // outcome, across all students, whose name matches and whose maximum is positive.
                SubjectOutcome subjectOutcome =
                    finals.Values.SelectMany<IraqiFinalResult, SubjectOutcome>(f => f.SubjectsAfterDecision)
                        .FirstOrDefault(s => s.SubjectName == name && s.MaxGrade > 0m);
                if (subjectOutcome != null)
                {
                    maxGrades.Add(subjectOutcome.MaxGrade);
                    minPasses.Add(subjectOutcome.MinPassGrade);
                    continue;
                }

                // If no final result carries the subject, the first transcript cell with a
                // positive maximum is used. If there is none, the maximum defaults to 100.
                ClassTranscriptCell cell =
                    sheet.Rows.SelectMany<ClassTranscriptRow, ClassTranscriptCell>(r => r.Subjects)
                        .FirstOrDefault<ClassTranscriptCell>(v => v.SubjectName == name && v.MaxGrade > 0m);
                decimal num = cell != null ? cell.MaxGrade : 100m;
                maxGrades.Add(num);
                // The pass mark is 5 when the maximum is 10 or less, otherwise half the maximum
                // rounded to two places. For example, 100 gives 50, 25 gives 12.5, and 8 gives 5.
                minPasses.Add(num <= 10m ? 5m : Math.Round(num / 2m, 2));
            }

            return new ResultSheetData(yearId, sheet.YearName, sheet.GradeName, sheet.SectionName,
                terminal, round, documentType, sheet.SubjectNames, rows, stats, sheet.SubjectCaptions,
                maxGrades, minPasses);
        }
        finally
        {
            if (conn != null)
                await ((IAsyncDisposable)conn).DisposeAsync();
        }
    }

    /// <summary>
    /// Counts by gender and final status, works out the overall and per-subject pass rates, and
    /// totals delivery and balance figures for one sheet.
    /// </summary>
    private static ResultStats BuildStats(IReadOnlyList<ResultSheetStudent> rows, IReadOnlyList<string> subjects,
        IReadOnlyDictionary<int, IraqiFinalResult> finals)
    {
        // A null gender is replaced by daa.hnb.cr() before testing. A student counts as male if
        // the text starts with the Arabic letter ذ or equals one of two fixed values. A student
        // matching neither test appears in the totals but in neither gender column.
        bool male(ResultSheetStudent s)
        {
            string gender = s.Gender ?? daa.hnb.cr();
            return gender.StartsWith('ذ')
                   || gender == daa.hnb.BCV()
                   || gender == daa.hnb.BCv();
        }

        // Mirrors the male test, but with the letter أ and two other fixed values.
        bool female(ResultSheetStudent s)
        {
            return (s.Gender ?? daa.hnb.cr()).StartsWith('أ')
                   || (s.Gender ?? daa.hnb.cr()) == daa.hnb.BCW()
                   || (s.Gender ?? daa.hnb.cr()) == daa.hnb.BCw();
        }

        // The three status groups are split by exact string equality on FinalStatus, so any other
        // status falls into none of them.
        List<ResultSheetStudent> passedAll =
            rows.Where<ResultSheetStudent>(r => r.FinalStatus == daa.hnb.cgC()).ToList();
        List<ResultSheetStudent> failedAll =
            rows.Where<ResultSheetStudent>(r => r.FinalStatus == daa.hnb.cgc()).ToList();
        List<ResultSheetStudent> postponedAll = rows.Where<ResultSheetStudent>(r => r.FinalStatus == daa.hnb.CCz())
            .ToList();
        // For each subject, a student counts as entered only if they have a final result with an
        // outcome for that subject that is not deferred. Failed counts the entered outcomes that
        // are not passed. For example, 40 entered and 6 failed gives 34 × 100 / 40 = 85.00. Zero
        // entered gives 0 instead of dividing by zero.
        List<SubjectStat> subjectStats = subjects.Select(delegate(string name)
        {
            int num = 0;
            int num2 = 0;
            foreach (ResultSheetStudent student in rows)
            {
                IraqiFinalResult finalResult;
                // Students with no final decision are skipped for every subject, even though they
                // still count in the overall totals.
                if (!finals.TryGetValue(student.StudentID, out finalResult) || finalResult == null)
                    continue;

                SubjectOutcome subjectOutcome = finalResult.SubjectsAfterDecision
                    .FirstOrDefault<SubjectOutcome>(s => s.SubjectName == name);
                if (subjectOutcome != null && !subjectOutcome.IsDeferred)
                {
                    num++;
                    if (!subjectOutcome.IsPassed)
                        num2++;
                }
            }

            decimal percentagePassed = num > 0
                ? Math.Round((num - num2) * 100m / num, 2)
                : 0m;
            return new SubjectStat(name, num, num2, percentagePassed);
        }).ToList();
        // The overall pass rate is passed × 100 / all rows, rounded to two places. For example, 30
        // of 45 gives 66.67. An empty sheet gives 0.
        int count = rows.Count;
        int maleEntered = rows.Count(male);
        int femaleEntered = rows.Count(female);
        int passedCount = passedAll.Count;
        int maleAbsorbed = passedAll.Count(male);
        int femaleAbsorbed = passedAll.Count(female);
        int failedCount = failedAll.Count;
        int maleFailed = failedAll.Count(male);
        int femaleFailed = failedAll.Count(female);
        int postponedCount = postponedAll.Count;
        int malePostponed = postponedAll.Count(male);
        int femalePostponed = postponedAll.Count(female);
        // The 0.0001 threshold counts only students whose balance is truly positive, so tiny
        // rounding leftovers are not counted. The sum still includes every balance, negative ones
        // too.
        return new ResultStats(count, maleEntered, femaleEntered, passedCount, maleAbsorbed, femaleAbsorbed, failedCount,
            maleFailed, femaleFailed, postponedCount, malePostponed, femalePostponed,
            count > 0 ? Math.Round(passedAll.Count * 100m / count, 2) : 0m, subjectStats,
            rows.Count(r => r.Delivered), rows.Count(r => !r.Delivered),
            rows.Sum<ResultSheetStudent>(r => r.Balance),
            rows.Count(r => r.Balance > 0.0001m),
            rows.Count(r => r.FinalStatus == daa.hnb.rr()),
            rows.Count(r => r.FinalStatus == daa.hnb.cgD()));
    }

    /// <summary>بيانات طالب واحد لاستمارة النتائج.</summary>
    public async Task<ResultStudentMeta?> GetStudentAsync(int studentId, int yearId, string documentType,
        int round)
    {
        // Loads one student's form details and then enriches them with terminal grade, delivery
        // and balance, all on one connection.
        DbConnection conn = _db.CreateConnection();
        try
        {
            await conn.OpenAsync();
            ResultStudentMeta meta = null;
            int? gradeId = null;
            // The query is filtered by student and year, and only its first row is read. Any
            // further rows are ignored.
            DbCommand cmd = conn.CreateCommand(daa.hnb.cge());

            await using (cmd)
            {
                cmd.Parameters.AddWithValue(
                    daa.hnb.aGq(), studentId);
                cmd.Parameters.AddWithValue(
                    daa.hnb.BgN(), yearId);

                DbDataReader r = await cmd.ExecuteReaderAsync();
                await using (r)
                {
                    if (await r.ReadAsync())
                    {
                        // The grade date column is looked up by ordinal so a database null becomes
                        // a null DateTime instead of a read error.
                        int gradeDateOrd = r.GetOrdinal(daa.hnb.Bey());
                        gradeId = r.Int(daa.hnb.SY());
                        int studentId2 = r.Int(daa.hnb.Ws());
                        string exam = r.Text(daa.hnb.Wt());
                        string admNo = r.Text(daa.hnb.bKD());
                        // Blank or whitespace-only text for gender and guardian fields is stored
                        // as null through NullIfEmpty.
                        string gender = NullIfEmpty(r.Text(daa.hnb.BFB()));
                        string guardianName = NullIfEmpty(r.Text(daa.hnb.BFb()));
                        string guardianPhone = NullIfEmpty(r.Text(daa.hnb.BeI()));
                        DateTime? gradeDate =
                            r.IsDBNull(gradeDateOrd) ? null : r.GetDateTime(gradeDateOrd);
                        meta = new ResultStudentMeta(
                            studentId2,
                            exam,
                            admNo,
                            gender,
                            guardianName,
                            guardianPhone, gradeDate,
                            NullIfEmpty(r.Text(daa.hnb.BFa())), r.Text(daa.hnb.Sy()),
                            r.Text(daa.hnb.bJk()), r.Text(daa.hnb.SW()));
                    }
                }
            }

            ResultStudentMeta meta2 = meta;
            // If no row matched, null is returned before any delivery or balance query runs.
            if (meta2 == null)
                return null;
            bool terminalGrade;
            // The terminal lookup needs a positive grade id. A null or zero grade is treated as
            // non-terminal.
            if (gradeId.HasValue && gradeId.GetValueOrDefault() > 0)
            {
                terminalGrade = await IsTerminalGradeAsync(conn, gradeId.Value);
            }
            else
                terminalGrade = false;

            bool terminal = terminalGrade;
            // Reuses the batch loaders with a one-element array. A missing delivery record leaves
            // the defaults false, null and null, and a missing balance leaves 0.
            Dictionary<int, (bool Yes, DateTime? At, string Receiver)> delivery =
                await LoadDeliveryAsync(conn, yearId, documentType, round,
                    new int[1] { studentId });
            Dictionary<int, decimal> balances =
                await LoadBalancesAsync(conn, new int[1] { studentId });
            delivery.TryGetValue(studentId, out (bool, DateTime?, string) d);
            balances.TryGetValue(studentId, out var bal);
            // The with expression copies the record and fills in the fields that were loaded
            // afterwards.
            return meta2 with
            {
                IsTerminalGrade = terminal,
                Delivered = d.Item1,
                DeliveredAt = d.Item2,
                ReceiverName = d.Item3,
                Balance = bal
            };
        }
        finally
        {
            if (conn != null)
                await ((IAsyncDisposable)conn).DisposeAsync();
        }
    }

    /// <summary>وثائق متعدّدة لطلاب مختارين (للطباعة الجماعية).</summary>
    public async Task<IReadOnlyList<BulkStudentDocument>> GetBulkAsync(IReadOnlyList<int> studentIds,
        int yearId, string documentType, int round)
    {
        // Ids are cleaned before querying: non-positive values are dropped, duplicates are removed
        // keeping the first occurrence, and at most 2000 are kept. For example, [5, 0, 5, 7, -1]
        // becomes [5, 7]. An empty result returns at once without opening a connection.
        List<int> ids = studentIds.Where<int>(i => i > 0).Distinct().Take<int>(2000).ToList();
        if (ids.Count == 0)
            return Array.Empty<BulkStudentDocument>();
        DbConnection conn = _db.CreateConnection();
        try
        {
            await conn.OpenAsync();
            Dictionary<int, (ResultStudentMeta meta, int gradeId)> metas =
                new Dictionary<int, (ResultStudentMeta, int)>();
            // Builds one numbered placeholder per id, the daa.hnb.cgd() prefix plus its index.
            // Three ids give suffixes 0, 1 and 2, matching the values added in the loop below.
            string inList = string.Join(
                daa.hnb.EB(),
                ids.Select((int _, int i) => daa.hnb.cgd() + i));
            DbCommand cmd = conn.CreateCommand(daa.hnb.cgE() + inList + daa.hnb.fb());

            await using (cmd)
            {
                cmd.Parameters.AddWithValue(
                    daa.hnb.BgN(), yearId);
                for (int j = 0; j < ids.Count; j++)
                {
                    cmd.Parameters.AddWithValue(
                        daa.hnb.cgd() + j, ids[j]);
                }

                DbDataReader r = await cmd.ExecuteReaderAsync();
                await using (r)
                {
                    while (await r.ReadAsync())
                    {
                        int gradeDateOrd = r.GetOrdinal(daa.hnb.Bey());
                        // Each row is keyed by student id, so a later row for the same student
                        // replaces an earlier one. The grade id is kept beside the meta for the
                        // terminal lookup.
                        metas[r.Int(daa.hnb.Ws())] = (new ResultStudentMeta(r.Int(daa.hnb.Ws()),
                            r.Text(daa.hnb.Wt()), r.Text(daa.hnb.bKD()),
                            NullIfEmpty(r.Text(daa.hnb.BFB())),
                            NullIfEmpty(r.Text(daa.hnb.BFb())),
                            NullIfEmpty(r.Text(daa.hnb.BeI())),
                            r.IsDBNull(gradeDateOrd) ? null : r.GetDateTime(gradeDateOrd),
                            NullIfEmpty(r.Text(daa.hnb.BFa())), r.Text(daa.hnb.Sy()),
                            r.Text(daa.hnb.bJk()), r.Text(daa.hnb.SW())), r.Int(daa.hnb.SY()));
                    }
                }
            }

            // The terminal flag is queried once per distinct positive grade, not once per student.
            Dictionary<int, bool> terminalByGrade = new Dictionary<int, bool>();
            foreach (int grade in metas.Values.Select<(ResultStudentMeta, int), int>(v => v.Item2)
                         .Where(x => x > 0).Distinct())
            {
                terminalByGrade[grade] = await IsTerminalGradeAsync(conn, grade);
            }

            Dictionary<int, (bool Yes, DateTime? At, string Receiver)> delivery =
                await LoadDeliveryAsync(conn, yearId, documentType, round, ids);
            Dictionary<int, decimal> balances = await LoadBalancesAsync(conn, ids);
            List<BulkStudentDocument> docs = new List<BulkStudentDocument>(ids.Count);
            // Output follows the cleaned id order. Ids with no meta row are skipped, so the list
            // can be shorter than the input.
            foreach (int sid in ids)
            {
                if (!metas.TryGetValue(sid, out (ResultStudentMeta, int) mt))
                    continue;

                delivery.TryGetValue(sid, out (bool, DateTime?, string) d);
                balances.TryGetValue(sid, out var bal);
                ResultStudentMeta meta = mt.Item1 with
                {
                    IsTerminalGrade = mt.Item2 > 0 && terminalByGrade.GetValueOrDefault(mt.Item2),
                    Delivered = d.Item1,
                    DeliveredAt = d.Item2,
                    ReceiverName = d.Item3,
                    Balance = bal
                };
                // Each student's transcript is fetched one at a time, with a round of zero or less
                // passing no limit, so a large batch makes one transcript call per student.
                docs.Add(new BulkStudentDocument(meta,
                    await _transcripts.GetStudentTranscriptAsync(sid, yearId, null,
                        round > 0 ? round : null)));
            }

            return docs;
        }
        finally
        {
            if (conn != null)
                await ((IAsyncDisposable)conn).DisposeAsync();
        }
    }

    /// <summary>تسجيل تسليم الوثيقة للطالب أو إلغاء التسليم.</summary>
    public async Task SaveDeliveryAsync(SaveDeliveryRequest req, int userId)
    {
        // Records a hand-over or removes one, for the key made of student, year, document type and
        // exam round.
        DbConnection conn;
        await using ((conn = _db.CreateConnection()))
        {
            await conn.OpenAsync();
            // A blank or whitespace document type falls back to daa.hnb.cgJ(). Any other value is
            // used as given.
            string resultDoc =
                string.IsNullOrWhiteSpace(req.DocumentType)
                    ? daa.hnb.cgJ()
                    : req.DocumentType;
            // Delivered runs a command with the full set of hand-over fields. Null optional fields
            // are sent as DBNull.Value. The acting user id is always sent.
            if (req.Delivered)
            {
                DbCommand command;
                await using ((command = conn.CreateCommand(
                                                  daa.hnb.cgK())))

                {
                    command.Parameters.AddWithValue(
                                         daa.hnb.aGq(), req.StudentID);
                    command.Parameters.AddWithValue(
                                         daa.hnb.BgN(), req.AcademicYearID);
                    command.Parameters.AddWithValue(
                                         daa.hnb.bhT(), resultDoc);
                    command.Parameters.AddWithValue(
                                         daa.hnb.bGw(), req.ExamRound);
                    command.Parameters.AddWithValue(daa.hnb.cgk(),
                                         (object?)req.DocumentNumber ?? DBNull.Value);
                    command.Parameters.AddWithValue(daa.hnb.fi(),
                                         (object?)req.ReceiverName ?? DBNull.Value);
                    command.Parameters.AddWithValue(daa.hnb.cgL(),
                                         (object?)req.ReceiverRelation ?? DBNull.Value);
                    command.Parameters.AddWithValue(daa.hnb.um(),
                                         userId);
                    command.Parameters.AddWithValue(daa.hnb.aGQ(),
                                         (object?)req.Notes ?? DBNull.Value);
                    await command.ExecuteNonQueryAsync();
                }
            }
            else
            {
                // Not delivered runs a second command that takes only the four key values and none
                // of the hand-over details.
                DbCommand command2;
                await using ((command2 = conn.CreateCommand(
                                                   daa.hnb.cgj())))
                {
                    command2.Parameters.AddWithValue(
                                         daa.hnb.aGq(), req.StudentID);
                    command2.Parameters.AddWithValue(
                                         daa.hnb.BgN(), req.AcademicYearID);
                    command2.Parameters.AddWithValue(
                                         daa.hnb.bhT(), resultDoc);
                    command2.Parameters.AddWithValue(
                                         daa.hnb.bGw(), req.ExamRound);
                    await command2.ExecuteNonQueryAsync();
                }
            }
        }
    }

    /// <summary>
    /// Runs a scalar query for the grade. It returns true only when the value is present, not
    /// DBNull, and converts to exactly 1, so 0 or 2 give false. A value that cannot convert to an
    /// integer makes Convert.ToInt32 throw.
    /// </summary>
    private static async Task<bool> IsTerminalGradeAsync(DbConnection conn, int gradeId)
    {
        await using (DbCommand cmd = conn.CreateCommand(daa.hnb.cgf()))
        {
            cmd.Parameters.AddWithValue(daa.hnb.bZh(), gradeId);
            object o = await cmd.ExecuteScalarAsync();
            return o != null && o != DBNull.Value && System.Convert.ToInt32(o) == 1;
        }
    }

    /// <summary>
    /// Returns gender and guardian details by student id. The ids are written into the command text
    /// through Ids rather than sent as parameters. An empty list returns an empty map without
    /// running a query.
    /// </summary>
    private static async Task<Dictionary<int, (string Gender, string GuardianName, string GuardianPhone)>>
        LoadStudentMetaAsync(DbConnection conn, IReadOnlyList<int> ids)
    {
        Dictionary<int, (string Gender, string GuardianName, string GuardianPhone)> map =
            new Dictionary<int, (string, string, string)>();
        if (ids.Count == 0)
            return map;
        await using (DbCommand cmd = conn.CreateCommand(daa.hnb.cgi() + Ids(ids) + daa.hnb.fb()))
        {
            await using DbDataReader r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                map[r.Int(daa.hnb.Ws())] = (NullIfEmpty(r.Text(daa.hnb.BFB())),
                    NullIfEmpty(r.Text(daa.hnb.BFb())),
                    NullIfEmpty(r.Text(daa.hnb.BeI())));
            }

            return map;
        }
    }

    /// <summary>
    /// Any row returned for a student marks them delivered, with its date and receiver name, for
    /// the given year, document type and round. Students with no row are simply absent from the
    /// map.
    /// </summary>
    private static async Task<Dictionary<int, (bool Yes, DateTime? At, string Receiver)>> LoadDeliveryAsync(
        DbConnection conn, int yearId, string documentType, int round, IReadOnlyList<int> ids)
    {
        Dictionary<int, (bool Yes, DateTime? At, string Receiver)> map =
            new Dictionary<int, (bool, DateTime?, string)>();
        if (ids.Count == 0)
            return map;
        await using (DbCommand cmd = conn.CreateCommand(daa.hnb.cgH() + Ids(ids) + daa.hnb.fb()))
        {
            cmd.Parameters.AddWithValue(
                daa.hnb.BgN(), yearId);
            cmd.Parameters.AddWithValue(
                daa.hnb.bhT(), documentType);
            cmd.Parameters.AddWithValue(
                daa.hnb.bGw(), round);
            await using DbDataReader r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                map[r.Int(daa.hnb.Ws())] = (true,
                    r.GetDateTime(r.GetOrdinal(daa.hnb.cgh())),
                    NullIfEmpty(r.Text(daa.hnb.cgI())));
            }

            return map;
        }
    }

    /// <summary>
    /// Reads one decimal balance per student id returned. Students the query does not return are
    /// absent, and callers read them as 0.
    /// </summary>
    private static async Task<Dictionary<int, decimal>> LoadBalancesAsync(DbConnection conn,
        IReadOnlyList<int> ids)
    {
        Dictionary<int, decimal> map = new Dictionary<int, decimal>();
        if (ids.Count == 0)
            return map;
        await using (DbCommand cmd = conn.CreateCommand(daa.hnb.cgG() + Ids(ids) + daa.hnb.cgg()))
        {
            await using DbDataReader r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                map[r.Int(daa.hnb.Ws())] = r.Decimal(daa.hnb.bfB());
            }

            return map;
        }
    }

    /// <summary>
    /// Turns the ids into text joined by the daa.hnb.EB() separator. For example, [3, 9] gives "3",
    /// the separator, then "9". Callers must not pass an empty list, and the loaders check for that
    /// first.
    /// </summary>
    private static string Ids(IReadOnlyList<int> ids)
    {
        return string.Join(daa.hnb.EB(), ids.Select((int i) => i.ToString()));
    }

    /// <summary>
    /// Returns null for null, empty or whitespace-only text, and otherwise returns the string
    /// unchanged without trimming it.
    /// </summary>
    private static string? NullIfEmpty(string s)
    {
        if (!string.IsNullOrWhiteSpace(s))
        {
            return s;
        }

        return null;
    }
}
