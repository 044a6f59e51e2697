// Stand-in for the WMI query wrapper: runs "SELECT * FROM <Class>" over the rows of wmi/<Class>.json.
using IXVEVO.TouchpointAnalyticsClient.Stubs;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper
{
    public class ProviderDataQuery
    {
        private readonly JArray _rows;
        private int _index = -1;

        public ProviderDataQuery(string query)
        {
            // Only the class name after FROM is used, so a WHERE clause filters nothing here,
            // unlike a WMI query.
            string wmiClass = Regex.Match(query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            _rows = StubData.ReadArray(System.IO.Path.Combine("wmi", wmiClass + ".json"));
        }

        public bool MoveNext()
        {
            return ++_index < _rows.Count;
        }

        public string ReadString(string column)
        {
            JToken value = _rows[_index][column];
            return value == null || value.Type == JTokenType.Null ? null : value.ToString();
        }
    }
}
