// Stand-in for the WMI classes of System.Management that the client calls (Utils.GetSystemIs64Bit).
// Mono has no WMI; this answers a "select <properties> from Win32_Processor" query from the machine
// itself and knows no other class.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    public class ConnectionOptions
    {
    }

    public class ManagementScope
    {
        /// <summary>
        /// Path and options are ignored in this stub; the real ManagementScope uses the path to
        /// name the WMI namespace it connects to.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
        }
    }

    public class ObjectQuery
    {
        public string QueryString;

        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }
    }

    public class ManagementObject
    {
        private Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
            set { properties[propertyName] = value; }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private List<ManagementObject> objects;

        public ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        private ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            string[] words = query.QueryString.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            int from = Array.FindIndex(words, w => w.Equals("from", StringComparison.OrdinalIgnoreCase));
            List<ManagementObject> result = new List<ManagementObject>();
            // This stub answers only Win32_Processor and gives one object with only AddressWidth,
            // taken from the OS bitness. Real WMI returns one object per processor with every
            // selected property.
            if (from > 0 && from + 1 < words.Length && words[from + 1].Equals("Win32_Processor", StringComparison.OrdinalIgnoreCase))
            {
                ManagementObject processor = new ManagementObject();
                foreach (string name in words.Skip(1).Take(from - 1))
                {
                    if (name.Equals("AddressWidth", StringComparison.OrdinalIgnoreCase))
                    {
                        processor[name] = (ushort)(Environment.Is64BitOperatingSystem ? 64 : 32);
                    }
                }
                result.Add(processor);
            }
            return new ManagementObjectCollection(result);
        }
    }
}
