/*
 * Outcome codes for a share attempt, keeping a missing login apart from other errors.
 */
namespace QUASAREL.Core
{
    public enum ShareStatus
    {
        Success = 0,
        Error = 1,
        NotLoggedIn = 2
    }
}
