namespace TeldaLio.Web.Services;

/// <summary>
/// Search folding of the Arabic letter forms to the Persian ones (ك → ک, ي → ی), in C# for the
/// search text and in SQL for the searched column, so both sides compare the same way.
/// </summary>
public static class ArabicSearch
{
    public static string Normalize(string? text) => (text ?? "").Trim().Replace('ك', 'ک').Replace('ي', 'ی');

    /// <summary>The SQL expression of <paramref name="column"/> folded like <see cref="Normalize"/>.</summary>
    public static string SqlNormalized(string column) => $"REPLACE(REPLACE({column},'ك','ک'),'ي','ی')";
}
