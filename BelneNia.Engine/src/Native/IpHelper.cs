using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using BelneNia.Core.Net;

namespace BelneNia.Engine.Native;

/// <summary>
/// Wrappers das APIs de rede do Windows (iphlpapi) necessárias para montar o
/// túnel: atribuir IP e criar/remover rotas em um adaptador específico
/// (Wintun) direto por API, sem criar processo nenhum.
/// </summary>
/// <remarks>
/// <para>
/// As structs de <c>MIB_UNICASTIPADDRESS_ROW</c> e <c>MIB_IPFORWARD_ROW2</c>
/// têm mais campos do que o túnel usa (lifetimes, prioridades…): em vez
/// de declará-las inteiras em C# aproveita-se
/// <c>InitializeUnicastIpAddressEntry</c> / <c>InitializeIpForwardEntry</c>,
/// que preenchem a struct inteira com os defaults do SO; escreve-se SÓ os
/// campos usados, em offsets byte a byte (x64), e os <c>SOCKADDR_IN</c> são
/// preenchidos na mão.
/// </para>
/// </remarks>
internal static class IpHelper
{
    private const ushort AF_INET = 2;
    private const int ERROR_OBJECT_ALREADY_EXISTS = 5010;
    private const int IpDadStatePreferred = 4;
    private const int MIB_IPPROTO_NETMGMT = 3;

    // MIB_UNICASTIPADDRESS_ROW (x64).
    private const int UaSize = 80;
    private const int UaAddress = 0;     // SOCKADDR_INET em 0
    private const int UaLuid = 32;       // InterfaceLuid
    private const int UaPrefixLen = 60;  // OnLinkPrefixLength
    private const int UaDadState = 64;   // DadState

    // MIB_IPFORWARD_ROW2 (x64).
    private const int RtSize = 104;
    private const int RtLuid = 0;        // InterfaceLuid
    private const int RtPrefix = 12;     // DestinationPrefix.Prefix
    private const int RtPrefixLen = 40;  // DestinationPrefix.PrefixLength
    private const int RtNextHop = 44;    // NextHop (sockaddr_in)
    private const int RtMetric = 84;     // Metric
    private const int RtProtocol = 88;   // Protocol

    private const int ERROR_NOT_FOUND = 1168;

    /// <summary>
    /// Each Initialize call fills the whole row with system defaults, so it must run before any
    /// field is written at the offsets above. Otherwise it would overwrite those fields.
    /// </summary>
    [DllImport("iphlpapi.dll")] private static extern void InitializeUnicastIpAddressEntry(byte[] row);
    [DllImport("iphlpapi.dll")] private static extern int CreateUnicastIpAddressEntry(byte[] row);
    [DllImport("iphlpapi.dll")] private static extern void InitializeIpForwardEntry(byte[] row);
    [DllImport("iphlpapi.dll")] private static extern int CreateIpForwardEntry2(byte[] row);
    [DllImport("iphlpapi.dll")] private static extern int DeleteIpForwardEntry2(byte[] row);
    [DllImport("iphlpapi.dll")] private static extern int ConvertInterfaceLuidToIndex(ref ulong luid, out uint index);

    /// <summary>Índice numérico da interface de um LUID do Wintun.</summary>
    public static uint LuidToIndex(ulong luid)
    {
        // The LUID is passed by ref only because the API takes a pointer. This changes the local
        // copy, never the caller's value.
        var err = ConvertInterfaceLuidToIndex(ref luid, out uint index);
        if (err != 0) throw new InvalidOperationException($"ConvertInterfaceLuidToIndex falhou ({err}).");
        return index;
    }

