using System.Net;
using BelneNia.Core.Net;
using BelneNia.Core.Protocol;

namespace BelneNia.Core.Rooms;

/// <summary>
/// Address plan for rooms: every room address lives inside one /12 (100.96.0.0 - 100.111.255.255),
/// and each room is a /24 inside it.
/// </summary>
public static class RoomNet
{
    /// <summary>The range every room address lives in.</summary>
    public static readonly Ipv4Cidr Space = Ipv4Cidr.Parse("100.96.0.0/12");

    public const byte Prefix = 24;
    /// <summary>
    /// 2^(24-12) = 4096 /24 blocks.
    /// </summary>
    public const int Subnets = 4096;          // /24 blocks inside the /12
    public const int FirstHost = 2;
    public const int LastHost = 254;
    public const ushort ProbePort = 47999;

    public static Ipv4Cidr Subnet(int index) =>
        new(Space.Network + ((uint)(index % Subnets) << 8), Prefix);

    public static uint Address(int subnetIndex, int host) => Subnet(subnetIndex).Network + (uint)host;

    public static uint Broadcast(Ipv4Cidr subnet) => subnet.Network | ~subnet.Mask;

    public static string ToText(uint ip) => RelayProtocol.ToIPAddress(ip).ToString();
    public static uint Parse(string ip) => RelayProtocol.ToUInt32(IPAddress.Parse(ip));
}
