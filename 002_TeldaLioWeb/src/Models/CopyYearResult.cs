/*
 * Carries a year-copy outcome: new year ID, copied counts, message.
 */
namespace TeldaLio.Web.Models;

public sealed record CopyYearResult(
    int NewYearID,
    int ClassesCopied,
    int SectionsCopied,
    int SubjectsCopied,
    string Message);
