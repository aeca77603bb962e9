using System.Text;

namespace Alvavan.Shared.Common.File;

/// <summary>
/// Reads a file that the product may have saved encrypted with a password. The encryption format
/// is not part of this code base, so only unencrypted text is read: when
/// <paramref name="allowUnencrypted"/> allows it and the file is plain UTF-8 text, its content is
/// returned; for anything else (a missing file, an encrypted or binary one) the result is null.
/// </summary>
public static class EncryptedFile
{
    public static TextReader? TryRead(string path, string password, string key, bool allowUnencrypted)
    {
        if (!allowUnencrypted || !System.IO.File.Exists(path))
            return null;
        try
        {
            byte[] bytes = System.IO.File.ReadAllBytes(path);
            string text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
            if (text.Any(c => char.IsControl(c) && !char.IsWhiteSpace(c)))
                return null;
            return new StringReader(text);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }
}
