using System.Security.Cryptography;
using System.Text;

namespace prineVio.Contracts;

/// <summary>A GUID that is always the same for the same key (a name-based, version 5 UUID).</summary>
public static class DeterministicGuid
{
    /// <summary>The fixed namespace all keys are hashed under.</summary>
    private static readonly Guid Namespace = new("3f6b1c52-8d0e-4f1a-9a57-6c2d4e8b7a10");

    public static Guid FromKey(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        var name = Encoding.UTF8.GetBytes(key);
        var input = new byte[16 + name.Length];
        Namespace.TryWriteBytes(input, bigEndian: true, out _);
        name.CopyTo(input, 16);
        var hash = SHA1.HashData(input);
        hash[6] = (byte)((hash[6] & 0x0F) | 0x50);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new Guid(hash.AsSpan(0, 16), bigEndian: true);
    }
}
