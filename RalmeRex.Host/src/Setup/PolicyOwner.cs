/*
 * Three origins a policy can come from, numbered from zero upward.
 */
namespace RalmeRex.Host.Setup;

internal enum PolicyOwner
{
    BuiltIntoProgram = 0,
    Administrator = 1,
    ThisAccount = 2,
}
