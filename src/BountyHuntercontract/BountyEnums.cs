namespace BountyHuntercontract
{
    /// <summary>
    /// The numbers are written into saves and packets, so existing members keep their values.
    /// </summary>
    internal enum BountyStatus
    {
        Active = 0,
        // Older code calls an active contract open; both names must read the same saved value.
        Open = Active,
        Completed = 1,
        Cancelled = 2,
        Expired = 3
    }

    internal enum BountyOutcome
    {
        None = 0,
        HunterVictory = 1,
        TargetVictory = 2,
        CancelledByCreator = 3,
        ExpiredWithoutHunters = 4,
        AdminRemoved = 5
    }
}
