/*
 * Immutable positional record holding the totals of an allocation preview and its per-installment
 * lines.
 */
using System.Collections.Generic;

namespace TeldaLio.Web.Models
{
    public sealed record AllocationPreview(
        decimal Amount,
        decimal UseCredit,
        decimal AllocatedTotal,
        decimal NewCredit,
        decimal OpenCredit,
        IReadOnlyList<AllocationPreviewLine> Lines
    );
}
