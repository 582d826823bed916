using System.Collections.Generic;

namespace TeldaLio.Web.Models;

/// <summary>
/// وصف قالب طباعة.
/// </summary>
/// <param name="Key">مفتاح القالب.</param>
/// <param name="Label">العنوان المعروض للمشغّل.</param>
/// <param name="Paper">الورقة الافتراضية.</param>
/// <param name="Papers">الأوراق المتاحة للاختيار.</param>
/// <param name="Orientation">الاتجاه الافتراضي (portrait/landscape).</param>
/// <param name="PrinterType">صنف الطابعة المقترح.</param>
/// <param name="HasBack">هل يملك وجهاً خلفياً.</param>
/// <param name="Components">المكوّنات التي يستطيع تبديلها.</param>
public sealed record PrintTemplateInfo(
    string Key,
    string Label,
    string Paper,
    IReadOnlyList<string> Papers,
    string Orientation,
    string PrinterType,
    bool HasBack,
    IReadOnlyList<PrintComponentInfo> Components);

/// <summary>مكوّن قابل للتبديل داخل قالب طباعة.</summary>
public sealed record PrintComponentInfo(string Key, string Label, bool Default);
