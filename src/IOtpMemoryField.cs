namespace ralreVan
{
    /// <summary>
    /// Represents an OTP field.
    /// </summary>
    public interface IOtpMemoryField
    {
        string Id { get; }

        string Value { get; }
    }
}
