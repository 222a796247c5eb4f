/*
 * Parses per-call statistic lines into a typed table. Each line holds a call name followed by
 * count, cpu, elapsed, disk, query, current and rows. The public AddRow splits the line and
 * converts each field. The private overload fills one row, tagged with the caller's SQL_ID and a
 * guid, which links the rows of one statement.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Data;

namespace TKProf_Analyzer
{
    class Statistics
    {
        private DataTable _dtStatistics = null;

        public Statistics()
        {
            _dtStatistics = new DataTable();
            _dtStatistics.Columns.Add("SQL_ID");
            _dtStatistics.Columns.Add("call");
            _dtStatistics.Columns.Add("count", Type.GetType("System.Int32"));
            _dtStatistics.Columns.Add("cpu", Type.GetType("System.Decimal"));
            _dtStatistics.Columns.Add("elapsed", Type.GetType("System.Decimal"));
            _dtStatistics.Columns.Add("disk", Type.GetType("System.Int32"));
            _dtStatistics.Columns.Add("query", Type.GetType("System.Int32"));
            _dtStatistics.Columns.Add("current", Type.GetType("System.Int32"));
            _dtStatistics.Columns.Add("rows", Type.GetType("System.Int32"));
            _dtStatistics.Columns.Add("StatementPreview", Type.GetType("System.String"));
            _dtStatistics.Columns.Add("GUID", Type.GetType("System.String"));
        }

        public void AddRow(string SQL_ID, string line, string guid)
        {
            // The call name is the leading letters up to the first space, for example "Execute".
            string call = Regex.Match(line, @"^[a-zA-Z]*?[ ]").Value.Trim();
            // Collapsing the spaces gives fixed positions. "Execute   2   0.01   0.02   0   5   0
            // 1" splits so that arr[1]=2 (count), arr[2]=0.01 (cpu), arr[3]=0.02 (elapsed) and
            // arr[7]=1 (rows).
            string[] arr = Regex.Replace(line, @"[ ]{2,}", " ").Split(' ');
            // The invariant culture makes "0.01" parse with a dot separator whatever the machine's
            // locale is.
            AddRow(SQL_ID, call, Convert.ToInt32(arr[1]), Convert.ToDouble(arr[2], CultureInfo.InvariantCulture), Convert.ToDouble(arr[3], CultureInfo.InvariantCulture), Convert.ToInt32(arr[4]), Convert.ToInt32(arr[5]), Convert.ToInt32(arr[6]), Convert.ToInt32(arr[7]), guid);
        }

        private void AddRow(string sql_id, string call, int count, double cpu, double elapsed, int disk, int query, int current, int rows, string guid)
        {
            DataRow dr = _dtStatistics.NewRow();
            dr["SQL_ID"] = sql_id;
            dr["call"] = call;
            dr["count"] = count;
            dr["cpu"] = cpu;
            dr["elapsed"] = elapsed;
            dr["disk"] = disk;
            dr["query"] = query;
            dr["current"] = current;
            dr["rows"] = rows;
            dr["GUID"] = guid;
            _dtStatistics.Rows.Add(dr);
        }
        
        public DataTable GetTable()
        {
            return _dtStatistics;
        }
    }
}
