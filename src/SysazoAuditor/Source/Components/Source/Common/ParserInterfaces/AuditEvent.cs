/*
 * One audited action: when, who, which object and type, and what operation.
 */
using System;

namespace ParserInterfaces
{
    public class AuditEvent
    {
        public DateTime When { get; set; }
        public string Who { get; set; }
        public string ObjectName { get; set; }
        public string ObjectType { get; set; }
        public string Operation { get; set; }
    }
}
