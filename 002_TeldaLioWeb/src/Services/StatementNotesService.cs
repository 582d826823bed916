using System;
using System.Collections.Generic;

namespace TeldaLio.Web.Services;

/// <summary>خط یاداشت: کد/نام حساب + مبلغ دورهٔ جاری و مقایسه‌ای.</summary>
public sealed record NoteRow(string Code, string Name, decimal Amount, decimal? Comparative);

/// <summary>
/// یک یاداشت توضیحی متصل به بند صورت مالی.
/// </summary>
public sealed record StatementNote(
    int Number,
    string Key,
    string Title,
    int SortOrder,
    string Explain,
    IReadOnlyList<NoteRow> Rows,
    decimal Total,
    decimal ComparativeTotal,
    string CurrencyCode);

/// <summary>مجموعهٔ یاداشت‌های یک بازه.</summary>
public sealed record StatementNotesDto(
    DateTime FromDate,
    DateTime ToDate,
    string CurrencyCode,
    string CompanyName,
    IReadOnlyList<StatementNote> Notes);

/// <summary>درخواست ذخیرهٔ بدنهٔ یک یاداشت.</summary>
public sealed record StatementNoteSaveRequest(string Key, string Title, string Body, int SortOrder = 500);

/// <summary>
/// یک موردِ کنترلِ یکپارچگیِ صورت‌های مالی.
/// </summary>
public sealed record CrossCheckItem(
    string Code,
    string Title,
    string Why,
    bool Passed,
    decimal Left,
    decimal Right,
    decimal Difference,
    string Message);

public sealed class StatementNotesService
{
    public Task<StatementNotesDto> GetAsync(DateTime from, DateTime to) => throw new NotImplementedException();
    public Task SaveNoteAsync(string key, string title, string body, int sortOrder) => throw new NotImplementedException();
}
