// Stand-in for Windows Installer's Session: properties in memory, log and messages to standard output.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public class Session
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        public Session()
        {
            Database = new Database();
        }

        public Database Database { get; private set; }

        /// <summary>The properties set so far, in the order they were first set.</summary>
        public IEnumerable<KeyValuePair<string, string>> Properties
        {
            get { return properties; }
        }

        public string this[string property]
        {
            get
            {
                string value;
                return properties.TryGetValue(property, out value) ? value : "";
            }
            set { properties[property] = value ?? ""; }
        }

        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }

        public MessageResult Message(InstallMessage messageType, Record record)
        {
            Console.WriteLine("Message {0}: {1}", messageType, record);
            return MessageResult.OK;
        }
    }
}
