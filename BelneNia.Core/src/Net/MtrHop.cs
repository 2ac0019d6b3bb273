/*
 * Declares one immutable record holding a hop's TTL, address, average milliseconds, loss percent
 * and sent count.
 */
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace BelneNia.Core.Net;

public sealed record MtrHop(int Ttl, string Address, double? AvgMs, double LossPercent, int Sent);
