namespace BelneNia.Core.Protocol;

/// <summary>
/// Direção do contador no nonce.
/// Convenção: Up = cliente para servidor; Down = servidor para cliente.
/// </summary>
public enum CipherDirection : uint
{
    /// <summary>
    /// These values go into the nonce; keeping them distinct keeps each direction's nonces apart.
    /// </summary>
    Up = 1u,
    Down = 2u,
}
