// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into the core only on
// systems other than Windows. It is not encryption: it keeps the bytes readable to anyone, marked with a
// header so that Unprotect refuses data that this stand-in did not write. On Windows the real package is used.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private static readonly byte[] Header = "RTPD1"u8.ToArray();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var entropy = optionalEntropy ?? [];
        return [.. Header, (byte)entropy.Length, .. entropy, .. userData];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var entropy = optionalEntropy ?? [];
        var start = Header.Length + 1 + entropy.Length;
        if (encryptedData.Length < start ||
            !encryptedData.AsSpan(0, Header.Length).SequenceEqual(Header) ||
            encryptedData[Header.Length] != entropy.Length ||
            !encryptedData.AsSpan(Header.Length + 1, entropy.Length).SequenceEqual(entropy))
        {
            throw new CryptographicException("The data was not protected by this stand-in or the entropy differs.");
        }

        return encryptedData[start..];
    }
}
