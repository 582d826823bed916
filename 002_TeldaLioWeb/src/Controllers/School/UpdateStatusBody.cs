/*
 * Request body that carries a status and a final grade as strings.
 */
namespace TeldaLio.Web.Controllers.School;
public sealed record UpdateStatusBody(string Status, string FinalGrade);
