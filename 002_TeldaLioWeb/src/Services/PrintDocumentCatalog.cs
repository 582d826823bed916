/*
 * Holds a fixed, in-memory catalog of printable document types. Each type carries its category,
 * default paper and orientation, signature captions, print mode and a list of templates with their
 * papers and toggleable components. Shared component and template arrays, plus the Inv, StudentId,
 * StaffId and ItemLabel factories, build Seed. WithOfficialHeader then turns Seed into All, and
 * ByKey indexes All ignoring case for Find; ChildrenOf scans All by Parent, and InvoiceDocKey maps
 * an invoice type to a key. Static fields initialize in textual order, so each array must stay
 * declared above whatever reads it, or it is read as null.
 */
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services;

/// <summary>الكتالوج الموحّد لأنواع المستندات: الفاتورة، إيصال القبض/الصرف، سند القيد، بطاقة الهوية، بطاقة الباركود.
///
/// لكل "نوع مستند" مفتاح واحد تشير إليه كل شاشة.</summary>
public static class PrintDocumentCatalog
{
    /// <summary>Numbering scope of documents counted per user (InvoiceNumberingService "USER").</summary>
    public const string ScopeOwn = "USER";

    /// <summary>الأوراق وأبعادها بالملّيمتر (العرض × الارتفاع).</summary>
    public static readonly IReadOnlyDictionary<string, (decimal Wmm, decimal Hmm)> Papers =
        new Dictionary<string, (decimal, decimal)>(StringComparer.OrdinalIgnoreCase)
        {
            // Keys match ignoring case, so "a4" finds the same entry as "A4". A zero here is a
            // placeholder, not a size: Thermal80 and Thermal58 have a zero height and Label has
            // both sides zero, so any use of these numbers has to allow for zero.
            ["A4"]                  = (210m, 297m),
            ["A5"]                  = (148m, 210m),
            ["A3"]                  = (297m, 420m),
            ["Letter"]              = (215.9m, 279.4m),
            ["Legal"]               = (215.9m, 355.6m),
            ["DL"]                  = (210m, 99m),
            ["Thermal80"]           = (80m, 0m),   // 0 = طول حسب المحتوى
            ["Thermal58"]           = (58m, 0m),
            ["BusinessCard"]        = (85.6m, 54m),
            ["Label"]               = (0m, 0m),
        };

    /// <summary>فئات الشاشة الأولى مرتبة حسب الترتيب.</summary>
    public static readonly IReadOnlyList<Category> Categories = new[]
    {
        new Category("accounting", "المحاسبة العامة", "calculator", 10),
        new Category("cashbox", "القبض والصرف", "cash", 20),
        new Category("commerce", "الفواتير", "invoice", 30),
        new Category("journals", "سندات القيد", "ledger", 40),
        new Category("expenses", "المصروفات", "wallet", 50),
        new Category("general", "عام", "layout", 60),
        new Category("administration", "الإدارة", "briefcase", 70),
        new Category("reports", "التقارير", "chart", 80),
        new Category("students", "الطلاب", "id", 90),
        new Category("staff", "الموظفون", "id", 95),
        new Category("tools", "الصيانة والطاقم", "cog", 100),
        new Category("transport", "النقل المدرسي", "bus", 110),
        new Category("portal", "بوابة أولياء الأمور", "parentPortal", 115),
        new Category("itemLabels", "ملصقات الباركود", "tags", 120),
        new Category("attachmentForms", "نماذج المرفقات", "document", 130),
    };

    /// <summary>اسم بديل للفئات.</summary>
    public static IReadOnlyList<Category> Modules => Categories;

    /// <summary>أوراق المكاتب الشائعة.</summary>
    private static readonly string[] OfficePapers = { "A4", "A5", "Letter" };

    /// <summary>كل مقاسات الورق المكتبية التي يقبلها نموذج مكتبي.</summary>
    public static readonly string[] OfficeAll = { "A4", "A5", "A3", "Letter", "Legal" };

    // ── المكونات ───────────────────────────────────────────────────────────

    private static bool IsCommercial(Doc d) => d.Category is "commerce" or "itemLabels" or "students";

    /// <summary>يضيف الترويسة الرسمية لغير المستندات التجارية دون إعادة حفظ نماذج المستخدمين عند تحديث الكتالوج.</summary>
    private static Doc WithOfficialHeader(Doc d) => IsCommercial(d)
        ? d
        : d with { Templates = d.Templates.Select(t =>
            t.PrinterType is "label" or "card" || t.Parts.Any(p => p.Key == C.OfficialHeader.Key) ? t
            : t with { Components = t.Parts.Append(C.OfficialHeader).ToList() }).ToList() };

    /// <summary>
    /// Components of the full-page invoice template, reached through InvoiceTemplates by every
    /// commerce invoice entry. Because IsCommercial treats commerce as commercial, the official
    /// header is never appended to it. PaymentType appears in no other shared array.
    /// </summary>
    private static readonly Component[] InvoiceParts =
    {
        C.Logo, C.Stamp, C.Signature, C.Qr, C.Barcode, C.AmountInWords, C.Footer, C.PaymentType
    };

