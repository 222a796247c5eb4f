/*
 * Parses a TKProf text report line by line into TKProf_Block objects and builds the tables the
 * window shows. ReadFile first skips the report header, then runs a state machine over
 * _BlockStatus. A block moves from its opening line through the statement text, the call
 * statistics and an optional execution plan until an asterisk separator closes it; it is then kept
 * unless it is filtered out as SYS. An OVERALL TOTALS section is parsed into a separate block
 * whose statistics become Summary. CalculateResults then copies one call-type row from each kept
 * block into Statements, and ComputeSummary trims Summary's columns for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace TKProf_Analyzer
{
    public class TKProf_File
    {
        StreamReader _streamTKProf = null;

        string _strBlockStart = @"SQL ID: ";
        /// <summary>
        /// A line starting with this separator closes a block, and before blocks have started it
        /// marks the end of a header section.
        /// </summary>
        string _strBlockEnd = "********************************************************************************";
        string _strBlockSummaryStart = "OVERALL TOTALS FOR ALL";
        /// <summary>
        /// Both the statistics table and the totals section end on the line starting with total.
        /// </summary>
        string _strLastStatisticLine = "total";
        string _strParsingUserLine = "Parsing user id:";

        public List<TKProf_Block> ListTKProf_Blocks = null;

        /// <summary>
        /// Each state handles one part of a block. INSIDE_BLOCK follows an SQL ID line, STATEMENT
        /// collects the text and STATISTICS the call table. SEARCH_FOR_EXECUTIONPLAN follows its
        /// total line, EXECUTIONPLAN follows the Rows header, and the last two states cover the
        /// totals section.
        /// </summary>
        enum BlockStatus { INSIDE_BLOCK, OUTSIDE_BLOCK, STATEMENT, STATISTICS, SEARCH_FOR_EXECUTIONPLAN, EXECUTIONPLAN, SEARCH_FOR_SUMMARY, INSIDE_SUMMARY };
        /// <summary>
        /// ReadFile does not reset this, so parsing starts outside a block only on a new instance.
        /// </summary>
        BlockStatus _BlockStatus = BlockStatus.OUTSIDE_BLOCK;

        bool BlocksStarted = false;

        public DataTable Statements = null;
        /// <summary>
        /// Starts as an empty table with the statistics schema, so the summary grid can bind and
        /// hide its GUID column even when no totals section is found.
        /// </summary>
        public DataTable Summary = new Statistics().GetTable();


        public TKProf_File()
        {
            
        }

        public void ReadFile(string filePath, bool IgnoreSYS)
        {
            string inputLine = string.Empty;
            ListTKProf_Blocks = new List<TKProf_Block>();
            TKProf_Block Current_TKProf_Block = null;
            BlocksStarted = false;
            bool LastBlockEndReached = false;

            using (_streamTKProf = new StreamReader(filePath))
            while ((inputLine = _streamTKProf.ReadLine()) != null)
            {
                // Wait until first block starts
                if (!BlocksStarted)
                {
                    // Header phase: after a separator, the next non-blank line starts the blocks
                    // unless it begins with count    = or the parse-error heading; in that case
                    // the code waits for the next separator. The starting line then falls through
                    // to the block logic in the same pass.
                    if (LastBlockEndReached && !inputLine.Trim().Equals(string.Empty))
                    {
                        if (inputLine.StartsWith(_strBlockStart))
                            BlocksStarted = true;

                        if ( (!BlocksStarted) && 
                            (!inputLine.Trim().StartsWith("count    = ")) &&
                            (!inputLine.Trim().StartsWith("The following statements encountered a error during parse")))
                            BlocksStarted = true;
                        else
                            LastBlockEndReached = false;
                    }
                    // Separators seen before blocks start are consumed here and never reach the
                    // block logic.
                    if ( (!BlocksStarted) && inputLine.Trim().StartsWith(_strBlockEnd) )
                    {
                        LastBlockEndReached = true;
                        continue;
                    }
                }

                // Search for begin of block, then gather its information
                if (BlocksStarted)
                {
                    // Every line inside a block, including the closing separator, is appended to
                    // the raw text; the opening line is added separately when the block is
                    // created.
                    if (_BlockStatus != BlockStatus.OUTSIDE_BLOCK)
                    {
                        //Gather TKProf block as text
                        Current_TKProf_Block.GatherTKProfBlock(inputLine);
                    }

                    // In block search for "Rows (1st) ..." line and and process execution plan then
                    if ((_BlockStatus == BlockStatus.SEARCH_FOR_EXECUTIONPLAN) &&
                        Regex.IsMatch(inputLine, @"Rows \(1st\)[ ]*?Rows \(avg\)[ ]*?Rows \(max\)[ ]*?Row Source Operation"))
                    {
                        // The Rows header is not stored as plan text, because this branch skips
                        // the checks in the else part.
                        _BlockStatus = BlockStatus.EXECUTIONPLAN;
                    }
                    else if ((_BlockStatus == BlockStatus.STATEMENT) &&
                        Regex.IsMatch(inputLine, @"call[ ]*?count[ ]*?cpu[ ]*?elapsed[ ]*?disk[ ]*?query[ ]*?current[ ]*?rows[ ]*?"))
                    {
                        // The call header is consumed here, so GatherStatistics only sees the rows
                        // beneath it; a statement of 150 characters or fewer gets its preview now.
                        _BlockStatus = BlockStatus.STATISTICS;
                        Current_TKProf_Block.CheckPreviewExists();
                    }
                    else
                    {
                        // Begin Statement if a normal statement string is found
                        if ((_BlockStatus == BlockStatus.INSIDE_BLOCK) &&
                            Regex.IsMatch(inputLine, @"[a-zA-Z].*$"))
                            _BlockStatus = BlockStatus.STATEMENT;

                        // End block when the block end line is reached
                        if (inputLine.StartsWith(_strBlockEnd) && ((_BlockStatus == BlockStatus.EXECUTIONPLAN) || (_BlockStatus == BlockStatus.SEARCH_FOR_EXECUTIONPLAN)) )
                        {
                            // Only a block that has passed its statistics total can be closed; a
                            // separator seen in an earlier state is just added to the text. A
                            // block without a Rows header closes from SEARCH_FOR_EXECUTIONPLAN.
                            _BlockStatus = BlockStatus.OUTSIDE_BLOCK;
                            // ParsingUser must already be set when the SYS check below runs, so
                            // only a Parsing user id line seen before the Rows header affects the
                            // filter.
                            Current_TKProf_Block.FinalizeExecutionPlan();

                            // Signal end of a statement
                            if ((!IgnoreSYS) || (Current_TKProf_Block.ParsingUser != "SYS"))
                                ListTKProf_Blocks.Add(Current_TKProf_Block);

                            Current_TKProf_Block = null;

                        }

                        // Begin Block if a normal statement string is found
                        if ( (inputLine.StartsWith(_strBlockStart) || Regex.IsMatch(inputLine.Trim(), @"^[a-zA-Z0-9].*$")) && 
                            (_BlockStatus == BlockStatus.OUTSIDE_BLOCK) &&
                            (!inputLine.Trim().StartsWith("OVERALL TOTALS FOR ALL ")))
                        {
                            // While outside a block, any line starting with a letter or digit
                            // opens one, except the totals heading, which is left for the summary
                            // checks below. Without an SQL ID header, the line counts as the first
                            // statement line and moves straight to STATEMENT.
                            _BlockStatus = BlockStatus.INSIDE_BLOCK;
                            Current_TKProf_Block = new TKProf_Block();
                            Current_TKProf_Block.GatherTKProfBlock(inputLine);

                            if (Regex.IsMatch(inputLine, @"^SQL ID"))
                                Current_TKProf_Block.SetSQL_ID(inputLine);
                            else
                                _BlockStatus = BlockStatus.STATEMENT;
                        }

                        // Process in Statement block
                        if (_BlockStatus == BlockStatus.STATEMENT)
                        {
                            // After an SQL ID header, blank lines are skipped. The first line
                            // containing a letter switches to STATEMENT earlier in this same pass,
                            // so it is stored here too, as is the opening line of a block without
                            // an SQL ID.
                            Current_TKProf_Block.AddStatementRow(inputLine);
                        }

                        // Process in Statistics block
                        if (_BlockStatus == BlockStatus.STATISTICS)
                        {
                            // The status only becomes STATISTICS after the header line, so only
                            // rows beneath the header arrive here.
                            Current_TKProf_Block.GatherStatistics(inputLine);
                        }

                        // Process in Execution Plan block
                        if (_BlockStatus == BlockStatus.EXECUTIONPLAN)
                        {
                            Current_TKProf_Block.GatherExecutionPlan(inputLine, false);
                        }

                        // End Statistics
                        if ((_BlockStatus == BlockStatus.STATISTICS) && inputLine.StartsWith(_strLastStatisticLine))
                        {
                            // The total line was gathered just above, so it is part of
                            // StatisticsTable before this finalizes it.
                            Current_TKProf_Block.FinalizeStatistics();
                            _BlockStatus = BlockStatus.SEARCH_FOR_EXECUTIONPLAN;

                        }

                        // Inside summary block
                        if (_BlockStatus == BlockStatus.INSIDE_SUMMARY)
                        {
                            // The recursive totals heading itself is never gathered, because the
                            // switch to INSIDE_SUMMARY happens later in the pass.
                            Current_TKProf_Block.GatherSummary(inputLine);
                            if (inputLine.StartsWith(_strLastStatisticLine))
                            {
                                Current_TKProf_Block.FinalizeSummary();
                                // Only the recursive overall totals reach Summary; it stays empty
                                // if the file has no such section.
                                Summary = Current_TKProf_Block.SummaryTable;
                                _BlockStatus = BlockStatus.OUTSIDE_BLOCK;
                            }
                        }

                        // Begin summary block
                        if (inputLine.StartsWith(_strBlockSummaryStart) && (_BlockStatus == BlockStatus.OUTSIDE_BLOCK))
                        {
                            // No block can begin while searching, because block starts require
                            // OUTSIDE_BLOCK; other totals sections are passed over until the
                            // recursive heading appears.
                            _BlockStatus = BlockStatus.SEARCH_FOR_SUMMARY;
                            Current_TKProf_Block = new TKProf_Block();
                        }

                        // Wait until actual summary line starts
                        if ((_BlockStatus == BlockStatus.SEARCH_FOR_SUMMARY) && inputLine.StartsWith("OVERALL TOTALS FOR ALL RECURSIVE STATEMENTS"))
                            _BlockStatus = BlockStatus.INSIDE_SUMMARY;


                        if (inputLine.StartsWith(_strParsingUserLine) && (_BlockStatus == BlockStatus.SEARCH_FOR_EXECUTIONPLAN))
                        {
                            // Parsing user lines are read only between the statistics total and
                            // the Rows header.
                            Current_TKProf_Block.GatherParsingUser(inputLine);
                        }

                    }
                }                
            }

            _streamTKProf = null;
        }




        /// <summary>
        /// Builds one row per kept block from that block's statistics row whose call column equals
        /// filter_by, such as Execute or total.
        /// </summary>
        public void CalculateResults(string filter_by)
        {
            Statements = null;
            Statements = new DataTable("Results");

            //Initialize
            Statistics stat = new Statistics();
            // The clone copies only the schema. Rows are later copied by ItemArray position, so
            // each block's StatisticsTable must have the same columns in the same order.
            Statements = stat.GetTable().Clone();
            if (!Statements.Columns.Contains("StatementPreview"))
                Statements.Columns.Add("StatementPreview", Type.GetType("System.String"));

            DataRow[] foundRows;
            foreach (TKProf_Block tkpb in ListTKProf_Blocks)
            {
                foundRows = tkpb.StatisticsTable.Select("call='" + filter_by + "'");

                // Writes the preview into the block's own statistics row before copying, so the
                // value appears in both tables.
                foundRows[0]["StatementPreview"] = tkpb.StatementPreview;

                Statements.Rows.Add(foundRows[0].ItemArray);
            }
            Statements.AcceptChanges();
        }

        /// <summary>
        /// Removes each column only when present, so calling this after every filter change leaves
        /// the table unchanged.
        /// </summary>
        public void ComputeSummary()
        {
            if(Summary.Columns.Contains("SQL_ID"))
                Summary.Columns.Remove("SQL_ID");

            if (Summary.Columns.Contains("StatementPreview"))
                Summary.Columns.Remove("StatementPreview");
        }
    }
}
