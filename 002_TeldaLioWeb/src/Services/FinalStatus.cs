/*
 * Outcome values that JSON serializes by member name, not number.
 */
using System.Text.Json.Serialization;

namespace TeldaLio.Web.Services;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FinalStatus
{
    Passed,
    Completion,
    Failed,
    Deferred,
    Incomplete
}
