namespace ralreVan
{
    /// <summary>
    /// Represents an OTP memory.
    /// </summary>
    public interface IOtpMemory
    {
        int Size { get; }

        IOtpMemoryFields Fields { get; }
    }
}
