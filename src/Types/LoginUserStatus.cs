/*
 * Login outcome, where UnknownError is fixed at 100 apart from the other two values.
 */
namespace VelveMex.GameManagement.Types
{
    public enum LoginUserStatus
    {
        InvalidCredentials,
        Success,
        UnknownError = 100
    }
}
