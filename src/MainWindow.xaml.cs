/*
 * Hosts the window that loads a TKProf report, lists one statistics row per parsed statement for
 * the chosen call type, and shows the selected statement's text, plan, raw block and per-call
 * statistics. Choosing a file or toggling the SYS box goes through ReloadFile, which builds a new
 * TKProf_File and then calls FilterResults. The call-type radio buttons only rerun FilterResults
 * on the blocks already parsed. Selecting a row maps its hidden GUID cell back to a TKProf_Block,
 * kept in _drSelected and _SelectedBlock so the row-info box can switch the plan text later. The
 * remaining buttons collapse and restore layout columns using widths captured at startup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Data;
using Microsoft.Win32;

namespace TKProf_Analyzer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Refers to the same table as _tkprof.Statements, so the totals row added in FilterResults
        /// lands in the parser's table. CalculateResults rebuilds that table on each call, so
        /// totals rows do not pile up.
        /// </summary>
        public DataTable StatementTable { get; private set; }
        public DataTable SummaryTable { get; private set; }

        TKProf_File _tkprof = null;

        /// <summary>
        /// Kept after the dialog closes so ReloadFile can reread the same path when the SYS box
        /// changes.
        /// </summary>
        OpenFileDialog dlg = null;

        /// <summary>
        /// SQL_ID value of the synthetic totals row; the selection handler uses it to tell that row
        /// apart from real statements.
        /// </summary>
        string SummaryRowHeader = "SUMMARY Displayed Rows";

        /// <summary>
        /// Row of the current selection; null after a reload until a statement row is picked, and
        /// ToggleExecutionPlan does nothing while it or _SelectedBlock is null.
        /// </summary>
        DataRow _drSelected = null;

        TKProf_Block _SelectedBlock = null;

        /// <summary>
        /// Startup widths of the collapsible layout columns, restored by the hide/show buttons
        /// after they have set a column to zero width.
        /// </summary>
        Dictionary<string, GridLength> GUIColumnWidths = new Dictionary<string, GridLength>();

        public MainWindow()
        {
            try
            {
                InitializeComponent();

                // If a column has no sort direction yet, it is marked Ascending before the
                // DataGrid's built-in sort runs. That sort turns Ascending into Descending, so the
                // first click on a column in any of the three grids sorts the largest values
                // first.
                gridSummary.Sorting +=
                    new DataGridSortingEventHandler((s, e) =>
                    {
                        e.Column.SortDirection = e.Column.SortDirection ?? ListSortDirection.Ascending;
                    });
                gridResults.Sorting +=
                    new DataGridSortingEventHandler((s, e) =>
                    {
                        e.Column.SortDirection = e.Column.SortDirection ?? ListSortDirection.Ascending;
                    });
                gridExecStats.Sorting +=
                    new DataGridSortingEventHandler((s, e) =>
                    {
                        e.Column.SortDirection = e.Column.SortDirection ?? ListSortDirection.Ascending;
                    });

                // Indices 0, 1 and 5 of gridMain and 0 of gridBottom must match the XAML layout;
                // the hide buttons below toggle the same indices.
                GUIColumnWidths.Add("ColumnReadFile", gridMain.ColumnDefinitions[0].Width);
                GUIColumnWidths.Add("ColumnOptions", gridMain.ColumnDefinitions[1].Width);
                GUIColumnWidths.Add("ColumnSummary", gridMain.ColumnDefinitions[5].Width);
                GUIColumnWidths.Add("ColumnParseInfo", gridBottom.ColumnDefinitions[0].Width);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Configure open file dialog box
                dlg = new Microsoft.Win32.OpenFileDialog();
                // A new dialog replaces the previous one even when the user cancels, and
                // ReloadFile then finds an empty FileName, so later SYS toggles skip reloading
                // until a file is chosen again.
                dlg.DefaultExt = ".tkprof"; // Default file extension
                dlg.Filter = "TKProf File (*.tkprof)|*.tkprof"; // Filter files by extension

                // Show open file dialog box
                Nullable<bool> result = dlg.ShowDialog();

                // Process open file dialog box results
                if (result == true)
                {
                    ReloadFile();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }


        private void FilterResults()
        {
            try
            {
                if (_tkprof != null)
                {
                    // The first checked radio button wins. Each name must equal the call column
                    // text in the blocks' statistics, with the totals row matched by lowercase
                    // total. If none is checked, the Statements table from the previous call is
                    // reused.
                    if (PARSE.IsChecked == true)
                        _tkprof.CalculateResults("Parse");
                    else if (EXECUTE.IsChecked == true)
                        _tkprof.CalculateResults("Execute");
                    else if (FETCH.IsChecked == true)
                        _tkprof.CalculateResults("Fetch");
                    else if (TOTAL.IsChecked == true)
                        _tkprof.CalculateResults("total");

                    StatementTable = _tkprof.Statements;

                    StatementTable.AcceptChanges();


                    // The sort is set before the totals row is added. Because that row holds the
                    // sum of all elapsed values, it sorts at or above every statement row as long
                    // as none is negative.
                    StatementTable.DefaultView.Sort = "elapsed desc";

                    //Bild statement summary row
                    DataRow drSummary = StatementTable.NewRow();
                    drSummary["SQL_ID"] = SummaryRowHeader;
                    drSummary["call"] = string.Empty;
                    // Compute runs before the totals row is added, so the sums cover only real
                    // statements; with no statements each Sum yields DBNull and the cell stays
                    // empty.
                    drSummary["count"] = StatementTable.Compute("Sum(count)", "");
                    drSummary["cpu"] = StatementTable.Compute("Sum(cpu)", "");
                    drSummary["elapsed"] = StatementTable.Compute("Sum(elapsed)", "");
                    drSummary["disk"] = StatementTable.Compute("Sum(disk)", "");
                    drSummary["query"] = StatementTable.Compute("Sum(query)", "");
                    drSummary["current"] = StatementTable.Compute("Sum(current)", "");
                    drSummary["rows"] = StatementTable.Compute("Sum(rows)", "");
                    // An empty GUID never matches a block; the selection handler also skips this
                    // row by its SQL_ID.
                    drSummary["GUID"] = string.Empty;
                    StatementTable.Rows.Add(drSummary);

                    gridResults.DataContext = StatementTable.DefaultView;
                    // Grid columns are addressed by the table's column index, which relies on the
                    // grid generating its columns in table order.
                    gridResults.Columns[StatementTable.Columns.IndexOf("GUID")].Visibility = Visibility.Hidden;
                    gridResults.Columns[StatementTable.Columns.IndexOf("elapsed")].SortDirection =
                        ListSortDirection.Descending;

                    _tkprof.ComputeSummary();
                    // The summary comes from the report's totals section and does not change with
                    // the chosen call type.
                    gridSummary.DataContext = _tkprof.Summary.DefaultView;
                    gridSummary.Columns[_tkprof.Summary.Columns.IndexOf("GUID")].Visibility = Visibility.Hidden;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }


        private void btnFilter_Click(object sender, RoutedEventArgs e)
        {
            ClearTextFields();
            FilterResults();
        }


        // Copy from statement, if user selected statement
        private void gridResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // SelectedItem is null when the grid is rebound or cleared, and the detail panes
                // are then left as they are.
                if (((DataGrid)sender).SelectedItem != null)
                {
                    _drSelected = ((DataRowView)((DataGrid)sender).SelectedItem).Row;

                    // The totals row has no block behind it, so clicking it keeps the previous
                    // details on screen.
                    if (_drSelected["SQL_ID"].ToString() != SummaryRowHeader)
                    {
                        // The hidden GUID cell is the link back to the parsed block.
                        // ListTKProf_Blocks holds only the blocks that passed the SYS filter, and
                        // these are the only ones that appear in the table.
                        _SelectedBlock = 
                            _tkprof.ListTKProf_Blocks.Find(item => item.guid == _drSelected["GUID"].ToString());

                        // This also unbinds gridExecStats, which is rebound a few lines below.
                        ClearTextFields();

                        txtStatement.Text = _SelectedBlock.Statement;

                        // Must come after _SelectedBlock is assigned, because it reads the plan
                        // strings from that block.
                        ToggleExecutionPlan();

                        txtTKprofString.Text = _SelectedBlock.TKProf_Block_String;

                        gridExecStats.DataContext = _SelectedBlock.StatisticsTable;
                        // The StatementPreview and GUID columns are hidden by their index in the
                        // block's StatisticsTable, so both columns must exist there.
                        gridExecStats.Columns[_SelectedBlock.StatisticsTable.Columns.IndexOf("StatementPreview")].Visibility = Visibility.Hidden;
                        gridExecStats.Columns[_SelectedBlock.StatisticsTable.Columns.IndexOf("GUID")].Visibility = Visibility.Hidden;

                        lblUser.Content = "Parsing User: " + _SelectedBlock.ParsingUser;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }


        private void TOTAL_Checked(object sender, RoutedEventArgs e)
        {
            CheckChanged();
        }

        private void PARSE_Checked(object sender, RoutedEventArgs e)
        {
            CheckChanged();
        }



        private void EXECUTE_Checked(object sender, RoutedEventArgs e)
        {
            CheckChanged();
        }



        private void FETCH_Checked(object sender, RoutedEventArgs e)
        {
            CheckChanged();
        }


        private void CheckChanged()
        {
            // The text boxes are null until InitializeComponent has connected them, so radio
            // events raised while the XAML is still loading do nothing.
            if ((txtExecutionPlan != null) && (txtStatement != null))
            {
                ClearTextFields();
                FilterResults();
            }
        }


        /// <summary>
        /// Maps the nullable IsChecked to a bool; an indeterminate null state counts as unchecked,
        /// so SYS blocks are then kept.
        /// </summary>
        private bool CheckIgnoreSYS()
        {
            bool ignoreSYS = true;
            if (chkSYS.IsChecked == true)
                ignoreSYS = true;
            else
                ignoreSYS = false;

            return ignoreSYS;
        }

        /// <summary>
        /// Same mapping for the row-info box: only true hides, and null counts as false.
        /// </summary>
        private bool CheckHideRowInfo()
        {
            bool hideRowInfo = true;
            if (chkRowInfo.IsChecked == true)
                hideRowInfo = true;
            else
                hideRowInfo = false;

            return hideRowInfo;
        }


        /// <summary>
        /// SYS filtering happens while ReadFile parses, so changing it means rereading the whole
        /// file.
        /// </summary>
        private void chkSYS_Checked(object sender, RoutedEventArgs e)
        {
            ReloadFile();
        }

        private void chkSYS_Unchecked(object sender, RoutedEventArgs e)
        {
            ReloadFile();
        }


        private void ReloadFile()
        {
            try
            {
                // Does nothing until a file has been chosen, so toggling SYS before loading has no
                // effect.
                if ((dlg != null) && (dlg.FileName != null) && (dlg.FileName != string.Empty))
                {
                    // The selection is dropped first because the old blocks and their GUIDs go
                    // away with the old parser.
                    _drSelected = null;
                    _SelectedBlock = null;
                    ClearUI();

                    // A new parser on each reload, because ReadFile relies on the parser's block
                    // state starting outside any block.
                    _tkprof = new TKProf_File();
                    _tkprof.ReadFile(dlg.FileName, CheckIgnoreSYS());

                    FilterResults();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        private void ClearUI()
        {
            gridResults.DataContext = null;
            gridSummary.DataContext = null;
            gridExecStats.DataContext = null;
            ClearTextFields();
        }


        /// <summary>
        /// Unlike ClearUI, this keeps the statement and summary grids bound and clears only what
        /// belongs to the selection.
        /// </summary>
        private void ClearTextFields()
        {
            txtStatement.Text = string.Empty;
            txtExecutionPlan.Text = string.Empty;
            txtTKprofString.Text = string.Empty;
            gridExecStats.DataContext = null;
            lblUser.Content = string.Empty;
        }

        private void chkRowInfo_Checked(object sender, RoutedEventArgs e)
        {
            ToggleExecutionPlan();
        }

        private void chkRowInfo_Unchecked(object sender, RoutedEventArgs e)
        {
            ToggleExecutionPlan();
        }

        /// <summary>
        /// A checked box shows ExecutionPlanString and an unchecked box shows
        /// ExecutionPlanStringComplete; with no selection the text box keeps its current text.
        /// </summary>
        private void ToggleExecutionPlan()
        {
            if ((_drSelected != null) && (_SelectedBlock != null) && CheckHideRowInfo())
                txtExecutionPlan.Text = _SelectedBlock.ExecutionPlanString;
            else if ((_drSelected != null) && (_SelectedBlock != null) && (!CheckHideRowInfo()))
                txtExecutionPlan.Text = _SelectedBlock.ExecutionPlanStringComplete;
        }

        private void btnHideOptions_Click(object sender, RoutedEventArgs e)
        {
            // A zero width marks the columns as collapsed; restoring uses the widths stored in the
            // constructor, and the button text flips between < and > with each state.
            if (gridMain.ColumnDefinitions[0].Width == new GridLength(0))
            {
                gridMain.ColumnDefinitions[0].Width = GUIColumnWidths["ColumnReadFile"];
                gridMain.ColumnDefinitions[1].Width = GUIColumnWidths["ColumnOptions"];
                btnHideOptions.Content = "<";
            }
            else
            {
                gridMain.ColumnDefinitions[0].Width = new GridLength(0);
                gridMain.ColumnDefinitions[1].Width = new GridLength(0);
                btnHideOptions.Content = ">";
            }
        }

        private void btnHideSummary_Click(object sender, RoutedEventArgs e)
        {
            // Column 5 holds the summary pane; collapsing sets it to zero and expanding restores
            // the startup width.
            if (gridMain.ColumnDefinitions[5].Width == new GridLength(0))
            {
                gridMain.ColumnDefinitions[5].Width = GUIColumnWidths["ColumnSummary"];
                btnHideSummary.Content = ">";
            }
            else
            {
                gridMain.ColumnDefinitions[5].Width = new GridLength(0);
                btnHideSummary.Content = "<";
            }
        }

        private void btnParseInfo_Click(object sender, RoutedEventArgs e)
        {
            // Same toggle for the first column of the bottom grid.
            if (gridBottom.ColumnDefinitions[0].Width == new GridLength(0))
            {
                gridBottom.ColumnDefinitions[0].Width = GUIColumnWidths["ColumnParseInfo"];
                btnParseInfo.Content = "<";
            }
            else
            {
                gridBottom.ColumnDefinitions[0].Width = new GridLength(0);
                btnParseInfo.Content = ">";
            }
        }
    }
}