    /// <summary>
    /// One array instance is passed to invoiceDistribution, invoice and every Inv call, so an edit
    /// here changes all of them at once. The two thermal entries give neither papers nor
    /// components, so SupportedPapers falls back to their own paper (Thermal80 only, for example)
    /// and Parts to an empty list.
    /// </summary>
    private static readonly Template[] InvoiceTemplates =
    {
        new("en", "A4 قياسي", "A4", "office", "Portrait", new[] { "A4", "A5", "Letter" }, InvoiceParts),
        new("thermal80", "حراري 80 ملم", "Thermal80", "receipt", "Portrait"),
        new("thermal58", "حراري 58 ملم", "Thermal58", "receipt", "Portrait"),
    };

    /// <summary>
    /// Base set for the receipt templates below. Each template appends its extras with Concat,
    /// which builds a new sequence, so this array keeps its eight entries.
    /// </summary>
    private static readonly Component[] ReceiptParts =
    {
        C.Logo, C.OfficialLogo, C.Stamp, C.Signature, C.Qr, C.Barcode, C.AmountInWords, C.Footer
    };

    /// <summary>
    /// Templates of collectionReceipt. NextDue with { Default = false } is a copy that keeps the
    /// key nextDue and differs only by Default, while "a5" and "statement" use the shared instance.
    /// Templates with null papers list only their own paper, but Accepts still lets the office ones
    /// take any office size, except "dl", whose paper is DL. Cashbox is not a commercial category,
    /// so All holds these templates with the official header appended, thermal80 included, since
    /// only label and card printer types are skipped.
    /// </summary>
    private static readonly Template[] ReceiptTemplates =
    {
        new("en", "A4 مع التخصيصات", "A4", "office", "Portrait", new[] { "A4", "A5", "Letter" },
            ReceiptParts.Concat(new[] { C.CollectionRate, C.NextDue with { Default = false }, C.Allocations }).ToList()),
        new("a5", "A5", "A5", "office", "Portrait", new[] { "A5", "A4" },
            ReceiptParts.Concat(new[] { C.CollectionRate, C.NextDue, C.Allocations }).ToList()),
        new("statement", "مع كشف الحساب", "A4", "office", "Portrait", null,
            ReceiptParts.Concat(new[] { C.CollectionRate, C.NextDue, C.Statement, C.Allocations }).ToList()),
        new("official", "رسمي", "A4", "office", "Portrait",
            new[] { "A4", "A5" },
            new[] { C.Logo, C.OfficialLogo, C.Stamp, C.Signature, C.AmountInWords, C.Footer, C.CollectionRate, C.NextDue with { Default = false }, C.Allocations }),
        new("dl", "DL مختصر", "DL", "office", "Portrait", null,
            new[] { C.Logo, C.Barcode, C.AmountInWords, C.CollectionRate }),
        new("compact", "مضغوط", "A4", "office", "Portrait", null,
            ReceiptParts.Concat(new[] { C.CollectionRate, C.NextDue with { Default = false }, C.Allocations }).ToList()),
        new("thermal80", "حراري 80 ملم", "Thermal80", "receipt", "Portrait", null,
            new[] { C.Logo, C.Qr, C.CollectionRate, C.NextDue with { Default = false }, C.Allocations }),
    };

    /// <summary>
    /// Voucher components, used by VoucherTemplates and directly by the disbursementVoucher entry.
    /// </summary>
    private static readonly Component[] VoucherParts = { C.Logo, C.Stamp, C.Signature, C.Barcode, C.AmountInWords, C.Footer };

    /// <summary>
    /// Shared by paymentVoucher, receiveVoucher, expenseReceipt and expensePayment; all four read
    /// the same instances, so an edit reaches each of them.
    /// </summary>
    private static readonly Template[] VoucherTemplates =
    {
        new("default", "سند A4", "A4", "office", "Portrait", new[] { "A4", "A5" }, VoucherParts),
        new("compact", "سند مضغوط", "A4", "office", "Portrait", null, VoucherParts),
        new("thermal80", "حراري 80 ملم", "Thermal80", "receipt", "Portrait", null, new[] { C.Logo, C.AmountInWords }),
    };

    /// <summary>
    /// Card components for student IDs; OfficialLogo and ExpiryDate are the entries here whose
    /// Default is false. Every StudentId template uses this array except "simple", which has its
    /// own shorter list and is created without HasBack.
    /// </summary>
    private static readonly Component[] IdParts =
    {
        C.Photo, C.Logo, C.OfficialLogo, C.Institution, C.Grade, C.Year, C.Qr, C.Barcode,
        C.Signature, C.Stamp, C.ExpiryDate, C.BackFace
    };
    /// <summary>
    /// Same as IdParts with Grade replaced by JobTitle and Department, used by the StaffId
    /// templates.
    /// </summary>
    private static readonly Component[] StaffIdParts = new[] { C.Photo, C.Logo, C.OfficialLogo, C.Institution, C.JobTitle, C.Department, C.Year, C.Qr, C.Barcode, C.Signature, C.Stamp, C.ExpiryDate, C.BackFace };
    /// <summary>
    /// Shared by studentLabel and studentBarcodeLabel; the students category counts as commercial,
    /// so no header is added to them.
    /// </summary>
    private static readonly Component[] StudentLabelParts = { C.Institution, C.Grade, C.Qr, C.Barcode };
    /// <summary>
    /// Shared by all six ItemLabel templates, which differ only by key and label.
    /// </summary>
    private static readonly Component[] ItemLabelParts =
    {
        C.ItemName, C.Barcode, C.Qr, C.Price, C.Unit, C.ItemCode, C.Institution
    };

