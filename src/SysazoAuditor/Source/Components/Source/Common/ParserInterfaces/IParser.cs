using System.Collections.Generic;

namespace ParserInterfaces
{
    /// <summary>
    /// ParserFactory picks the parser for each component.
    /// </summary>
    public interface IParser
    {
        // null where the file holds no events
        IEnumerable<AuditEvent> ParseEvents(string fileName);
        // true: the parsed events are to be saved
        bool FlagForDataInsertion();
    }
}
