/*
 * Positional record carrying one student's exam result to save; Score is nullable, and IsExcused
 * defaults to false when omitted.
 */
using System.ComponentModel.DataAnnotations;

namespace TeldaLio.Web.Services;

public sealed record SaveExamGradeRequest(
    int StudentID,
    decimal? Score,
    bool IsAbsent,
    string Notes,
    bool IsExcused = false);
