using System;

internal partial class Module1
{
    // The characters that an err buffer holds, with its NUL: the callers pass no size.
    internal const int ErrorCapacity = 256;

    // wcsncpy_s's count that copies as much as fits and cuts the rest.
    private const ulong Truncate = ulong.MaxValue;

    /// <summary>
    /// Copies text into buffer as a NUL-terminated string, cut to fit bufferL characters with the NUL.
    /// </summary>
    internal static unsafe void ks(string text, char* buffer, int bufferL)
    {
        fixed (char* source = text)
        {
            wcsncpy_s(buffer, (ulong)bufferL, source, Truncate);
        }
    }

    /// <summary>
    /// Writes the exception's message into err, when err is non-null.
    /// </summary>
    internal static unsafe void kt(Exception exception, char* err)
    {
        if (err != null)
        {
            ks(exception.Message, err, ErrorCapacity);
        }
    }
}
