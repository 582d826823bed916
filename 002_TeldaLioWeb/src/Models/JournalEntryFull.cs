/*
 * Pairs a journal entry header with its read-only list of lines.
 */
using System.Collections.Generic;

namespace TeldaLio.Web.Models
{
    public sealed record JournalEntryFull(
        JournalEntryListItem Header,
        IReadOnlyList<JournalLineItem> Lines);
}
