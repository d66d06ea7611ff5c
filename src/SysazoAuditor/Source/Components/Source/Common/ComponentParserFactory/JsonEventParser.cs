using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using ParserInterfaces;

namespace ComponentParserFactory
{
    // A .json event file: a JSON array of objects with AuditEvent's property names
    public class JsonEventParser : IParser
    {
        public IEnumerable<AuditEvent> ParseEvents(string fileName)
        {
            // Malformed text throws JsonReaderException. A file holding JSON null yields null,
            // which IParser treats as no events.
            return JsonConvert.DeserializeObject<List<AuditEvent>>(File.ReadAllText(fileName));
        }

        public bool FlagForDataInsertion()
        {
            return true;
        }
    }
}
