// Stand-in for the framework's System.Management (WMI), compiled in under Mono, where the real one throws
// NotImplementedException. It holds only what Program.cs calls and answers "SELECT * FROM Win32_UserAccount"
// from this machine's accounts in /etc/passwd: "Name" is the login name, "SID" the Unix-user SID S-1-22-1-<uid>.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }

    public class ManagementObjectSearcher
    {
        // Program.cs sends only "SELECT * FROM Win32_UserAccount", which is what Get() answers.
        public ManagementObjectSearcher(string scope, string queryString)
        {
        }

        public IEnumerable<ManagementObject> Get()
        {
            foreach (string line in File.ReadAllLines("/etc/passwd"))
            {
                string[] fields = line.Split(':');
                if (fields.Length > 2)
                {
                    yield return new ManagementObject(new Dictionary<string, object> { { "Name", fields[0] }, { "SID", "S-1-22-1-" + fields[2] } });
                }
            }
        }
    }
}
