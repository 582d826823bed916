namespace TeldaLio.Web.Services;

public static class ReceiptScope
{
    /// <summary>The cancelled <c>sanad.Status</c> value.</summary>
    public const string CancelledStatus = "Cancelled";

    /// <summary>SQL predicate: the header is not in <see cref="CancelledStatus"/>.
    /// <paramref name="sanadAlias"/> is the <c>sanad</c> source alias.</summary>
    public static string Active(string sanadAlias = "sh") =>
        $"{sanadAlias}.Status <> '{CancelledStatus}'";

    /// <summary>SQL predicate: at least one <em>active</em> allocation row exists.
    /// <paramref name="allocAlias"/> is the <c>receipt_allocations</c> source alias.</summary>
    public static string ActiveExists(string allocAlias = "ra") =>
        $"EXISTS (SELECT 1 FROM sanad_sh_rec_receipt_allocations AS {allocAlias} WHERE GeneralRecID = gr.GeneralRecID AND Status <> '{CancelledStatus}')";
}
