/*
 * Reads and writes staff payroll data: each public method opens its own connection from the
 * injected factory, runs parameterized SQL and disposes the connection. The only shared state is
 * that factory plus two static lookup tables. GetCardsAsync joins each staff row with its
 * salary-scale nominal, certificate, formula and account, and works out whether payroll can run
 * for that person and, if not, why. GetReferenceAsync returns the active scale and certificate
 * rows. The save methods check their input first and throw InvalidOperationException with an
 * ApplicationText message before any write; SaveSettingsAsync writes all its keys in one
 * transaction.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
namespace TeldaLio.Web.Services.Payroll;

/// <summary>
/// Staff service-card records (سابقه خدمت) plus the payroll settings and
/// reference tables.
/// </summary>
public sealed class StaffServiceCardService
{
    /// <summary>
    /// The only instance dependency; no connection is kept between calls, each method creates and
    /// opens a fresh one.
    /// </summary>
    private readonly MelroliaConnectionFactory Db;
    public StaffServiceCardService(MelroliaConnectionFactory db) { Db = db; }

    /// <summary>
    /// With activeOnly true, only rows with IsPayrollActive=1 are returned; false returns every
    /// staff row, ordered by StaffId in both cases.
    /// </summary>
    public async Task<IReadOnlyList<StaffServiceCard>> GetCardsAsync(bool activeOnly = true)
    {
        await using var conn = Db.CreateConnection();
        await conn.OpenAsync();
        // The only text spliced into the SQL is this fixed fragment, placed between the last join
        // and ORDER BY.
        var where = activeOnly ? " WHERE s.IsPayrollActive=1 " : string.Empty;
        // The LEFT JOINs keep a staff row even when its grade/step, certificate, formula or
        // account has no match; those joined columns then come back NULL.
        await using var cmd = conn.CreateCommand($@"SELECT s.StaffId, s.StaffCode, s.StaffType, s.FullName, s.NationalID,
 s.ProfessionalGrade, s.JobTitle, s.GradeNo, s.StepNo, s.CertCode, c.Title AS CertTitle,
 s.ServiceYears, s.MaritalStatus, s.ChildrenCount, s.PositionAllowance,
 s.ProfessionalAllowancePercent, s.ServiceStartDate,
 s.LastIncrementDate, s.LastPromotionDate, s.IsPayrollActive,
 g.Nominal AS GradeNominal,
 c.Percent AS CertPercent,
 c.MasterGrade AS CertGrade,
 f.Code AS CertFormulaCode,
 s.SalaryAmount, s.AccountID, a.AccountCode
FROM staff s
 LEFT JOIN salary_scale g  ON g.GradeNo=s.GradeNo AND g.StepNo=s.StepNo
 LEFT JOIN certificate_types c ON c.Code=s.CertCode
 LEFT JOIN salary_formula f ON f.Id=c.FormulaId
 LEFT JOIN accounts a ON a.AccountID=s.AccountID{where} ORDER BY s.StaffId");
        var list = new List<StaffServiceCard>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Nominal and certificate percent feed both the blocking reason below and the runnable
            // flag passed to the card.
            var nominal = DbRows.Decimal(r, "GradeNominal");
            var certPct = DbRows.Decimal(r, "CertPercent");
            var isActive = DbRows.Int(r, "IsPayrollActive") == 1;
            // Blocking reason: the priority is inactivity first, then the
            // missing-data cases; null = no blocking reason.
            string? blocking = null;
            // Checks run in order and the first match wins, e.g. an active row with nominal 0 and
            // certificate percent 0 gets the combined message; nominal 4500 with a NULL CertGrade
            // gets CertificateWithoutMinGrade; an inactive row always gets PayrollOff whatever its
            // amounts.
            if (!isActive) blocking = ApplicationText.PayrollOff;
            else if (nominal <= 0 && certPct <= 0) blocking = ApplicationText.NoNominalSalaryOrCertificateAllowance;
            else if (nominal <= 0) blocking = ApplicationText.NoNominalSalaryForGradeStep;
            else if (r.IsDBNull(r.GetOrdinal("CertGrade"))) blocking = ApplicationText.CertificateWithoutMinGrade;

            // Arguments are positional, so their order must match the StaffServiceCard
            // constructor; the second-last one is true only when the row is active and has a
            // positive nominal or a positive certificate percent.
            list.Add(new StaffServiceCard(
                DbRows.Int(r, "StaffId"),
                DbRows.Text(r, "StaffCode"),
                DbRows.Text(r, "FullName"),
                DbRows.Text(r, "JobTitle"),
                DbRows.Text(r, "StaffType"),
                OptInt(r, "GradeNo"),
                OptInt(r, "StepNo"),
                OptText(r, "CertCode"),
                OptText(r, "CertTitle"),
                certPct,
                OptText(r, "MaritalStatus"),
                DbRows.Int(r, "ChildrenCount"),
                DbRows.Decimal(r, "PositionAllowance"),
                DbRows.Decimal(r, "ProfessionalAllowancePercent"),
                OptDate(r, "ServiceStartDate"),
                OptDate(r, "LastIncrementDate"),
                OptDate(r, "LastPromotionDate"),
                DbRows.Decimal(r, "SalaryAmount"),
                nominal,
                isActive,
                OptInt(r, "AccountID"),
                OptText(r, "AccountCode"),
                isActive && (nominal > 0 || certPct > 0),
                blocking));
        }
        return list;

        // These local helpers test for NULL before calling DbRows, so nullable columns reach the
        // card as null rather than going through the DbRows readers.
        static string? OptText(DbDataReader rd, string col) =>
            rd.IsDBNull(rd.GetOrdinal(col)) ? null : DbRows.Text(rd, col);
        static int? OptInt(DbDataReader rd, string col) =>
            rd.IsDBNull(rd.GetOrdinal(col)) ? null : DbRows.Int(rd, col);
        // Dates are handed back as yyyy-MM-dd text, not DateTime values.
        static string? OptDate(DbDataReader rd, string col) =>
            rd.IsDBNull(rd.GetOrdinal(col)) ? null : DbRows.DateVal(rd, col).ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Both queries share one connection; each reader is disposed at the end of its using block
    /// before the next command runs, since one connection carries one open reader at a time.
    /// </summary>
    public async Task<PayrollReference> GetReferenceAsync()
    {
        await using var conn = Db.CreateConnection();
        await conn.OpenAsync();
        var scale = new List<SalaryScaleRow>();
        await using (var cmd = conn.CreateCommand(
            "SELECT GradeNo, StepNo, Nominal FROM salary_scale WHERE IsActive=1 ORDER BY GradeNo, StepNo"))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
                scale.Add(new SalaryScaleRow(DbRows.Int(r, "GradeNo"), DbRows.Int(r, "StepNo"),
                    DbRows.Decimal(r, "Nominal")));
        // Only active certificates are listed, ordered by percent; FormulaCode is null when the
        // certificate has no matching formula row.
        var certs = new List<CertificateRow>();
        await using (var cmd = conn.CreateCommand(
            "SELECT c.Code AS CertCode, c.Title AS CertTitle, c.Percent, f.Code AS FormulaCode FROM certificate_types c LEFT JOIN salary_formula f ON f.Id=c.FormulaId WHERE c.IsActive=1 ORDER BY c.Percent"))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
                certs.Add(new CertificateRow(DbRows.Text(r, "CertCode"), DbRows.Text(r, "CertTitle"),
                    DbRows.Decimal(r, "Percent"), r.IsDBNull(r.GetOrdinal("FormulaCode")) ? null : DbRows.Int(r, "FormulaCode")));
        // The grade list is the distinct grades of the active scale in ascending order, e.g. rows
        // (1,1), (1,2), (2,1) give [1, 2] and a max step of 2; with an empty scale the grade list
        // is empty and the max step falls back to 11.
        return new PayrollReference(scale, certs,
            scale.Select(s => s.GradeNo).Distinct().OrderBy(g => g).ToList(),
            scale.Count > 0 ? scale.Max(s => s.StepNo) : 11);
    }

    /// <summary>Save the staff allowance fields (validated first). Grade and step may be
    /// blank together; a non-blank certificate code must exist and the staff
    /// row is updated to it.</summary>
    public async Task SaveCardAsync(SaveServiceCardRequest req, int userId)
    {
        // All request-only checks run before any connection is opened: children 0–30, allowances
        // non-negative, professional percent at most 200.
        if (req.ChildrenCount is < 0 or > 30)
            throw new InvalidOperationException(ApplicationText.ChildrenOutOfRange);
        if (req.PositionAllowance < 0 || req.ProfessionalAllowancePercent < 0)
            throw new InvalidOperationException(ApplicationText.NegativeAllowances);
        if (req.ProfessionalAllowancePercent > 200)
            throw new InvalidOperationException(ApplicationText.ProfessionalPercentOutOfRange);
        // A null marital status skips this check; any other value must match one of the four
        // values in ValidMarital, ignoring case.
        if (req.MaritalStatus != null && !ValidMarital.Contains(req.MaritalStatus))
            throw new InvalidOperationException(ApplicationText.UnknownMaritalStatus);
        await using var conn = Db.CreateConnection();
        await conn.OpenAsync();
        // Grade and step must be both set or both null: both set requires an active scale row for
        // that pair, exactly one set is rejected, and both null clears them in the update.
        if (req.GradeNo != null && req.StepNo != null)
        {
            await using var chk = conn.CreateCommand(
                "SELECT COUNT(1) FROM salary_scale WHERE GradeNo=@g AND StepNo=@s AND IsActive=1");
            chk.Parameters.AddWithValue("@g", req.GradeNo.Value);
            chk.Parameters.AddWithValue("@s", req.StepNo.Value);
            if (Convert.ToInt32(await chk.ExecuteScalarAsync()) == 0)
                throw new InvalidOperationException($"{ApplicationText.GradePrefix}{req.GradeNo}{ApplicationText.StepSeparator}{req.StepNo}{ApplicationText.NotInActiveScale}");
        }
        else if ((req.GradeNo == null) != (req.StepNo == null))
            throw new InvalidOperationException(ApplicationText.GradeAndStepTogether);
        // A blank certificate code skips the lookup and is written as NULL below; a non-blank one
        // must name an active certificate.
        if (!string.IsNullOrWhiteSpace(req.CertCode))
        {
            await using var chk = conn.CreateCommand(
                "SELECT COUNT(1) FROM certificate_types WHERE Code=@c AND IsActive=1");
            chk.Parameters.AddWithValue("@c", req.CertCode);
            if (Convert.ToInt32(await chk.ExecuteScalarAsync()) == 0)
                throw new InvalidOperationException(ApplicationText.UnknownCertificateCode);
        }

        // Every listed column is overwritten, so a field left null or blank in the request clears
        // the stored value rather than keeping it.
        await using var upd = conn.CreateCommand(
            @"UPDATE staff SET GradeNo=@g, StepNo=@s, CertCode=@c, MaritalStatus=@m,
ChildrenCount=@ch, PositionAllowance=@pa, ProfessionalAllowancePercent=@pp,
ServiceStartDate=@ss, LastIncrementDate=@li, LastPromotionDate=@lp,
IsPayrollActive=@ip, ChangedByUserId=@u
WHERE StaffId=@id");
        upd.Parameters.AddWithValue("@g", (object?)req.GradeNo ?? DBNull.Value);
        upd.Parameters.AddWithValue("@s", (object?)req.StepNo ?? DBNull.Value);
        upd.Parameters.AddWithValue("@c", string.IsNullOrWhiteSpace(req.CertCode)
            ? DBNull.Value : req.CertCode);
        upd.Parameters.AddWithValue("@m", string.IsNullOrWhiteSpace(req.MaritalStatus)
            ? DBNull.Value : req.MaritalStatus);
        upd.Parameters.AddWithValue("@ch", req.ChildrenCount);
        upd.Parameters.AddWithValue("@pa", req.PositionAllowance);
        upd.Parameters.AddWithValue("@pp", req.ProfessionalAllowancePercent);
        upd.Parameters.AddWithValue("@ss", ParseDate(req.ServiceStartDate));
        upd.Parameters.AddWithValue("@li", ParseDate(req.LastIncrementDate));
        upd.Parameters.AddWithValue("@lp", ParseDate(req.LastPromotionDate));
        // Only an explicit false deactivates payroll; null is saved as active (1).
        upd.Parameters.AddWithValue("@ip", req.IsPayrollActive == false ? 0 : 1);
        upd.Parameters.AddWithValue("@u", userId);
        upd.Parameters.AddWithValue("@id", req.StaffID);
        // Zero affected rows is reported as an unknown staff id.
        if (await upd.ExecuteNonQueryAsync() == 0)
            throw new InvalidOperationException(ApplicationText.StaffNotFound);
    }

    /// <summary>
    /// Case-insensitive, so "single" and "Single" style variants of the same value both pass.
    /// </summary>
    private static readonly HashSet<string> ValidMarital =
        new(StringComparer.OrdinalIgnoreCase) { ApplicationText.MaritalSingle, ApplicationText.MaritalMarried, ApplicationText.MaritalWidowed, ApplicationText.MaritalDivorced };

    /// <summary>Save parameter values.
    /// Each value is validated against its setting's kind before anything is
    /// saved; new rows are added for unseeded keys. Returns the count changed.</summary>
    public async Task<int> SaveSettingsAsync(IReadOnlyDictionary<string, string> values, int userId)
    {
        // Validation finishes for every key before the database is touched, so one bad value
        // rejects the whole batch and nothing is written.
        var validated = new Dictionary<string, string>();
        foreach (var (raw, val) in values)
        {
            // The settings prefix is stripped ignoring case, so a prefixed key and its bare form
            // map to the same entry (the later one wins) and the prefix is added back when saving.
            var key = raw.StartsWith(ApplicationText.SettingsKeyPrefix, StringComparison.OrdinalIgnoreCase)
                ? raw[ApplicationText.SettingsKeyPrefix.Length..] : raw;
            if (!SettingKinds.TryGetValue(key, out var kind))
                throw new InvalidOperationException(ApplicationText.UnknownSetting + raw);
            // A null value becomes an empty string, which a yes/no setting saves as Zero and every
            // other kind rejects as unparsable.
            var t = (val ?? string.Empty).Trim();
            switch (kind)
            {
                case ApplicationText.Yes:
                    // Anything other than the four truthy texts, including typos, is saved as Zero
                    // rather than rejected.
                    validated[key] = (t == ApplicationText.One || t == ApplicationText.TrueCapitalized || t == ApplicationText.True || t == ApplicationText.TruthyYes) ? ApplicationText.One : ApplicationText.Zero; break;
                case ApplicationText.Int:
                    // Whole numbers only, 1 to 1000: "22" saves as 22, while "0" or "22.5" throw.
                    if (!int.TryParse(t, out var i) || i < 1 || i > 1000)
                        throw new InvalidOperationException(ApplicationText.SettingPrefix + key + ApplicationText.MustBeWholeNumber1To1000);
                    validated[key] = i.ToString(); break;
                case ApplicationText.Rate:
                    // Parsing uses the current culture, but the stored text uses the invariant
                    // culture, so "12.5" is saved as 12.5 regardless of locale.
                    if (!decimal.TryParse(t, out var d) || d < 0 || d > 100)
                        throw new InvalidOperationException(ApplicationText.SettingPrefix + key + ApplicationText.MustBePercent0To100);
                    validated[key] = d.ToString(System.Globalization.CultureInfo.InvariantCulture); break;
                default:
                    if (!decimal.TryParse(t, out var n) || n < 0)
                        throw new InvalidOperationException(ApplicationText.SettingPrefix + key + ApplicationText.MustBeNonNegative);
                    validated[key] = n.ToString(System.Globalization.CultureInfo.InvariantCulture); break;
            }
        }
        // An empty input dictionary returns 0 without opening a connection.
        if (validated.Count == 0) return 0;
        await using var conn = Db.CreateConnection();
        await conn.OpenAsync();
        // All upserts share this transaction; any failure rolls back every key written in this
        // call and rethrows.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            var changed = 0;
            foreach (var (key, val) in validated)
            {
                await using var cmd = conn.CreateCommand(@"INSERT INTO staff_service_card_setting(SettingKey,SettingValue,ChangedByUserId)
VALUES(@k,@v,@u) ON DUPLICATE KEY UPDATE SettingValue=@v, ChangedByUserId=@u", tx);
                cmd.Parameters.AddWithValue("@k", ApplicationText.SettingsKeyPrefix + key);
                cmd.Parameters.AddWithValue("@v", val);
                cmd.Parameters.AddWithValue("@u", userId);
                // MySQL reports 1 for an insert, 2 for an update and 0 when the value is
                // unchanged, so each key adds at most one to the count.
                changed += await cmd.ExecuteNonQueryAsync() > 0 ? 1 : 0;
            }
            await tx.CommitAsync();
            return changed;
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>Business rule: every key's kind (Yes / Int / Rate / Amount) —
    /// yes/no values save as 1/0, percents as 0–100, whole numbers as 1–1000,
    /// amounts as a non-negative decimal.</summary>
    private static readonly Dictionary<string, string> SettingKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        [ApplicationText.KeyMarriageAllowance] = ApplicationText.Amount,
        [ApplicationText.KeyChildAllowance] = ApplicationText.Amount,
        [ApplicationText.KeyWorkingDaysPerMonth] = ApplicationText.Int,
        [ApplicationText.KeyRetirementPercent] = ApplicationText.Rate,
        [ApplicationText.KeySocialSecurityPercent] = ApplicationText.Rate,
        [ApplicationText.KeyIncomeTaxEnabled] = ApplicationText.Yes,
        [ApplicationText.KeyTaxExemptionAnnual] = ApplicationText.Amount,
        [ApplicationText.KeyTaxExemptionMarried] = ApplicationText.Amount,
        [ApplicationText.KeyTaxExemptionPerChild] = ApplicationText.Amount,
        [ApplicationText.KeyAnnualIncrementMonths] = ApplicationText.Int,
        [ApplicationText.KeyPromotionYears] = ApplicationText.Int,
        [ApplicationText.KeyMaxSteps] = ApplicationText.Int,
        [ApplicationText.KeyMaxChildrenForAllowance] = ApplicationText.Int,
        [ApplicationText.KeyAbsenceDeductionEnabled] = ApplicationText.Yes,
    };

    /// <summary>
    /// Returns object so that DBNull and a DateTime can share one parameter value; the time of day
    /// is dropped, and parsing follows the current culture.
    /// </summary>
    private static object ParseDate(string? s)
    {
        // Blank clears the date; a non-blank string failing to parse errors.
        return string.IsNullOrWhiteSpace(s)
            ? DBNull.Value
            : System.DateTime.TryParse(s, out var d)
                ? d.Date
                : throw new InvalidOperationException(ApplicationText.InvalidDate + s);
    }

    /// <summary>Insert or update one grade×step nominal in salary_scale.</summary>
    public async Task SaveScaleRowAsync(int gradeNo, int stepNo, decimal nominal, int userId)
    {
        // Grades must be 1–20 and steps 1–30, and the nominal must be non-negative, before any
        // connection opens.
        if (gradeNo is < 1 or > 20) throw new InvalidOperationException(ApplicationText.GradeOutOfRange);
        if (stepNo is < 1 or > 30) throw new InvalidOperationException(ApplicationText.StepOutOfRange);
        if (nominal < 0) throw new InvalidOperationException(ApplicationText.NegativeNominalSalary);
        await using var conn = Db.CreateConnection();
        await conn.OpenAsync();
        // An existing row is updated on the table's unique key rather than duplicated, and an
        // update also re-activates a row previously marked inactive.
        await using var cmd = conn.CreateCommand(@"INSERT INTO salary_scale(GradeNo, StepNo, Nominal, TableCode, MaritalStatus, IsActive)
VALUES(@g, @s, @n, NULL, NULL, 1)
ON DUPLICATE KEY UPDATE Nominal=@n, IsActive=1");
        cmd.Parameters.AddWithValue("@g", gradeNo);
        cmd.Parameters.AddWithValue("@s", stepNo);
        cmd.Parameters.AddWithValue("@n", nominal);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Only an existing certificate's percent can change, active or not; there is no insert path,
    /// and an unknown code throws CertificateNotFound once the update touches no row.
    /// </summary>
    public async Task SaveCertificateAsync(string certCode, decimal percent, int userId)
    {
        if (string.IsNullOrWhiteSpace(certCode)) throw new InvalidOperationException(ApplicationText.CertificateCodeRequired);
        // The percent must be 0–300; a blank code is rejected before any connection opens.
        if (percent < 0 || percent > 300) throw new InvalidOperationException(ApplicationText.CertificatePercentOutOfRange);
        await using var conn = Db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(@"UPDATE certificate_types SET Percent=@p WHERE Code=@c");
        cmd.Parameters.AddWithValue("@p", percent);
        cmd.Parameters.AddWithValue("@c", certCode);
        if (await cmd.ExecuteNonQueryAsync() == 0)
            throw new InvalidOperationException(ApplicationText.CertificateNotFound);
    }
}
