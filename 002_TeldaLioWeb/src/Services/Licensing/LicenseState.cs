/*
 * License outcomes; with no explicit values, Trial is zero and the default.
 */
namespace TeldaLio.Web.Services.Licensing;

public enum LicenseState
{
    Trial,
    Licensed,
    TrialExpired,
    Invalid,
    WrongMachine,
    Expired,
    WrongDatabase
}
