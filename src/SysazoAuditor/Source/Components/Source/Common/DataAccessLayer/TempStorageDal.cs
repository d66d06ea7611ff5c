/*
 * Writes each saved batch as a List<AuditEvent> through XmlSerializer into its own file in one
 * folder. CreateRepository creates that folder and must run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ParserInterfaces;

namespace DataAccessLayer
{
    // Events kept as XML files in a folder while the database is down
    public class TempStorageDal : IDalEvents
    {
        string directory;

        public TempStorageDal(string directory)
        {
            this.directory = directory;
        }

        public void CreateRepository()
        {
            Directory.CreateDirectory(directory);
        }

        public bool SaveData(IEnumerable<AuditEvent> events)
        {
            // A new GUID for each call gives each batch its own file, so a batch never overwrites
            // an earlier one.
            using (FileStream stream = File.Create(Path.Combine(directory, Guid.NewGuid() + ".xml")))
            {
                new XmlSerializer(typeof(List<AuditEvent>)).Serialize(stream, events.ToList());
            }
            return true;
        }
    }
}
