using System.Data;
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// Issues and manages formal certificates (graduation / university acceptance).
///
/// Numbers come from the yearly sequence (AppSequence), allocated inside the same
/// transaction as the insert. Voiding a certificate writes a reason; there is no
/// delete. The print header, footer and signature come from the configured
/// template text and stay null when nothing is configured.
/// </summary>
public sealed class CertificateService
{
    private readonly MelroliaConnectionFactory db;
    private readonly TranscriptService transcripts;

    public CertificateService(MelroliaConnectionFactory db, TranscriptService transcripts)
    {
        this.db = db;
        this.transcripts = transcripts;
    }

    /// <summary>Certificate type codes and their display labels.</summary>
    private static readonly Dictionary<string, string> TypeLabels = new()
    {
        [daa.hnb.Ri()] = daa.hnb.RJ(),
        [daa.hnb.Rj()] = daa.hnb.RK(),
        [daa.hnb.Rk()] = daa.hnb.RL(),
        [daa.hnb.Rl()] = daa.hnb.RM(),
    };

    /// <summary>
    /// Returns all certificates, optionally filtered by year / student / type / voided flag.
    /// </summary>
    public async Task<IReadOnlyList<CertificateItem>> GetCertificatesAsync(
        int? yearId, int? studentId, string? type, bool includeVoid = false)
    {
        using var conn = this.db.CreateConnection();
        await conn.OpenAsync();

        var sql = daa.hnb.bwP();
        // Voided certificates are excluded unless explicitly requested; each optional filter
        // appends its clause only when a value is supplied.
        if (!includeVoid)
            sql += daa.hnb.bwp();
        if (yearId.HasValue)
            sql += daa.hnb.bwQ();
        if (studentId.HasValue)
            sql += daa.hnb.bwq();
        // An empty type string is treated the same as null and applies no type filter.
        if (!string.IsNullOrEmpty(type))
            sql += daa.hnb.bwR();

        // The closing clause is appended last so it follows every optional filter clause.
        sql += daa.hnb.bwr();

        using var cmd = conn.CreateCommand(sql);
        // Parameters are added under the same conditions as their clauses, so the command never
        // carries a parameter without a matching placeholder.
        if (yearId.HasValue) cmd.Parameters.AddWithValue(daa.hnb.qw(), yearId.Value);
        if (studentId.HasValue) cmd.Parameters.AddWithValue(daa.hnb.Lk(), studentId.Value);
        if (!string.IsNullOrEmpty(type)) cmd.Parameters.AddWithValue(daa.hnb.dt(), type);

        using var r = await cmd.ExecuteReaderAsync();
        var results = new List<CertificateItem>();
        while (await r.ReadAsync())
        {
            results.Add(new(
                r.Int(daa.hnb.bwS()),
                r.Text(daa.hnb.bws()),
                r.Text(daa.hnb.bwT()),
                r.Int(daa.hnb.Ws()),
                r.Text(daa.hnb.Wt()),
                r.Text(daa.hnb.bKD()),
                r.IsDBNull(r.GetOrdinal(daa.hnb.bwt())) ? null : r.Text(daa.hnb.bwt()),
                r.Int(daa.hnb.Sv()),
                r.Text(daa.hnb.SW()),
                r.Text(daa.hnb.Sy()),
                r.Text(daa.hnb.bJk()),
                r.DateVal(daa.hnb.bwU()),
                r.IsDBNull(r.GetOrdinal(daa.hnb.eA())) ? null : r.Text(daa.hnb.eA()),
                r.Int(daa.hnb.bmF()) == 1,
                r.IsDBNull(r.GetOrdinal(daa.hnb.bPC())) ? null : r.Text(daa.hnb.bPC())
            ));
        }
        return results;
    }