    /// <summary>
    /// Builds a commerce entry under parent "invoice" with HasTotals set, InvoiceTemplates, print
    /// mode dialog and an empty LabelEn. Named arguments override one caption or the payment flag:
    /// Inv("invoicePurchase", ..., sigRight: "المورد") yields SignatureLeft "المحاسب" and
    /// SignatureRight "المورد". sigRight comes before sigLeft in this parameter list, yet sigLeft
    /// is passed first, matching Doc's SignatureLeft, SignatureRight order.
    /// </summary>
    private static Doc Inv(string key, string label, string feature, string color, bool hasPaymentType = true, string sigRight = "المستلم", string sigLeft = "المحاسب") =>
        new(key, "invoice", "commerce", label, feature, "A4", "Portrait", color, InvoiceTemplates, true, hasPaymentType, sigLeft, sigRight);

    /// <summary>يضع النموذج المطلوب أولًا ثم بقية النماذج بترتيبها.</summary>
    private static Template[] First(Template[] all, string key)
    {
        // Two passes keep the relative order of both groups: First([modern, classic, pro], "pro")
        // gives [pro, modern, classic]. The match uses ==, so it is case-sensitive, unlike
        // FindTemplate. An unknown key leaves the order unchanged, and nothing is dropped.
        var ordered = new List<Template>();
        ordered.AddRange(all.Where(x => x.Key == key));
        ordered.AddRange(all.Where(x => x.Key != key));
        // A new array is returned, and the input array is left as it was.
        return ordered.ToArray();
    }

    /// <summary>
    /// Every call builds its own six card templates, reordered so the requested one comes first.
    /// Only studentCard has no parent; every other key is nested under it for ChildrenOf. Entries
    /// are customizable, have no totals or payment type, have empty captions and use print mode
    /// direct. The students category keeps them out of WithOfficialHeader.
    /// </summary>
    private static Doc StudentId(string key, string label, string template) =>
        new(key, key == "studentCard" ? null : "studentCard", "students", label, "studentAffairs", "BusinessCard", "Landscape", "#0ea5e9",
            First(new Template[]
            {
                new("modern", "حديث", "BusinessCard", "card", "Landscape", new[] { "BusinessCard", "A4" }, IdParts, true),
                new("classic", "كلاسيكي", "BusinessCard", "card", "Landscape", new[] { "BusinessCard", "A4" }, IdParts, true),
                new("pro", "احترافي", "BusinessCard", "card", "Landscape", new[] { "BusinessCard", "A4" }, IdParts, true),
                new("academic", "أكاديمي", "BusinessCard", "card", "Landscape", new[] { "BusinessCard", "A4" }, IdParts, true),
                new("general", "عام", "BusinessCard", "card", "Landscape", new[] { "BusinessCard", "A4" }, IdParts, true),
                new("simple", "مبسّط", "BusinessCard", "card", "Landscape", new[] { "BusinessCard", "A4" },
                    new[] { C.Logo, C.Institution, C.Grade, C.Year, C.Qr, C.Barcode }),
            }, template),
            false, false, "", "", "direct", "", true);

    /// <summary>
    /// Mirrors StudentId for staff, with the staff category and IsCustomizable false. Staff is not
    /// a commercial category, so WithOfficialHeader does visit these entries, but every template
    /// here has printer type card and is returned unchanged.
    /// </summary>
    private static Doc StaffId(string key, string label, string template) =>
        new(key, key == "staffCard" ? null : "staffCard", "staff", label, "employees", "BusinessCard", "Landscape", "#059669",
            First(new Template[]
            {
                new("modern", "حديث", "BusinessCard", "card", "Landscape", new[] { "BusinessCard", "A4" }, StaffIdParts, true),
                new("classic", "كلاسيكي", "BusinessCard", "card", "Landscape", new[] { "BusinessCard", "A4" }, StaffIdParts, true),
                new("pro", "احترافي", "BusinessCard", "card", "Landscape", new[] { "BusinessCard", "A4" }, StaffIdParts, true),
                new("academic", "أكاديمي", "BusinessCard", "card", "Landscape", new[] { "BusinessCard", "A4" }, StaffIdParts, true),
                new("general", "عام", "BusinessCard", "card", "Landscape", new[] { "BusinessCard", "A4" }, StaffIdParts, true),
                new("simple", "مبسّط", "BusinessCard", "card", "Landscape", new[] { "BusinessCard", "A4" },
                    new[] { C.Logo, C.Institution, C.JobTitle, C.Year, C.Qr, C.Barcode }),
            }, template),
            false, false, "", "", "direct", "", false);

