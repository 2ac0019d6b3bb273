/*
 * String constants naming the two multipath modes: failover and mirror.
 */
namespace BelneNia.Core.Net;

/// <summary>Modos multipath.</summary>
public static class MultiNetMode
{
    public const string Failover = "failover";

    public const string Mirror = "mirror";
}
