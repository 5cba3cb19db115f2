/*
 * Wire strings for restriction blocking modes and item types, plus whether a time limit's duration
 * is ignored or read as a daily budget.
 */
using TorviRo.Common.PrivafenId.Mapping;

namespace TorviRo.Common.PrivafenId.Mapping;

public static class PrivafenBlockingModes
{
    public const string Always = "ALWAYS";
    public const string Quick = "QUICK";
    public const string Schedule = "SCHEDULE";
}

public static class PrivafenItemTypes
{
    public const string App = "APP";
    public const string Web = "WEB";
    public const string Category = "CATEGORY";
}

public enum TimeLimitDurationInterpretation
{
    Ignored,
    DailyBudget,
}