    /// <summary>
    /// Six label templates, reordered with First; only itemLabel has no parent. The itemLabels
    /// category is commercial, so no header is appended.
    /// </summary>
    private static Doc ItemLabel(string key, string label, string template) =>
        new(key, key == "itemLabel" ? null : "itemLabel", "itemLabels", label, "inventory", "Label", "Portrait", "#444444",
            First(new Template[]
            {
                new("standard", "قياسي", "Label", "label", "Portrait", new[] { "Label", "A4" }, ItemLabelParts),
                new("mini", "مصغّر", "Label", "label", "Portrait", new[] { "Label", "A4" }, ItemLabelParts),
                new("small", "صغير", "Label", "label", "Portrait", new[] { "Label", "A4" }, ItemLabelParts),
                new("qr", "QR", "Label", "label", "Portrait", new[] { "Label", "A4" }, ItemLabelParts),
                new("wide", "عريض", "Label", "label", "Portrait", new[] { "Label", "A4" }, ItemLabelParts),
                new("price", "مع السعر", "Label", "label", "Portrait", new[] { "Label", "A4" }, ItemLabelParts),
            }, template),
            false, false, "", "", "direct", "", true);

    /// <summary>
    /// Raw entries before the header step, written positionally in Doc's parameter order. Keys must
    /// be unique ignoring case: ByKey is built with ToDictionary, which throws on a duplicate while
    /// the class initializes and leaves the whole catalog unusable. Parent values are plain strings
    /// naming other keys and are not checked. Entries that omit DefaultPrintMode get dialog.
    /// generalLetter and officialLetter give no components, so after WithOfficialHeader their only
    /// part is the official header.
    /// </summary>
    private static readonly IReadOnlyList<Doc> Seed = new Doc[]
    {
        // ــ المحاسبة العامة
        new("generalDocuments", null, "accounting", "مستندات عامة", "bookkeeping", "A4", "Portrait", "#1e40af",
            new Template[]
            {
                new("default", "A4 رسمي", "A4", "office", "Portrait", new[] { "A4", "A5" }, new[] { C.Logo, C.Signature, C.Stamp, C.Barcode, C.Footer }),
                new("simple", "A5 أفقي", "A5", "office", "Landscape", new[] { "A5", "A4" }, new[] { C.Logo, C.Signature }),
            }, false, false, "المحاسب", "المدير", "dialog", "General documents"),
        new("paymentVoucher", null, "accounting", "سند صرف", "vouchers", "A4", "Portrait", "#1e3a8a", VoucherTemplates, false, false, "المحاسب", "المستفيد", "dialog", "Payment voucher"),
        new("receiveVoucher", null, "accounting", "سند قبض", "vouchers", "A4", "Portrait", "#9333ea", VoucherTemplates, false, false, "المحاسب", "المستلم", "dialog", "Receipt voucher"),

        // ــ إيصال قبض/صرف
        new("collectionReceipt", null, "cashbox", "إيصال قبض", "collections", "A4", "Portrait", "#059669", ReceiptTemplates, false, false, "المحاسب", "الخزينة أو البنك", "dialog", "Collection receipt"),
        new("disbursementVoucher", null, "cashbox", "إيصال صرف", "disbursements", "A4", "Portrait", "#b45309",
            new Template[] { new("default", "سند A4", "A4", "office", "Portrait", new[] { "A4", "A5" }, VoucherParts) },
            false, false, "أمين الصندوق", "المسؤول", "dialog", "Disbursement voucher"),

        // ــ الفواتير
        new("invoiceDistribution", "invoice", "commerce", "فاتورة توزيع", "sales", "A4", "Portrait", "#0ea5e9", InvoiceTemplates, true, true, "أمين المخزن", "المسؤول"),
        new("invoice", null, "commerce", "فاتورة", "sales", "A4", "Portrait", "#1d4ed8", InvoiceTemplates, true, true, "المحاسب", "المستلم"),
        Inv("invoiceSale", "فاتورة بيع", "sales", "#1d4ed8"),
        Inv("invoicePurchase", "فاتورة شراء", "sales", "#1e3a8a", sigRight: "المورد"),
        Inv("invoiceService", "فاتورة خدمية", "sales", "#0f766e"),
        Inv("saleReturn", "إشعار مرتجع مبيعات", "returns", "#c2410c"),
        Inv("purchaseReturn", "إشعار مرتجع مشتريات", "returns", "#92400e", sigRight: "المورد"),
        Inv("saleExchange", "فاتورة استبدال مبيعات", "returns", "#2563eb", hasPaymentType: false, sigRight: "العميل"),
        Inv("purchaseExchange", "فاتورة استبدال مشتريات", "returns", "#0284c7", hasPaymentType: false, sigRight: "المورد"),
        Inv("storeWithdrawal", "شهادة سحب من المخزن", "inventory", "#ec4899", hasPaymentType: false, sigLeft: "أمين المخزن"),
        new("invoiceThermal", null, "commerce", "فاتورة حرارية", "sales", "Thermal80", "Portrait", "#444444",
            new Template[]
            {
                new("roll80", "80 ملم", "Thermal80", "receipt", "Portrait"),
                new("roll58", "58 ملم", "Thermal58", "receipt", "Portrait"),
            }, false, false, "", "", "thermal", "Thermal invoice"),

        // ــ سندات القيد
        new("journalVoucher", null, "journals", "سند قيد يومية", "journal", "A5", "Portrait", "#6d28d9",
            new Template[] { new("default", "سند قيد A5", "A5", "office", "Portrait", new[] { "A5", "A4" }, new[] { C.Logo, C.Signature, C.Stamp, C.Footer }) },
            false, false, "المحاسب", "المراجع"),
        new("accountStatement", null, "journals", "كشف حساب", "journal", "A4", "Landscape", "#6d28d9",
            new Template[] { new("default", "النموذج الافتراضي", "A4", "office", "Landscape", new[] { "A4", "A3" }, new[] { C.Logo, C.Signature, C.Stamp, C.OfficialLogo }) },
            false, false, "المحاسب", "المدير المالي"),

        // ــ المصروفات
        new("expenseReceipt", "receiveVoucher", "expenses", "سند قبض مصروفات", "vouchers", "A5", "Portrait", "#9333ea", VoucherTemplates, false, false, "المحاسب", "المستلم"),
        new("expensePayment", "paymentVoucher", "expenses", "سند صرف مصروفات", "vouchers", "A5", "Portrait", "#1e3a8a", VoucherTemplates, false, false, "المحاسب", "المستفيد"),

        // ــ عام
        new("studentCertificate", null, "general", "شهادة طالب", "studentAffairs", "A4", "Portrait", "#444444",
            new Template[]
            {
                new("ar", "عربي", "A4", "office", "Portrait", null, new[] { C.Logo, C.OfficialLogo, C.Stamp, C.Signature, C.Qr, C.Attachments, C.Footer }),
                new("en", "إنجليزي", "A4", "office", "Portrait", null, new[] { C.Logo, C.OfficialLogo, C.Stamp, C.Signature, C.Qr, C.Attachments, C.Footer }),
            }, false, false, "", "", "direct", "Student certificate"),
        new("generalLetter", null, "general", "خطاب عام", "correspondence", "A4", "Portrait", "#334155",
            new Template[] { new("general", "خطاب", "A4", "office", "Portrait", new[] { "A4", "A3" }) },
            false, false, "", ""),

        // ــ الإدارة
        new("attendanceSheet", null, "administration", "كشف الحضور", "hr", "A4", "Landscape", "#6d28d9",
            new Template[] { new("general", "كشف أفقي", "A4", "office", "Landscape", new[] { "A4", "A3" }, new[] { C.Logo, C.OfficialLogo, C.Signature, C.Stamp }) },
            false, false, "", ""),
        new("staffRoster", null, "administration", "كشف الموظفين", "hr", "A4", "Landscape", "#6d28d9",
            new Template[] { new("general", "كشف بالصور", "A4", "office", "Landscape", new[] { "A4" }, new[] { C.Logo, C.OfficialLogo, C.Photo, C.Signature, C.Stamp }) },
            false, false, "", ""),
        new("experienceCertificate", null, "administration", "شهادة خبرة", "hr", "A4", "Portrait", "#6d28d9",
            new Template[] { new("general", "شهادة", "A4", "office", "Portrait", new[] { "A4", "A5" }, new[] { C.Logo, C.OfficialLogo, C.Photo, C.Signature, C.Stamp, C.Qr }) },
            false, false, "", ""),
        new("absenceSheet", "attendanceSheet", "administration", "كشف الغياب", "correspondence", "A4", "Landscape", "#6d28d9",
            new Template[] { new("general", "كشف أفقي", "A4", "office", "Landscape", new[] { "A4", "A3" }, new[] { C.Logo, C.OfficialLogo, C.Signature, C.Stamp }) },
            false, false, "", ""),
        new("officialLetter", null, "administration", "خطاب رسمي", "correspondence", "A4", "Portrait", "#0d9488",
            new Template[] { new("general", "نموذج الخطاب", "A4", "office", "Portrait") },
            false, false, "", ""),
        new("payrollSheet", null, "administration", "كشف الرواتب", "hr", "A4", "Portrait", "#6d28d9",
            new Template[] { new("default", "النموذج الافتراضي", "A4", "office", "Portrait", new[] { "A4", "A3" }, new[] { C.Logo, C.OfficialLogo, C.Signature, C.Stamp }) },
            false, false, "", ""),

        // ــ التقارير
        new("employeeFile", null, "reports", "ملف الموظف", "hr", "A4", "Portrait", "#7c3aed",
            new Template[]
            {
                new("ar", "ملف عمودي", "A4", "office", "Portrait", new[] { "A4", "A5" }, new[] { C.Logo, C.OfficialLogo, C.Photo, C.Stamp, C.Signature, C.Qr }),
                new("en", "ملف أفقي", "A4", "office", "Landscape", new[] { "A4" }, new[] { C.Logo, C.OfficialLogo, C.Photo, C.Stamp, C.Signature, C.Qr }),
            }, false, false, "", "", "direct"),
        new("financialReport", null, "reports", "تقرير مالي", "finance", "A4", "Landscape", "#7c3aed",
            new Template[] { new("ar", "تقرير أفقي", "A4", "office", "Landscape", new[] { "A4", "A5" }, new[] { C.Logo, C.Stamp, C.Signature, C.Qr }) },
            false, false, "", "", "direct"),

        // ــ الطلاب
        StudentId("studentCard", "بطاقة تعريف الطالب", "modern"),
        StudentId("studentCardClassic", "بطاقة الطالب الكلاسيكية", "classic"),
        StudentId("studentCardPro", "بطاقة الطالب الاحترافية", "pro"),
        StudentId("studentCardGeneral", "بطاقة الطالب العامة", "general"),
        StudentId("studentCardSimple", "بطاقة الطالب المبسطة", "simple"),
        new("studentLabel", null, "students", "ملصق الطالب", "studentAffairs", "Label", "Portrait", "#444444",
            new Template[] { new("nameLabel", "ملصق اسم", "Label", "label", "Portrait", new[] { "Label", "A4" }, StudentLabelParts) },
            false, false, "", "", "direct", "", true),
        new("studentBarcodeLabel", null, "students", "ملصق باركود الطالب", "studentAffairs", "Label", "Portrait", "#444444",
            new Template[] { new("standard", "ملصق باركود", "Label", "label", "Portrait", new[] { "Label", "A4" }, StudentLabelParts) },
            false, false, "", "", "direct", "", true),

        // ــ الموظفون
        StaffId("staffCard", "بطاقة تعريف الموظف", "modern"),
        StaffId("staffCardClassic", "بطاقة الموظف الكلاسيكية", "classic"),
        StaffId("staffCardPro", "بطاقة الموظف الاحترافية", "pro"),
        StaffId("staffCardGeneral", "بطاقة الموظف العامة", "general"),
        StaffId("staffCardSimple", "بطاقة الموظف المبسطة", "simple"),

        // ــ الصيانة والطاقم
        new("maintenanceSchedule", null, "tools", "جدول الصيانة", "maintenance", "A4", "Landscape", "#444444",
            new Template[] { new("default", "جدول أفقي", "A4", "office", "Landscape", new[] { "A4", "A3" }, new[] { C.Logo, C.OfficialLogo, C.Institution, C.Signature }) },
            false, false, "", ""),
        new("equipmentRegister", null, "tools", "سجل المعدات", "maintenance", "A4", "Landscape", "#444444",
            new Template[] { new("default", "جدول أفقي", "A4", "office", "Landscape", new[] { "A4", "A3" }, new[] { C.Logo, C.OfficialLogo, C.Institution, C.Signature }) },
            false, false, "", ""),
        new("maintenanceRequest", "maintenanceSchedule", "tools", "طلب صيانة", "maintenance", "A4", "Landscape", "#444444",
            new Template[] { new("default", "جدول أفقي", "A4", "office", "Landscape", new[] { "A4", "A5" }, new[] { C.Logo, C.Institution, C.Signature }) },
            false, false, "", ""),
        new("dutyRoster", null, "tools", "جدول المناوبات", "maintenance", "A4", "Portrait", "#444444",
            new Template[]
            {
                new("default", "جدول عمودي", "A4", "office", "Portrait", new[] { "A4" }, new[] { C.Logo, C.OfficialLogo, C.Signature }),
                new("general", "جدول مبسّط", "A4", "office", "Landscape", new[] { "A4" }),
            }, false, false, "", ""),

        // ــ النقل المدرسي
        new("transportSubscription", null, "transport", "اشتراك النقل المدرسي", "buses", "A4", "Portrait", "#059669",
            new Template[] { new("default", "نموذج الاشتراك", "A4", "office", "Portrait", new[] { "A4", "A5" }, new[] { C.Logo, C.Stamp, C.Signature, C.Footer }) },
            false, false, "المحاسب", "ولي الأمر"),
        new("busStudentList", null, "transport", "كشف طلاب الحافلة", "studentAffairs", "A4", "Portrait", "#059669",
            new Template[] { new("default", "كشف الحافلة", "A4", "office", "Portrait", null, new[] { C.Logo, C.Stamp, C.Signature }) },
            false, false, "", ""),

        // ــ بوابة أولياء الأمور
        new("portalCredentials", null, "portal", "بيانات دخول بوابة أولياء الأمور", "studentAffairs", "A4", "Portrait", "#0ea5e9",
            new Template[] { new("default", "بيانات الدخول", "A4", "office", "Portrait", new[] { "A4", "A5" }, new[] { C.Logo, C.Signature, C.Footer }) },
            false, false, "مسؤول النظام", "صاحب الحساب", "dialog", "Portal credentials"),

        // ــ نماذج المرفقات
        new("attachmentForm", null, "attachmentForms", "نماذج المرفقات", null, "A4", "Portrait", "#1e40af",
            new Template[] { new("blank", "نموذج مرفق", "A4", "office", "Portrait", new[] { "A4", "A3", "Letter", "A5" }, new[] { C.Logo, C.Signature, C.Footer }) },
            false, false, "مقدم الطلب", "المدير المالي", "dialog", "Attachment form"),

        // ــ ملصقات الباركود
        ItemLabel("itemLabel", "ملصق الصنف", "standard"),
        ItemLabel("itemLabelMini", "ملصق الصنف المصغّر", "mini"),
        ItemLabel("itemLabelSmall", "ملصق الصنف الصغير", "small"),
        ItemLabel("itemLabelWide", "ملصق الصنف العريض", "wide"),
        ItemLabel("itemLabelQr", "ملصق الصنف بـ QR", "qr"),
    };

