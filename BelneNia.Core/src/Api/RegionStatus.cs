/*
 * Lowercase string constants for the four states a region can report.
 */
namespace BelneNia.Core.Api;

public static class RegionStatus
{
    public const string Online = "online";
    public const string Sleeping = "sleeping";
    public const string Starting = "starting";
    public const string Offline = "offline";
}
