#nullable disable

namespace TeldaLio.Web.Models;

/// <summary>
/// دسته‌بندی کالا
/// </summary>
public sealed record ItemCategory(int CategoryId, string CategoryName);

/// <summary>
/// درخواست ایجاد / ویرایش دسته‌بندی کالا
/// </summary>
public sealed record SaveItemCategoryRequest(
    string CategoryName
);
