using System.Text.Json;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// Represents the unique identity and metadata signature of an educational institution or business module.
/// </summary>
public sealed record InstitutionIdentity(
    string Key,
    string TitleAr,
    string Icon,
    string DescriptionAr,
    bool IsCommercial);
