/*
 * Defines the error kinds as an enum, with None at zero for no error.
 */
namespace ralreVan
{
    /// <summary>
    /// Contains error codes.
    /// </summary>
    public enum ErrorCode
    {
        None = 0,
        /// <summary>
        /// Members without explicit values count up from None, so Timeout is 1 and InvalidData is
        /// 8.
        /// </summary>
        Timeout,
        UnknownFailure,
        ConnectionFailure,
        ReadFailure,
        SendFailure,
        EraseFailure,
        InvalidFile,
        InvalidData
    }
}
