/*
 * An event store: CreateRepository prepares it, and SaveData writes a batch.
 */
using System.Collections.Generic;
using ParserInterfaces;

namespace DataAccessLayer
{
    public interface IDalEvents
    {
        void CreateRepository();
        bool SaveData(IEnumerable<AuditEvent> events);
    }
}
