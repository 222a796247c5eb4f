/*
 * Tests that read the sample report sample.tkprof through TKProf_File, the same way MainWindow
 * does, and then check what it builds: the Statements table, the recursive Summary table, and one
 * block per statement. Most tests go through Read, which calls ReadFile and then CalculateResults.
 * Summary is read only after ComputeSummary has run. Whether SYS statements are kept depends on
 * the flag passed to ReadFile, so some tests expect two blocks and others expect three.
 */
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace TKProf_Analyzer.Tests
{
    // Drives TKProf_File the way MainWindow does, on the handmade report sample.tkprof.
    public class TKProf_FileTests
    {
        /// <summary>
        /// This is a relative path, so it resolves against the current directory of the test run.
        /// </summary>
        const string Report = "sample.tkprof";

        /// <summary>
        /// ReadFile runs first, then CalculateResults; call names the call row kept per statement,
        /// such as "total" or "Fetch".
        /// </summary>
        static TKProf_File Read(bool ignoreSYS, string call)
        {
            TKProf_File tkprof = new TKProf_File();
            tkprof.ReadFile(Report, ignoreSYS);
            tkprof.CalculateResults(call);
            return tkprof;
        }

        /// <summary>
        /// Single throws unless exactly one Statements row has this SQL_ID. The block is then
        /// matched on the row's GUID, read as a string.
        /// </summary>
        static TKProf_Block Select(TKProf_File tkprof, string sqlId)
        {
            DataRow row = tkprof.Statements.Select("SQL_ID='" + sqlId + "'").Single();
            return tkprof.ListTKProf_Blocks.Find(item => item.guid == row["GUID"].ToString());
        }

        [Fact]
        public void ReadFile_lists_statement_totals_and_recursive_summary()
        {
            TKProf_File tkprof = Read(true, "total");

            DataRow first = tkprof.Statements.Select("SQL_ID='7h35uxf5uhmm1'").Single();
            // Skip(1) passes over the first column, and the next eight values run from the call
            // name to rows; cpu and elapsed come back as decimals.
            Assert.Equal(new object[] { "total", 4, 0.04m, 0.07m, 4, 16, 0, 12 }, first.ItemArray.Skip(1).Take(8));
            DataRow plsql = tkprof.Statements.Select("SQL_ID='9babjv8yq8ru3'").Single();
            Assert.Equal("BEGIN DBMS_OUTPUT.GET_LINES(:LINES, :NUMLINES); END; ", plsql["StatementPreview"]);

            tkprof.ComputeSummary();
            Assert.Equal(new[] { "call", "count", "cpu", "elapsed", "disk", "query", "current", "rows", "GUID" },
                tkprof.Summary.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "Parse", "Execute", "Fetch", "total" }, tkprof.Summary.Rows.Cast<DataRow>().Select(r => r["call"]));
            // Rows[3] is the total row. Take(8) stops before the GUID column.
            Assert.Equal(new object[] { "total", 9, 0.01m, 0.04m, 1, 9, 0, 3 }, tkprof.Summary.Rows[3].ItemArray.Take(8));

            // A report without the recursive totals section still lists its statements, with an empty summary.
            string cut = Path.GetTempFileName();
            // TakeWhile stops at the recursive totals heading, so that line and everything after
            // it are dropped from the copy.
            File.WriteAllLines(cut, File.ReadLines(Report).TakeWhile(l => !l.StartsWith("OVERALL TOTALS FOR ALL RECURSIVE")));
            TKProf_File noRecursive = new TKProf_File();
            noRecursive.ReadFile(cut, true);
            noRecursive.ComputeSummary();
            // With SYS left out, the two non-SYS statements still form blocks.
            Assert.Equal(2, noRecursive.ListTKProf_Blocks.Count);
            Assert.Empty(noRecursive.Summary.Rows);
            File.Delete(cut);
        }

        [Fact]
        public void CalculateResults_takes_the_chosen_call_of_each_statement()
        {
            TKProf_File tkprof = Read(true, "Fetch");

            // Rows keep report order: with SYS left out, these are 7h35uxf5uhmm1 and then
            // 9babjv8yq8ru3.
            Assert.Equal(new object[] { "Fetch", "Fetch" }, tkprof.Statements.Rows.Cast<DataRow>().Select(r => r["call"]));
            // The PL/SQL call has a Fetch row whose count and rows are both 0.
            Assert.Equal(new object[] { 2, 0 }, tkprof.Statements.Rows.Cast<DataRow>().Select(r => r["count"]));
            Assert.Equal(new object[] { 12, 0 }, tkprof.Statements.Rows.Cast<DataRow>().Select(r => r["rows"]));
        }

        [Fact]
        public void ReadFile_leaves_out_SYS_statements_only_when_asked()
        {
            Assert.Equal(new[] { "84", "84" }, Read(true, "total").ListTKProf_Blocks.Select(b => b.ParsingUser));
            // The SYS statement keeps its place between the two user 84 statements when it is not
            // left out.
            Assert.Equal(new[] { "84", "SYS", "84" }, Read(false, "total").ListTKProf_Blocks.Select(b => b.ParsingUser));
        }

        [Fact]
        public void Selected_statement_has_its_text_statistics_user_and_block()
        {
            TKProf_Block block = Select(Read(true, "total"), "7h35uxf5uhmm1");

            // The statement text keeps its line breaks as \r\n.
            Assert.Equal("select e.empno, e.ename, e.job, e.sal, e.comm, d.dname, d.loc\r\nfrom emp e, dept d\r\n" +
                "where e.deptno = d.deptno and e.sal > 1000\r\norder by e.sal desc, e.ename\r\n", block.Statement);
            Assert.Equal(new object[] { "Parse", "Execute", "Fetch", "total" }, block.StatisticsTable.Rows.Cast<DataRow>().Select(r => r["call"]));
            // Rows[2] is the Fetch row.
            Assert.Equal(0.05m, block.StatisticsTable.Rows[2]["elapsed"]);
            Assert.Equal("84", block.ParsingUser);
            Assert.StartsWith("SQL ID: 7h35uxf5uhmm1 Plan Hash: 1388734953\r\n", block.TKProf_Block_String);
            // The block text runs from the SQL ID header to its closing line of 80 asterisks.
            Assert.EndsWith("0.02\r\n" + new string('*', 80) + "\r\n", block.TKProf_Block_String);
        }

        [Fact]
        public void Execution_plan_comes_without_and_with_row_information()
        {
            TKProf_File tkprof = Read(false, "total");

            // Here the plan has only the operation text, with the row-count columns removed.
            Assert.Equal("TABLE ACCESS BY INDEX ROWID OBJ$ (cr=3 pr=1 pw=0 time=40 us cost=2 size=30 card=1)\r\n",
                Select(tkprof, "0sbbcuruzd66f").ExecutionPlanString);
            TKProf_Block block = Select(tkprof, "7h35uxf5uhmm1");
            // The leading spaces before each operation show its depth in the plan and are kept.
            Assert.Equal("SORT ORDER BY (cr=14 pr=4 pw=0 time=512 us cost=7 size=588 card=12)\r\n" +
                " HASH JOIN  (cr=14 pr=4 pw=0 time=471 us cost=6 size=588 card=12)\r\n" +
                "  TABLE ACCESS FULL DEPT (cr=7 pr=2 pw=0 time=120 us cost=3 size=80 card=4)\r\n", block.ExecutionPlanString);
            // The complete form keeps the heading, the dashed line and the three row-count
            // columns.
            Assert.Equal("Rows (1st) Rows (avg) Rows (max)  Row Source Operation\r\n" +
                "---------- ---------- ----------  ---------------------------------------------------\r\n" +
                "        12         12         12  SORT ORDER BY (cr=14 pr=4 pw=0 time=512 us cost=7 size=588 card=12)\r\n" +
                "        12         12         12   HASH JOIN  (cr=14 pr=4 pw=0 time=471 us cost=6 size=588 card=12)\r\n" +
                "         4          4          4    TABLE ACCESS FULL DEPT (cr=7 pr=2 pw=0 time=120 us cost=3 size=80 card=4)\r\n",
                block.ExecutionPlanStringComplete);
            // A statement without a plan gives an empty string, not null.
            Assert.Equal("", Select(tkprof, "9babjv8yq8ru3").ExecutionPlanString);
        }

        [Fact]
        public void Parsing_rules_skip_heading_and_trailer_and_shorten_long_statements()
        {
            TKProf_File tkprof = Read(false, "total");

            // The legend, the parse-error section and the lines after the overall totals make no block.
            Assert.Equal(new[] { "7h35uxf5uhmm1", "0sbbcuruzd66f", "9babjv8yq8ru3" }, tkprof.ListTKProf_Blocks.Select(b => b.SQL_ID));
            // The preview joins the text lines with spaces and cuts it off with "...".
            Assert.Equal("select e.empno, e.ename, e.job, e.sal, e.comm, d.dname, d.loc from emp e, dept d " +
                "where e.deptno = d.deptno and e.sal > 1000 order by e.sal desc, e....", tkprof.ListTKProf_Blocks[0].StatementPreview);
        }
    }
}