    /// <summary>
    /// Returns data for printing a certificate. Totals, percentage, pass/fail and the
    /// grade label come from the transcript engine (GetStudentTranscriptAsync); the
    /// structural fields (identity, class, year) come from the database. Returns
    /// null when the certificate id is unknown.
    /// </summary>
    public async Task<CertificatePrintData?> GetPrintDataAsync(int certId)
    {
        using var conn = this.db.CreateConnection();
        await conn.OpenAsync();

        CertificatePrintData? data = null;
        var studentId = 0;
        var yearId = 0;

        // Structural data only: identity, class, year and certificate type.
        using (var cmd = conn.CreateCommand(daa.hnb.bwu()))
        {
            cmd.Parameters.AddWithValue(daa.hnb.BxT(), certId);

            using var r = await cmd.ExecuteReaderAsync();
            // An unknown certificate id returns null before the template query runs.
            if (!await r.ReadAsync()) return null;

            studentId = r.Int(daa.hnb.Ws());
            yearId = r.Int(daa.hnb.Sv());
            data = new CertificatePrintData(
                r.Int(daa.hnb.bwS()),
                r.Text(daa.hnb.bws()),
                r.Text(daa.hnb.bwT()),
                r.Text(daa.hnb.Wt()),
                r.Text(daa.hnb.bKD()),
                r.IsDBNull(r.GetOrdinal(daa.hnb.bwt())) ? null : r.Text(daa.hnb.bwt()),
                r.IsDBNull(r.GetOrdinal(daa.hnb.BeI())) ? null : r.Text(daa.hnb.BeI()),
                r.IsDBNull(r.GetOrdinal(daa.hnb.Bey())) ? null : r.DateVal(daa.hnb.Bey()),
                r.Text(daa.hnb.SW()),
                r.Text(daa.hnb.Sy()),
                r.Text(daa.hnb.bJk()),
                r.DateVal(daa.hnb.bwU()),
                // Result data below is overwritten from the transcript engine.
                null,
                null,
                null,
                null,
                null,
                r.IsDBNull(r.GetOrdinal(daa.hnb.eA())) ? null : r.Text(daa.hnb.eA()),
                // Header text resolved after this read.
                null,
                null,
                null);
        }

        // The grade, percentage and pass/fail come from the transcript engine,
        // the same source as the transcript itself.
        if (data.CertificateType == daa.hnb.Ri() || data.CertificateType == daa.hnb.Rj())
        {
            // Only the graduation and university types carry results; other types keep totals,
            // percentage, pass flag and grade label as null.
            var sum = await this.transcripts.GetStudentTranscriptAsync(studentId, yearId);
            // A null transcript leaves the result fields null rather than failing the print.
            if (sum != null)
            {
                var overall = sum.FinalResult;
                data = data with
                {
                    TotalScore = sum.TotalScore,
                    TotalMax = sum.TotalMax,
                    Percentage = sum.GrandPercentage,
                    IsPassed = overall != null
                        ? overall.Status == FinalStatus.Passed
                        : sum.IsOverallPassed,
                    GradeLabel = sum.GradeLabel,
                };
            }
        }

        // Letterhead / footer / signature text when configured; otherwise all
        // three stay null so the print layout uses its built-in defaults.
        using var tcmd = conn.CreateCommand(daa.hnb.bwV());
        tcmd.Parameters.AddWithValue(daa.hnb.BxT(), certId);
        using var tr = await tcmd.ExecuteReaderAsync();
        // No template row leaves header, footer and signature null so the layout falls back to its
        // defaults.
        if (await tr.ReadAsync())
        {
            data = data with
            {
                HeaderText = tr.IsDBNull(tr.GetOrdinal(daa.hnb.bwv())) ? null : tr.Text(daa.hnb.bwv()),
                FooterText = tr.IsDBNull(tr.GetOrdinal(daa.hnb.bwW())) ? null : tr.Text(daa.hnb.bwW()),
                SignatureLabel = tr.IsDBNull(tr.GetOrdinal(daa.hnb.bww())) ? null : tr.Text(daa.hnb.bww()),
            };
        }

        return data;
    }

