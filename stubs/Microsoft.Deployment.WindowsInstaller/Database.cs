// Stand-in for Windows Installer's Database: tables kept in memory, rows added through a View.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Microsoft.Deployment.WindowsInstaller
{
    public class Database
    {
        private readonly Dictionary<string, List<Record>> tables = new Dictionary<string, List<Record>>();

        /// <summary>The rows added to each table.</summary>
        public IDictionary<string, List<Record>> Tables
        {
            get { return tables; }
        }

        public View OpenView(string sql)
        {
            Match from = Regex.Match(sql, @"\bFROM\s+`?(\w+)`?", RegexOptions.IgnoreCase);
            string table = from.Groups[1].Value;
            if (!tables.ContainsKey(table))
                tables[table] = new List<Record>();
            return new View(tables[table]);
        }
    }

    public class View
    {
        private readonly List<Record> rows;

        internal View(List<Record> rows)
        {
            this.rows = rows;
        }

        /// <summary>
        /// Any mode appends the record here; in Windows Installer the mode chooses the change, such
        /// as inserting, updating or deleting a row.
        /// </summary>
        public void Modify(ViewModifyMode mode, Record record)
        {
            rows.Add(record);
        }

        public void Execute(Record executeParams)
        {
        }

        public void Close()
        {
        }
    }
}
