using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BelneNia.Core.Protocol;

/// <summary>
/// Cifra do túnel entre cliente e relay — AES-GCM por pacote, com contador,
/// e chaves derivadas do segredo do relay, por sessão e por sentido:
/// <code>
///   S         = salt de 16 bytes de cada lado, novo em cada login
///   K_session = HMAC-SHA256(relaySecret, "belnenia-session-v1" ++ sessionId)
///   K_up      = HKDF-SHA256(K_session, salt = S_client,           info = "belnenia up"  )
///   K_down    = HKDF-SHA256(K_session, salt = S_client ++ S_relay, info = "belnenia down")
/// </code>
///
/// HELLO_ACK devolve apenas S_relay em claro. HELLO é autenticado por HMAC-SHA256
/// com K_session sobre S_client ++ timestamp de 8 bytes, truncado em 128 bits.
/// </summary>
public static class TunnelCrypto
{
    public const int SaltSize = 16;
    public const int TagSize = 16;
    public const int CounterSize = 8;
    public const int HelloMacSize = 16;

    public static byte[] SessionKey(string relaySecret, Guid sessionId)
    {
        var label = Encoding.ASCII.GetBytes("belnenia-session-v1");
        var material = new byte[label.Length + 16];
        // The 19-byte ASCII label comes first, and the Guid's 16 bytes follow it.
        label.CopyTo(material, 0);
        // Guid.TryWriteBytes uses the Guid's little-endian field layout, so the peer must
        // serialise it identically or the keys differ.
        sessionId.TryWriteBytes(material.AsSpan(label.Length));
        return HMACSHA256.HashData(Encoding.UTF8.GetBytes(relaySecret), material);
    }

    /// <summary>
    /// Both keys are 32 bytes, so AesGcm runs as AES-256.
    /// </summary>
    public static byte[] UpKey(byte[] sessionKey, ReadOnlySpan<byte> clientSalt)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, sessionKey, 32, clientSalt.ToArray(),
            "belnenia up"u8.ToArray());

    public static byte[] DownKey(byte[] sessionKey, ReadOnlySpan<byte> clientSalt,
        ReadOnlySpan<byte> relaySalt)
    {
        // The HKDF salt: client salt first, then relay salt. Swapping the order gives a different key.
        var salt = new byte[clientSalt.Length + relaySalt.Length];
        clientSalt.CopyTo(salt);
        relaySalt.CopyTo(salt.AsSpan(clientSalt.Length));
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, sessionKey, 32, salt,
            "belnenia down"u8.ToArray());
    }

    /// <summary>HMAC-SHA256 de salt ++ timestamp_8BE, truncado nos 16 primeiros bytes.</summary>
    public static void HelloMac(byte[] sessionKey, ReadOnlySpan<byte> clientSalt,
        long timestamp, Span<byte> dest)
    {
        Span<byte> material = stackalloc byte[SaltSize + 8];
        clientSalt.CopyTo(material);
        BinaryPrimitives.WriteInt64BigEndian(material[SaltSize..], timestamp);
        Span<byte> full = stackalloc byte[HMACSHA256.HashSizeInBytes];
        HMACSHA256.HashData(sessionKey, material, full);
        // dest must have room for HelloMacSize bytes.
        full[..HelloMacSize].CopyTo(dest);
    }

    public static bool CheckHelloMac(byte[] sessionKey, ReadOnlySpan<byte> clientSalt,
        long timestamp, ReadOnlySpan<byte> mac)
    {
        Span<byte> expected = stackalloc byte[HelloMacSize];
        HelloMac(sessionKey, clientSalt, timestamp, expected);
        // FixedTimeEquals returns false on a length mismatch, and its timing does not depend on
        // how many leading bytes match.
        return CryptographicOperations.FixedTimeEquals(expected, mac);
    }

    public static byte[] RandomSalt() => RandomNumberGenerator.GetBytes(SaltSize);
}

/// <summary>
/// Um sentido do túnel: cifra ou valida pacotes com contador estritamente crescente.
///
/// Como o transporte é UDP, "estritamente crescente" não vale na validação: um pacote
/// atrasado não pode ser descartado como repetição — sob perda e reordenação isso
/// ensurdece o túnel e deixa o TCP do jogo sem nenhum retorno.
/// A regra é a mesma da janela anti-replay de IPsec/WireGuard: aceitar contadores fora
/// de ordem pela janela certa e ignorar apenas os já vistos. Como o contador nunca se
/// repete e a chave é única por sentido, cada slot da sequência é gasto no máximo uma
/// vez, e o keystream de cada datagrama continua único.
/// </summary>
public sealed class PacketSealer : IDisposable
{
    private readonly AesGcm _aes;
    private readonly uint _direction;
    /// <summary>
    /// This starts at 0, so the first counter sealed is 1, which matches the opener's rejection of
    /// 0.
    /// </summary>
    private long _counter;

    public PacketSealer(byte[] key, CipherDirection direction)
    {
        _aes = new AesGcm(key, TunnelCrypto.TagSize);
        _direction = (uint)direction;
    }

