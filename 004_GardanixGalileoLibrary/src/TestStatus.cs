/*
 * Outcome states for a test or stage; numbering starts at 1, so default(TestStatus) is 0 and
 * matches no named member.
 */
namespace Gardanix.Galileo.Library
{
    public enum TestStatus
    {
        NotRun          = 1,
        Running         = 2,
        Pass            = 3,
        Fail            = 4,
        Error           = 5,
        Canceled        = 6,
        NotApplicable   = 7,
        Warning         = 8,
        Minor           = 9,
        BlankTest       = 10,
        NotCompleted    = 11
    }
}
