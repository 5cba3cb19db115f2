/*
 * Error kinds for a refused access request, with None as zero, and the string values of access
 * request states and block reasons.
 */
namespace TorviRo.Common.PrivafenId;

public enum FleetAccessRequestError
{
    None = 0,
    RequestsDisabled,
    DailyLimitReached,
    PendingLimitReached,
    BadInput,
}

public static class FleetAccessRequestStates
{
    public const string Pending = "PENDING";
    public const string Approved = "APPROVED";
    public const string Declined = "DECLINED";
    public const string Expired = "EXPIRED";
}

public static class FleetAccessRequestBlockReasons
{
    public const string NotOnAllowList = "NOT_ON_ALLOW_LIST";
    public const string BlockedSite = "BLOCKED_SITE";
}
