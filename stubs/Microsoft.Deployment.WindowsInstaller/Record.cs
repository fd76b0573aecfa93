// Stand-in for Windows Installer's Record: fields 1 to fieldCount.
namespace Microsoft.Deployment.WindowsInstaller
{
    public class Record
    {
        private readonly object[] fields;

        public Record(int fieldCount)
        {
            fields = new object[fieldCount + 1];
        }

        public object this[int field]
        {
            get { return fields[field]; }
            set { fields[field] = value; }
        }

        public override string ToString()
        {
            string[] text = new string[fields.Length - 1];
            for (int i = 1; i < fields.Length; i++)
                text[i - 1] = string.Format("[{0}] {1}", i, fields[i]);
            return string.Join(" ", text);
        }
    }
}
