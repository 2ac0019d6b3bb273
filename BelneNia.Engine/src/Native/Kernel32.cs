using System.Runtime.InteropServices;

namespace BelneNia.Engine.Native;

/// <summary>P/Invoke do Kernel32 usados pelo engine.</summary>
internal static class Kernel32
{
    /// <summary>
    /// A successful wait returns WAIT_OBJECT_0 + i, where i is the index of the signaled handle in
    /// the array.
    /// </summary>
    public const uint WAIT_OBJECT_0 = 0x00000000;
    /// <summary>
    /// Passed as milliseconds, this makes WaitForMultipleObjects wait with no timeout.
    /// </summary>
    public const uint INFINITE = 0xFFFFFFFF;

    /// <summary>HANDLE de um evento do Windows (ou nulo em caso de erro).</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint CreateEvent(
        nint attributes,
        bool manualReset,
        bool initialState,
        string? name);

    /// <summary>Sinaliza o evento pelo HANDLE.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetEvent(nint handle);

    /// <summary>Fecha um HANDLE (evento ou sessão).</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(nint handle);

    /// <summary>Espera até um dos HANDLEs ser sinalizado (ou o tempo acabar).</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern uint WaitForMultipleObjects(
        uint count,
        nint[] handles,
        bool waitAll,
        uint milliseconds);
}
