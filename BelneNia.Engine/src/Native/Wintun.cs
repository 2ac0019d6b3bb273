/*
 * Declares the wintun.dll calls for a virtual network adapter: create it, read its LUID for
 * IpHelper's address and route calls, then open a session whose ring carries packets in both
 * directions. Session calls take the handle that StartSession returns.
 */
using System.Runtime.InteropServices;

namespace BelneNia.Engine.Native;

/// <summary>
/// Declarações P/Invoke da API C pública do Wintun (wintun.dll) usadas pelo
/// BelneNia: adaptador + sessões de leitura/escrita.
/// </summary>
internal static class Wintun
{
    private const string Dll = "wintun.dll";

    /// <summary>Capacidade solicitada do anel (4 MiB).</summary>
    public const uint RingCapacity = 0x400000;

    /// <summary>ERROR_NO_MORE_ITEMS: anel de receive vazio.</summary>
    public const int ERROR_NO_MORE_ITEMS = 259;

    /// <summary>ERROR_HANDLE_EOF: sessão terminada (adaptador removido).</summary>
    public const int ERROR_HANDLE_EOF = 38;

    [DllImport(Dll, EntryPoint = "WintunCreateAdapter", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateAdapter(string name, string tunnelType, ref Guid requestedGuid);

    [DllImport(Dll, EntryPoint = "WintunCloseAdapter", SetLastError = true)]
    public static extern void CloseAdapter(nint adapter);

    [DllImport(Dll, EntryPoint = "WintunGetAdapterLUID", SetLastError = true)]
    public static extern void GetAdapterLuid(nint adapter, out ulong luid);

    /// <summary>
    /// The capacity argument is meant to be RingCapacity, 0x400000 = 4,194,304 bytes.
    /// </summary>
    [DllImport(Dll, EntryPoint = "WintunStartSession", SetLastError = true)]
    public static extern nint StartSession(nint adapter, uint capacity);

    [DllImport(Dll, EntryPoint = "WintunEndSession", SetLastError = true)]
    public static extern void EndSession(nint session);

    /// <summary>
    /// When ReceivePacket reports ERROR_NO_MORE_ITEMS, this event can be waited on with
    /// Kernel32.WaitForMultipleObjects.
    /// </summary>
    [DllImport(Dll, EntryPoint = "WintunGetReadWaitEvent", SetLastError = true)]
    public static extern nint GetReadWaitEvent(nint session);

    /// <summary>
    /// Returns a pointer to packetSize bytes, or zero; SetLastError lets Marshal.GetLastWin32Error
    /// tell ERROR_NO_MORE_ITEMS from ERROR_HANDLE_EOF.
    /// </summary>
    [DllImport(Dll, EntryPoint = "WintunReceivePacket", SetLastError = true)]
    public static extern nint ReceivePacket(nint session, out uint packetSize);

    /// <summary>
    /// Each pointer obtained from ReceivePacket is handed back here once its bytes have been read.
    /// </summary>
    [DllImport(Dll, EntryPoint = "WintunReleaseReceivePacket", SetLastError = true)]
    public static extern void ReleaseReceivePacket(nint session, nint packet);

    /// <summary>
    /// The returned buffer is filled with the packet and then passed to SendPacket.
    /// </summary>
    [DllImport(Dll, EntryPoint = "WintunAllocateSendPacket", SetLastError = true)]
    public static extern nint AllocateSendPacket(nint session, uint packetSize);

    [DllImport(Dll, EntryPoint = "WintunSendPacket", SetLastError = true)]
    public static extern void SendPacket(nint session, nint packet);
}
