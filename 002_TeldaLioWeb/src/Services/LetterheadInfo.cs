/*
 * Immutable record of letterhead names, texts, logo URL, contacts and number format.
 */
namespace TeldaLio.Web.Services;

public sealed record LetterheadInfo(
    string SchoolName,
    string HeaderAr,
    string DirectorName,
    string LogoUrl,
    string Address,
    string Phone,
    string FooterAr,
    string NumberFormat);
