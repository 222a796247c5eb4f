/*
 * Collects everything parsed for one statement of the report: its SQL ID, statement text and
 * preview, per-call statistics, execution plan, parsing user and raw block text. TKProf_File feeds
 * it one line at a time through the Gather and Add methods, chosen by its parsing state. It then
 * calls the Finalize methods, which copy the helper objects into the public tables and strings.
 * Each instance gets a fresh GUID that goes into every statistics row, so the window can find the
 * block again from a grid row.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;

namespace TKProf_Analyzer
{
    public class TKProf_Block
    {
        private string _strStatement = string.Empty;
        private Statistics _statistics = new Statistics();
        private Statistics _summary = new Statistics();
        private ExecutionPlan _executionPlan = new ExecutionPlan();
        private bool _statementStarted = true;
        

        public string SQL_ID = string.Empty;
        public string Statement = string.Empty;
        public DataTable StatisticsTable = new DataTable();
        public DataTable ExecutionPlan = new DataTable();
        public DataTable SummaryTable = new DataTable();
        public string ExecutionPlanString = string.Empty;
        public string ExecutionPlanStringComplete = string.Empty;
        public string ParsingUser = string.Empty;
        public string TKProf_Block_String = string.Empty;

        public string StatementPreview = string.Empty;

        public string guid = string.Empty;


        public TKProf_Block()
        {
            guid = Guid.NewGuid().ToString();
        }


        public void SetSQL_ID(string line)
        {
            // For a header such as SQL ID: abc Plan Hash: 1, only abc remains; a line that does
            // not match is kept whole.
            SQL_ID = Regex.Replace(line, "SQL ID: ([a-z0-9]+) Plan Hash.*", "$1");
        }

        public void AddStatementRow(string line)
        {
            if (line.Trim() != string.Empty)
            {
                //Add rows till endofstatement detected
                Statement = Statement + line + "\r\n";

                // Once the text passes 150 characters, the preview becomes the first 150 with line
                // breaks turned into spaces, plus ...; shorter statements get their preview from
                // CheckPreviewExists.
                if (Statement.Length > 150 && _statementStarted)
                {
                    StatementPreview = Statement.Substring(0, 150).Replace("\r\n", " ") + "...";
                }
            }
        }

        public void CheckPreviewExists()
        {
            if (StatementPreview == string.Empty)
                StatementPreview = Statement.Replace("\r\n", " ");
        }

        public void GatherStatistics(string line)
        {
            // Passes lines that begin with letters and then a space, or with a space, such as the
            // Parse or Execute rows; dashed separators and blank lines are dropped.
            if (Regex.IsMatch(line, @"^[a-zA-Z]*?[ ]"))
            {
                _statistics.AddRow(SQL_ID, line, guid);
            }
        }

        public void FinalizeStatistics()
        {
            StatisticsTable = _statistics.GetTable();
        }

        public void GatherExecutionPlan(string line, bool storeInTable)
        {
            if (Regex.IsMatch(line, @"^[ ]*?[0-9]"))
            {
                if (storeInTable) 
                    _executionPlan.AddRow(SQL_ID, guid);
                else
                    _executionPlan.AddText(line);
            }
        }


        public void FinalizeExecutionPlan()
        {
            this.ExecutionPlan = _executionPlan.GetTable();
            ExecutionPlanString = _executionPlan.GetText();
            ExecutionPlanStringComplete = _executionPlan.GetTextComplete();
        }

        public void GatherSummary(string line)
        {
            // Skips the call header line; otherwise the same line filter as GatherStatistics
            // applies.
            if (!line.StartsWith("call"))
            {
                if (Regex.IsMatch(line, @"^[a-zA-Z]*?[ ]"))
                {
                    _summary.AddRow(SQL_ID, line, guid);
                }
            }
        }


        public void FinalizeSummary()
        {
            SummaryTable = _summary.GetTable();
        }

        public void GatherParsingUser(string line)
        {
            // Keeps the token after the prefix up to the next space, so Parsing user id: SYS
            // followed by more text gives SYS; without a following space the line stays whole.
            ParsingUser = Regex.Replace(line, "Parsing user id: ([0-9A-Za-z]*?) .*", "$1");
        }


        public void GatherTKProfBlock(string line)
        {
            TKProf_Block_String = TKProf_Block_String + line + "\r\n";
        }


    }
}
