using System;

namespace DataAccessLayer
{
    public class DatabaseInfo : ICloneable
    {
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        // set by whoever changes the settings: the movers then recreate the repository and clear it
        public bool InfoUpdated { get; set; }

        /// <summary>
        /// This is a shallow copy. Every member is a string or a bool, so changes to the copy never
        /// reach the original.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