    /// <summary>الكتالوج بعد إضافة الترويسة الرسمية.</summary>
    public static readonly IReadOnlyList<Doc> All = Seed.Select(WithOfficialHeader).ToList();

    /// <summary>مفتاح المستند المناسب لنوع الفاتورة ووضع البيع.</summary>
    public static string InvoiceDocKey(InvoiceType type, int saleMode, bool isDistribution) =>
        isDistribution            ? "invoiceDistribution" :
        type == InvoiceType.Sale       ? (saleMode == 4 ? "saleExchange" : "invoiceSale") :
        type == InvoiceType.Purchase   ? (saleMode == 5 ? "purchaseExchange" : "invoicePurchase") :
        type == InvoiceType.SaleReturn ? "saleReturn" :
        type == InvoiceType.PurchaseReturn ? "purchaseReturn" :
        type == InvoiceType.ServiceInvoice ? "invoiceService" :
        type == InvoiceType.StockWithdrawal ? "storeWithdrawal" : "invoice";


    /// <summary>أنواع الطباعة وعناوينها العربية.</summary>
    public static class PrinterTypes
    {
        /// <summary>
        /// Templates store printer types as plain strings. WithOfficialHeader compares against the
        /// literals label and card rather than these constants, so renaming a value here also needs
        /// that comparison changed.
        /// </summary>
        public const string Office = "office", Receipt = "receipt", Label = "label", Card = "card", Pdf = "pdf";
        /// <summary>
        /// Inside this nested class, All names this array, not the outer catalog.
        /// </summary>
        public static readonly string[] All = { Office, Receipt, Label, Card, Pdf };
        /// <summary>
        /// Uses the default comparer, so unlike Papers and ByKey, lookups here are case-sensitive:
        /// Titles["office"] succeeds, while Titles["Office"] throws KeyNotFoundException.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Titles = new Dictionary<string, string>
        {
            [Office] = "طابعة مكاتب (أ4/أ5)", [Receipt] = "طابعة إيصالات حرارية", [Label] = "طابعة ملصقات باركود", [Card] = "طابعة بطاقات بلاستيكية", [Pdf] = "حفظ PDF",
        };
    }