    /// <summary>Define o IP (e máscara) do adaptador no túnel — programado por API, sem criar processo.</summary>
    public static void AddAddress(ulong luid, uint ip, byte prefixLength)
    {
        var row = new byte[UaSize];
        InitializeUnicastIpAddressEntry(row);
        WriteSockAddrIn(row, UaAddress, ip);
        BinaryPrimitives.WriteUInt64LittleEndian(row.AsSpan(UaLuid), luid);
        row[UaPrefixLen] = prefixLength;
        // Preferred state makes the address usable as soon as it is created, not left in the
        // default initialized state.
        BinaryPrimitives.WriteInt32LittleEndian(row.AsSpan(UaDadState), IpDadStatePreferred);
        var error = CreateUnicastIpAddressEntry(row);
        // An address that already exists counts as success, so calling this again for the same
        // adapter is harmless.
        if (error is 0 or ERROR_OBJECT_ALREADY_EXISTS) return;
        throw new InvalidOperationException($"Não foi possível definir o IP do adaptador (erro {error}).");
    }

    /// <summary>Cria uma rota na tabela de roteamento da interface do Wintun (gateway 0.0.0.0 = enlace direto). Destino já existente não conta como erro.</summary>
    public static void AddRoute(ulong luid, Ipv4Cidr destination, uint metric = 1)
    {
        var row = NewRouteRow(luid, destination);
        // Metric and protocol are written after NewRouteRow because its Initialize call would
        // reset them.
        BinaryPrimitives.WriteUInt32LittleEndian(row.AsSpan(RtMetric), metric);
        // NETMGMT marks the entry as a manually added (static) route.
        BinaryPrimitives.WriteInt32LittleEndian(row.AsSpan(RtProtocol), MIB_IPPROTO_NETMGMT);
        var error = CreateIpForwardEntry2(row);
        if (error is 0 or ERROR_OBJECT_ALREADY_EXISTS) return;
        throw new InvalidOperationException($"Não foi possível criar a rota {destination} (erro {error}).");
    }

    /// <summary>Remove a rota. Destino que já não existe não conta como erro; nulo quando removeu ou não tinha nada pra remover, senão a descrição do erro.</summary>
    public static string? DeleteRoute(ulong luid, Ipv4Cidr destination)
    {
        var row = NewRouteRow(luid, destination);
        var error = DeleteIpForwardEntry2(row);
        // Not found counts as success, so cleanup can run twice or after a failed AddRoute.
        return error is 0 or ERROR_NOT_FOUND ? null : $"erro {error}";
    }

    private static byte[] NewRouteRow(ulong luid, Ipv4Cidr destination)
    {
        var row = new byte[RtSize];
        InitializeIpForwardEntry(row);
        BinaryPrimitives.WriteUInt64LittleEndian(row.AsSpan(RtLuid), luid);
        WriteSockAddrIn(row, RtPrefix, destination.Network);
        row[RtPrefixLen] = destination.PrefixLength;
        WriteSockAddrIn(row, RtNextHop, 0); // "On-link": gateway nulo
        return row;
    }

    /// <summary>Define o MTU da interface via <c>netsh</c>; nulo em caso de sucesso, senão a descrição do erro.</summary>
    public static string? TrySetMtu(uint ifIndex, int mtu)
    {
        try
        {
            var startInfo = new ProcessStartInfo(
                "netsh",
                $"interface ipv4 set subinterface {ifIndex} mtu={mtu} store=active")
            {
                CreateNoWindow = true, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using var process = Process.Start(startInfo)!;
            // If five seconds pass and netsh is still running, ExitCode throws. The catch below
            // then returns that message. On failure only standard output is returned.
            process.WaitForExit(5000);
            return process.ExitCode == 0 ? null : process.StandardOutput.ReadToEnd().Trim();
        }
        catch (Exception exception) { return exception.Message; }
    }

    /// <summary><c>SOCKADDR_IN</c> (<c>sin_family</c> little-endian, porta nula, endereço em network byte order).</summary>
    private static void WriteSockAddrIn(byte[] row, int offset, uint ipv4)
    {
        // The port bytes (offset+2..3) are never written and keep whatever Initialize left there.
        BinaryPrimitives.WriteUInt16LittleEndian(row.AsSpan(offset), AF_INET);
        BinaryPrimitives.WriteUInt32BigEndian(row.AsSpan(offset + 4), ipv4);
    }
}