    /// <summary>Tamanho total de um pacote selado: cabeçalho + contador + claro + tag.</summary>
    public static int SealedLength(int headerLength, int plainLength)
        => headerLength + TunnelCrypto.CounterSize + plainLength + TunnelCrypto.TagSize;

    /// <summary>
    /// Cifra em claro → <c>dest</c>. O cabeçalho do pacote fica claro (é AAD), o
    /// contador de 8 bytes é anexado, e a tag de 16 bytes fecha o pacote.
    /// </summary>
    public int Seal(Span<byte> packet, int headerLength, ReadOnlySpan<byte> plain)
    {
        // Interlocked keeps concurrent Seal calls from sharing a counter. The 12-byte nonce is
        // direction (4) + counter (8), unique per key.
        var c = (ulong)Interlocked.Increment(ref _counter);
        BinaryPrimitives.WriteUInt64BigEndian(packet[headerLength..], c);
        var counterAt = headerLength + TunnelCrypto.CounterSize;

        Span<byte> nonce = stackalloc byte[12];
        BinaryPrimitives.WriteUInt32BigEndian(nonce, _direction);
        BinaryPrimitives.WriteUInt64BigEndian(nonce[4..], c);

        var cipher = packet.Slice(counterAt, plain.Length);
        var tag = packet.Slice(counterAt + plain.Length, TunnelCrypto.TagSize);
        // One AesGcm instance is shared by all callers, so its calls are serialised.
        lock (_aes)
            _aes.Encrypt(nonce, plain, cipher, tag, packet[..counterAt]);
        // packet must hold SealedLength(headerLength, plain.Length) bytes.
        return counterAt + plain.Length + TunnelCrypto.TagSize;
    }

    public void Dispose() => _aes.Dispose();
}

public sealed class PacketOpener : IDisposable
{
    private readonly AesGcm _aes;
    private readonly uint _direction;
    private readonly object _lock = new();
    /// <summary>
    /// With _highest at 0, any nonzero first counter counts as fresh.
    /// </summary>
    private ulong _highest;
    private ulong _window; // bit 0 = _highest, bit i = _highest - i

    public PacketOpener(byte[] key, CipherDirection direction)
    {
        _aes = new AesGcm(key, TunnelCrypto.TagSize);
        _direction = (uint)direction;
    }

    /// <summary>
    /// Decifra um pacote selado → <c>plain</c>. Devolve os bytes de claro, ou <c>-1</c>
    /// se a tag não bater (forjado/corrompido) ou o contador for repetido ou velho.
    /// </summary>
    public int Open(ReadOnlySpan<byte> packet, int headerLength, Span<byte> plain)
    {
        var counterAt = headerLength + TunnelCrypto.CounterSize;
        var cipherLength = packet.Length - counterAt - TunnelCrypto.TagSize;
        // The shortest acceptable packet is headerLength + 24 bytes, which gives an empty
        // plaintext.
        if (cipherLength < 0 || plain.Length < cipherLength)
            return -1;

        var c = BinaryPrimitives.ReadUInt64BigEndian(packet[headerLength..]);
        if (c == 0)
            return -1; // o selador começa em 1: contador 0 nunca é legítimo

        // Fresh, Decrypt and Mark sit under one lock, so two copies of a packet on different
        // threads cannot both pass.
        lock (_lock)
        {
            if (!Fresh(c))
                return -1;

            Span<byte> nonce = stackalloc byte[12];
            BinaryPrimitives.WriteUInt32BigEndian(nonce, _direction);
            BinaryPrimitives.WriteUInt64BigEndian(nonce[4..], c);

            try
            {
                _aes.Decrypt(nonce, packet.Slice(counterAt, cipherLength),
                    packet.Slice(counterAt + cipherLength, TunnelCrypto.TagSize),
                    plain[..cipherLength], packet[..counterAt]);
            }
            catch (CryptographicException)
            {
                return -1; // tag não bateu: forjado ou corrompido
            }

            // A slot is marked only after the tag verifies, so forged packets never use up window
            // slots.
            Mark(c);
            return cipherLength;
        }
    }

    /// <summary>Aceita o que ainda não foi visto, até 64 posições atrás do maior já visto.</summary>
    private bool Fresh(ulong c) =>
        c > _highest || (_highest - c is var d && d < 64 && (_window & (1UL << (int)d)) == 0);

    private void Mark(ulong c)
    {
        if (c > _highest)
        {
            var advance = c - _highest;
            // C# masks a ulong shift count to 6 bits, so a shift by 64 or more would not clear the
            // window, hence the reset. Example: highest 100 with window 1, then c = 103 gives
            // window 0b1001 and highest 103.
            _window = advance >= 64 ? 1UL : (_window << (int)advance) | 1UL;
            _highest = c;
        }
        else
            _window |= 1UL << (int)(_highest - c);
    }

    public void Dispose() => _aes.Dispose();
}