    /// <summary>
    /// Issues a new certificate after eligibility gating. For the graduation and
    /// university types a final result that is not Passed is refused, naming the
    /// failed subjects when there are any.
    /// </summary>
    public async Task<CertificateItem> IssueCertificateAsync(IssueCertificateRequest req, int userId)
    {
        // Unknown type codes are rejected before any connection is opened, so an invalid request
        // never touches the sequence.
        if (!TypeLabels.ContainsKey(req.CertificateType))
            throw new InvalidOperationException(daa.hnb.bwX() + req.CertificateType + daa.hnb.bwx());

        using var conn = this.db.CreateConnection();
        await conn.OpenAsync();

        // --- Eligibility gate ---------------------------------------------------
        using (var g = conn.CreateCommand(daa.hnb.bwY()))
        {
            g.Parameters.AddWithValue(daa.hnb.we(), req.StudentID);
            g.Parameters.AddWithValue(daa.hnb.XS(), req.AcademicYearID);
            // A count of zero means the student has no qualifying record for that year, so nothing
            // is numbered or inserted.
            if (Convert.ToInt32(await g.ExecuteScalarAsync()) == 0)
                throw new InvalidOperationException(daa.hnb.bwy());
        }

        // --- Final pass gate ----------------------------------------------------
        if (req.CertificateType == daa.hnb.Ri() || req.CertificateType == daa.hnb.Rj())
        {
            var sum = await this.transcripts.GetStudentTranscriptAsync(req.StudentID, req.AcademicYearID);
            var overall = sum?.FinalResult;
            // A transcript with no final result does not block issuing; only a final result whose
            // status is not Passed refuses the certificate.
            if (overall != null && overall.Status != FinalStatus.Passed)
                throw new InvalidOperationException(daa.hnb.bwZ() + TypeLabels[req.CertificateType]
                    + daa.hnb.bwz() + overall.StatusLabel
                    + daa.hnb.pF()
                    + (overall.FailedSubjectsAfter.Count > 0
                        ? daa.hnb.bXA() + string.Join(daa.hnb.cu(), overall.FailedSubjectsAfter) + daa.hnb.fb()
                        : daa.hnb.cr())
                    + daa.hnb.iF());
        }

        // --- Issue the certificate ----------------------------------------------
        // Number allocation and the INSERT share one transaction, so a rollback
        // also releases the yearly number.
        using var tx = await conn.BeginTransactionAsync();
        int newId = 0;
        try
        {
            // The yearly number is taken on the same connection and transaction as the insert;
            // allocating it outside the transaction would let a failed insert consume a number and
            // leave a gap in the yearly sequence.
            var yearlyNo = await AppSequence.NextYearlyCodeAsync(conn, tx, daa.hnb.bXa(), req.IssueDate);
            using (var cmd = conn.CreateCommand(daa.hnb.bXB(), tx))
            {
                cmd.Parameters.AddWithValue(daa.hnb.uc(), yearlyNo);
                cmd.Parameters.AddWithValue(daa.hnb.dt(), req.CertificateType);
                cmd.Parameters.AddWithValue(daa.hnb.we(), req.StudentID);
                cmd.Parameters.AddWithValue(daa.hnb.XS(), req.AcademicYearID);
                // Only the date part of the issue date is stored; the full value is still passed
                // to the sequence for choosing the year.
                cmd.Parameters.AddWithValue(daa.hnb.fV(), req.IssueDate.Date);
                // Null notes are stored as database NULL rather than an empty string.
                cmd.Parameters.AddWithValue(daa.hnb.en(), (object?)req.Notes ?? DBNull.Value);
                cmd.Parameters.AddWithValue(daa.hnb.XW(), userId);
                newId = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            }
            await tx.CommitAsync();
        }
        catch
        {
            // Rolling back undoes both the number allocation and the insert together, and the
            // original exception is rethrown unchanged to the caller.
            await tx.RollbackAsync();
            throw;
        }

        // The new row is re-read through the listing query so the returned item carries the same
        // joined fields as a normal listing; it runs after commit, on a fresh connection.
        var certificates = await GetCertificatesAsync(null, req.StudentID, null);
        // Not finding the new id here means the committed row is not visible through the listing
        // filters, which surfaces as an error rather than a null item.
        return certificates.FirstOrDefault(c => c.CertificateID == newId)
            ?? throw new InvalidOperationException(daa.hnb.bXb());
    }

    /// <summary>
    /// Voids a certificate by writing the void reason.
    /// </summary>
    public async Task VoidCertificateAsync(int certId, string reason, int userId)
    {
        using var conn = this.db.CreateConnection();
        await conn.OpenAsync();

        using var cmd = conn.CreateCommand(daa.hnb.bXC());
        cmd.Parameters.AddWithValue(daa.hnb.BxT(), certId);
        // A null reason is written as database NULL.
        cmd.Parameters.AddWithValue(daa.hnb.Bdm(), (object?)reason ?? DBNull.Value);
        cmd.Parameters.AddWithValue(daa.hnb.XW(), userId);

        // Zero affected rows means the id matched no certificate the update could void, reported
        // as an error instead of silently succeeding.
        var updated = await cmd.ExecuteNonQueryAsync();
        if (updated == 0)
            throw new InvalidOperationException(daa.hnb.bXc());
    }

    /// <summary>
    /// Returns a dictionary of certificate types to display labels.
    /// </summary>
    public static IReadOnlyDictionary<string, string> GetTypes() => TypeLabels;
}