    // ── الحقول المشتركة للإجماليات ─────────────────────────────────────────

    /// <summary>الحقول التي تُطبع ضمن إجماليات المستند.</summary>
    public static readonly IReadOnlyList<(string Key, string Label)> TotalsFields = new[]
    {
        ("subtotal", "إجمالي قبل الخصم"),
        ("discount", "إجمالي الخصم"),
        ("expenses", "مصاريف إضافية"),
        ("tax", "الضريبة"),
        ("net", "الصافي"),
        ("paid", "المسدد"),
        ("remaining", "الباقي"),
    };

    /// <summary>الإعداد الافتراضي للقائمة.</summary>
    public const string DefaultTotalsFields = "subtotal,discount,expenses,tax,net,paid,remaining";

    /// <summary>الفهرس. المفتاح هو المعرّف الوحيد المعتبر.</summary>
    private static readonly Dictionary<string, Doc> ByKey = All.ToDictionary(d => d.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>يعيد مستندًا بمفتاحه، وفارغًا لو لم يوجد (لا توقع استثناءات للمفاتيح المجهولة).</summary>
    public static Doc? Find(string? key) => key != null && ByKey.TryGetValue(key, out var d) ? d : null;

    /// <summary>المستندات الفرعية لمستند ما (تُفهرس تحته في الشريط الجانبي).</summary>
    public static IEnumerable<Doc> ChildrenOf(string key) => All.Where(d => string.Equals(d.Parent, key, StringComparison.OrdinalIgnoreCase));

    // ── الأنواع ────────────────────────────────────────────────────────────

    /// <summary>عنصر قابل للإظهار أو الإخفاء في النموذج.</summary>
    public sealed record Component(string Key, string Label, bool Default = true);

    /// <summary>المكونات المعروفة.</summary>
    public static class C
    {
        /// <summary>
        /// Shared instances referenced by many templates. Records are immutable, so a variation
        /// such as NextDue with { Default = false } is a new copy and leaves the field untouched.
        /// Records compare by value, so that copy is not equal to NextDue even though both carry
        /// the key nextDue.
        /// </summary>
        public static readonly Component Logo = new("logo", "الشعار", true);
        public static readonly Component OfficialLogo = new("officiallogo", "الشعار الرسمي", false);
        /// <summary>
        /// Listed in no seeded template; WithOfficialHeader appends it to the templates of
        /// non-commercial entries unless their printer type is label or card. It is detected by the
        /// key officialheader with a case-sensitive ==, so a template carrying that key in another
        /// case would get a second copy.
        /// </summary>
        public static readonly Component OfficialHeader = new("officialheader", "ترويسة رسمية", true);
        public static readonly Component Stamp = new("stamp", "الختم", true);
        public static readonly Component Signature = new("signature", "التوقيع", true);
        public static readonly Component Qr = new("qr", "رمز QR", true);
        public static readonly Component Barcode = new("barcode", "الباركود", true);
        public static readonly Component Photo = new("photo", "الصورة", true);
        public static readonly Component Footer = new("footer", "التذييل", true);
        /// <summary>
        /// Receipt templates use either this instance or a copy with Default false; both share the
        /// key nextDue.
        /// </summary>
        public static readonly Component NextDue = new("nextDue", "الاستحقاق القادم", true);
        public static readonly Component Statement = new("statement", "كشف الحساب", true);
        public static readonly Component Price = new("price", "السعر", true);
        public static readonly Component Unit = new("unit", "الوحدة", true);
        public static readonly Component ItemCode = new("itemCode", "كود الصنف", true);
        public static readonly Component ItemName = new("itemName", "اسم الصنف", true);
        public static readonly Component Attachments = new("attachments", "المرفقات", true);
        public static readonly Component AmountInWords = new("amountInWords", "المبلغ كتابةً", true);
        public static readonly Component PaymentType = new("paymentType", "طريقة الدفع", true);
        public static readonly Component Institution = new("institution", "اسم الجهة", true);
        /// <summary>
        /// Together with OfficialLogo, one of the two components here whose Default is false.
        /// </summary>
        public static readonly Component ExpiryDate = new("expiryDate", "تاريخ الانتهاء", false);
        /// <summary>
        /// Appears only in IdParts and StaffIdParts, whose templates are created with HasBack true.
        /// </summary>
        public static readonly Component BackFace = new("backFace", "الوجه الخلفي", true);
        public static readonly Component Grade = new("grade", "الصف", true);
        public static readonly Component Year = new("year", "العام الدراسي", true);
        public static readonly Component JobTitle = new("jobTitle", "المسمى الوظيفي", true);
        public static readonly Component Department = new("department", "القسم", true);
        /// <summary>
        /// Present in every receipt template except dl.
        /// </summary>
        public static readonly Component Allocations = new("allocations", "التخصيصات", true);
        /// <summary>
        /// Used only by the collectionReceipt templates, including the short dl and thermal80 ones.
        /// </summary>
        public static readonly Component CollectionRate = new("collectionRate", "نسبة التحصيل", true);
    }

    /// <summary>نموذج طباعة لمستند.</summary>
    public sealed record Template(string Key, string Label, string Paper, string PrinterType, string Orientation = "Portrait", IReadOnlyList<string>? Papers = null, IReadOnlyList<Component>? Components = null, bool HasBack = false)
    {
        /// <summary>
        /// Falls back to a one-item list of the template's own paper when Papers is null; for
        /// example, a thermal58 template yields [Thermal58].
        /// </summary>
        public IReadOnlyList<string> SupportedPapers => Papers ?? new[] { Paper };

        /// <summary>
        /// Null Components become an empty array, so callers and WithOfficialHeader can enumerate
        /// without a null check. Once WithOfficialHeader sets Components, Parts returns that list.
        /// </summary>
        public IReadOnlyList<Component> Parts => Components ?? Array.Empty<Component>();

        /// <summary>
        /// A null paper is rejected. Otherwise a paper listed in SupportedPapers matches ignoring
        /// case; failing that, an office template accepts any size in OfficeAll unless its own
        /// paper is DL, since &amp;&amp; binds tighter than ||. Example: the receipt statement
        /// template (A4, null papers) accepts Legal by the office rule, the dl template accepts DL
        /// but rejects A4, and a thermal80 receipt template accepts only Thermal80.
        /// </summary>
        public bool Accepts(string? paper) =>
            paper != null &&
            (SupportedPapers.Contains(paper, StringComparer.OrdinalIgnoreCase)
             || PrinterType == PrinterTypes.Office && Paper != "DL" && OfficeAll.Contains(paper, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>وصف مختصر لنموذج.</summary>
    public sealed record Variant(string Key, string Label, string Paper);

    /// <summary>نوع مستند.</summary>
    public sealed record Doc(string Key, string? Parent, string Category, string Label, string? Feature, string DefaultPaper, string DefaultOrientation, string DefaultColor, IReadOnlyList<Template> Templates, bool HasTotals, bool HasPaymentType, string SignatureLeft, string SignatureRight, string DefaultPrintMode = "dialog", string LabelEn = "", bool IsCustomizable = false)
    {
        /// <summary>
        /// Returns Category unchanged, mirroring the Modules alias for Categories.
        /// </summary>
        public string Module => Category;

        /// <summary>
        /// Built anew from Templates on every read and kept in the same order, so the first variant
        /// is the template that First put in front.
        /// </summary>
        public IReadOnlyList<Variant> Variants => Templates.Select(t => new Variant(t.Key, t.Label, t.Paper)).ToList();

        /// <summary>
        /// Matches ignoring case and returns the first hit. A null or unknown key gives null,
        /// because string.Equals with one null side is false for every non-null template key.
        /// </summary>
        public Template? FindTemplate(string? key) => Templates.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>فئة في الشاشة الأولى.</summary>
    public sealed record Category(string Key, string Title, string Icon, int Order);
}
