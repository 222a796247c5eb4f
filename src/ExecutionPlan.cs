/*
 * Parses execution-plan lines that start with three numeric row counts followed by an operation
 * name, collecting them two ways. AddRow splits each line into the counts and the operation text
 * and stores them in a table keyed by SQL_ID. AddText appends the operation text alone to one
 * plain-text plan, and the whole line to a second plan that starts with a column header.
 */
using System;
using System.Text.RegularExpressions;
using System.Data;

namespace TKProf_Analyzer
{
    class ExecutionPlan
    {
        private DataTable _dtExecutionPlan = null;
        private string _strExecutionPlan = string.Empty;
        /// <summary>
        /// Starts with the column header, so GetTextComplete returns the header followed by every
        /// line passed to AddText.
        /// </summary>
        private string _strExecutionPlanComplete = "Rows (1st) Rows (avg) Rows (max)  Row Source Operation\r\n---------- ---------- ----------  ---------------------------------------------------\r\n";

        public ExecutionPlan()
        {
            _dtExecutionPlan = new DataTable();
            _dtExecutionPlan.Columns.Add("SQL_ID");
            _dtExecutionPlan.Columns.Add("Rows (1st)");
            _dtExecutionPlan.Columns.Add("Rows (avg)");
            _dtExecutionPlan.Columns.Add("Rows (max)");
            _dtExecutionPlan.Columns.Add("Row Source Operation");
        }

        public void AddRow(string SQL_ID, string line)
        {
            // The operation runs from the first letter to the end of the line.
            string rowsource = Regex.Match(line, @"[a-zA-Z].*$").Value;
            string rowcount = Regex.Match(line, @"[ 0-9]*").Value.Trim();
            // Runs of spaces collapse to one before splitting, so "1          1          1"
            // becomes ["1","1","1"]. A line needs at least three numbers here, or the indexing and
            // conversion throw.
            string[] rowcounts = Regex.Replace(rowcount, @"[ ]{2,}", " ").Split(' ');
            AddRow(SQL_ID, Convert.ToInt32(rowcounts[0]), Convert.ToInt32(rowcounts[1]), Convert.ToInt32(rowcounts[2]), rowsource);
        }

        private void AddRow(string sql_id, int rows_1st, int rows_avg, int rows_max, string row_source)
        {
            DataRow dr = _dtExecutionPlan.NewRow();
            dr["SQL_ID"] = sql_id;
            dr["Rows (1st)"] = rows_1st;
            dr["Rows (avg)"] = rows_avg;
            dr["Rows (max)"] = rows_max;
            dr["Row Source Operation"] = row_source;
            _dtExecutionPlan.Rows.Add(dr);
        }

        public void AddText(string line)
        {
            // Skips the leading counts plus the two-space gap. For "    5    5    5  SORT", the
            // match is 15 characters, so the offset is 17 and "SORT" remains.
            int offset = Regex.Match(line, @"[ 0-9]*[0-9]").Value.Length + 2;
            _strExecutionPlan = _strExecutionPlan + line.Substring(offset) + "\r\n";
            _strExecutionPlanComplete = _strExecutionPlanComplete + line + "\r\n";
        }

        public string GetText()
        {
            return _strExecutionPlan;
        }

        public string GetTextComplete()
        {
            return _strExecutionPlanComplete;
        }

        public DataTable GetTable()
        {
            return _dtExecutionPlan;
        }
    }
}
