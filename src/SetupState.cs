/*
 * Five named setup states; the code here gives none of them any behaviour.
 */
namespace AI_BUDDY
{
    internal enum SetupState
    {
        Ok,
        Missing,
        Unknown,
        Optional,
        Blocked,
    }
}
