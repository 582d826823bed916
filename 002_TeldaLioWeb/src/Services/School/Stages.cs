namespace TeldaLio.Web.Services.School;

/// <summary>School stage codes as classes carry them in StageID.</summary>
public static class Stages
{
    public const string Primary = "PRIMARY";
}
