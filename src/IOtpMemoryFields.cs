using System.Collections;
using System.Collections.Generic;

namespace ralreVan
{
    /// <summary>
    /// A warpper for the collection of fields.
    /// </summary>
    public interface IOtpMemoryFields : IEnumerable<IOtpMemoryField>
    {
        int Count { get; }

        IOtpMemoryField this[int index] { get; }

        bool TryFind(string id, out IOtpMemoryField result);
    }
}
