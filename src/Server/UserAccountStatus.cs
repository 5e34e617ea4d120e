/*
 * Account approval states, counting up by one from ApprovalPending at 0.
 */
namespace VelveMex.GameManagement.Server
{
    public enum UserAccountStatus
    {
        ApprovalPending = 0,
        Approved,
        Banned,
        Disapproved
    }
}
