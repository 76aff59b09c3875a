/*
 * Each test builds its own throwaway database from Cimah.sql in a fresh temp folder and drives
 * ExcelSqlDataExchange in the daily order: insert a working file, apply results files, then
 * export. The helpers build the inputs: an EPPlus working workbook and a comma-separated results
 * file. Outcomes are read back as one SQL column or expression ordered by Serial_Number, as the
 * written CSV lines, as the log text, or as the Request_Number column of an exported workbook read
 * with ClosedXML. Dispose deletes the folder, so no test sees another's rows or files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using BraraNex;
using ClosedXML.Excel;
using OfficeOpenXml;
using Xunit;

namespace BraraNex.Tests
{
    public class ExcelSqlDataExchangeTests : IDisposable
    {
        private const string Server = "localhost";
        private const string Table = "Cimah";
        private readonly string folder;
        private readonly string db;
        private readonly string connectionString;
        private readonly string log;
        private readonly string unifiedCsv;
        private readonly string identityCsv;
        /// <summary>
        /// Same UTC yyyy-MM-dd text that InsertDataToDB stores in File_Date, so date-filtered
        /// exports given this value pick up rows inserted during the test.
        /// </summary>
        private readonly string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        private readonly ExcelSqlDataExchange exchange = new ExcelSqlDataExchange();

        public ExcelSqlDataExchangeTests()
        {
            // The "N" format gives 32 hex digits without dashes, so every test instance gets its
            // own folder and database.
            folder = Path.Combine(Path.GetTempPath(), "BraraNex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Kept without an extension; the connection opens the file db + ".db".
            db = Path.Combine(folder, "Cimah");
            connectionString = "Server=" + Server + "; Database=" + db + "; Integrated Security=true";
            log = Path.Combine(folder, "log.txt");
            unifiedCsv = Path.Combine(folder, "Unified.csv");
            identityCsv = Path.Combine(folder, "Identity.csv");
            // The table must exist before any exchange call; Cimah.sql is read from the test
            // output directory.
            Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Cimah.sql")));
        }

        public void Dispose()
        {
            // The recursive delete also removes the database file, the log, both CSVs and every
            // workbook a test wrote.
            Directory.Delete(folder, true);
        }

        // A working file: the title row, then a request a row in the twelve columns that InsertDataToDB reads.
        private string WorkingFile(params object[][] rows)
        {
            // Every call writes the same working.xlsx, replacing the previous one.
            string path = Path.Combine(folder, "working.xlsx");
            using (ExcelPackage package = new ExcelPackage())
            {
                ExcelWorksheet sheet = package.Workbook.Worksheets.Add("Sheet1");
                // Only A1 of the title row is filled; InsertDataToDB skips the first row, so data
                // starts at row 2 and gets serial 1.
                sheet.Cells[1, 1].Value = "رقم الطلب";
                for (int row = 0; row < rows.Length; row++)
                {
                    for (int column = 0; column < rows[row].Length; column++)
                    {
                        sheet.Cells[row + 2, column + 1].Value = rows[row][column];
                        if (rows[row][column] is DateTime)
                        {
                            // Gives DateTime values a date format so they are saved as date cells,
                            // which the date-storage test then reads back as text.
                            sheet.Cells[row + 2, column + 1].Style.Numberformat.Format = "m/d/yy h:mm";
                        }
                    }
                }
                package.SaveAs(new FileInfo(path));
            }
            return path;
        }

        /// <summary>
        /// Twelve cells in working-file order: request number first, identity number at index 3,
        /// request type at 5 and unified number last; a null unified number leaves that cell empty.
        /// </summary>
        private static object[] Request(string requestNumber, string identityNumber, string requestType, object unifiedNumber)
        {
            return new object[] { requestNumber, "RES", "هوية وطنية", identityNumber, "سعودي", requestType, "100", "", "محجوز", "2026-12-09 10:00", "محمد", unifiedNumber };
        }

        private void Insert(params object[][] rows)
        {
            exchange.InsertDataToDB(WorkingFile(rows), unifiedCsv, log, Server, db, "", "", Table, identityCsv);
        }

        private string Results(params string[] lines)
        {
            string path = Path.Combine(folder, "results.csv");
            // The fourth field, Notes, also names the Serial_Number the row is written to; fields
            // are split on commas, so values must not contain one.
            File.WriteAllText(path, "Number,ID_No,Customer_Ref_No,Notes,Final_Status\n" + string.Join("\n", lines) + "\n");
            return path;
        }

        private void Execute(string sql)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        private List<string> Query(string column)
        {
            DataTable table = new DataTable();
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // Ordering by Serial_Number keeps results in insert order; column may be any SQL
                // expression, such as a || concatenation.
                using (SqlCommand command = new SqlCommand("SELECT " + column + " FROM Cimah ORDER BY Serial_Number", connection))
                {
                    using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                    {
                        adapter.Fill(table);
                    }
                }
            }
            // Convert.ToString turns DBNull into an empty string.
            return table.Rows.Cast<DataRow>().Select(row => Convert.ToString(row[0])).ToList();
        }

        private static List<string> ExportedRequests(string path)
        {
            using (XLWorkbook workbook = new XLWorkbook(path))
            {
                return workbook.Worksheet(1).Tables.First().DataRange.Rows().Select(row => row.Field("Request_Number").GetString()).ToList();
            }
        }

        [Fact]
        public void InsertDataToDB_SkipsTheTitleRowNumbersFromOneAndSplitsTheCsvFiles()
        {
            Insert(Request("REQ-1", "1011111111", "تنفيذ", "UN-1"), Request("REQ-2", "2022222222", "حجز", null));

            // REQ-2 reads "2|REQ-2|" rather than an empty string, so an empty unified cell is
            // stored as empty text, not NULL; a NULL would make the whole concatenation NULL.
            Assert.Equal(new[] { "1|REQ-1|UN-1", "2|REQ-2|" }, Query("Serial_Number || '|' || Request_Number || '|' || Unified_Number"));
            Assert.Equal(new[] { today, today }, Query("File_Date"));
            // REQ-1 has a unified number, so Unified.csv gets UN-1 and its identity number goes to
            // Identity.csv; REQ-2 has none, so its identity number takes its place in Unified.csv.
            // Each line is value,serial.
            Assert.Equal(new[] { "UN-1,1", "2022222222,2" }, File.ReadAllLines(unifiedCsv));
            Assert.Equal(new[] { "1011111111,1" }, File.ReadAllLines(identityCsv));
            // A run without errors creates no log file.
            Assert.False(File.Exists(log));
        }

        [Fact]
        public void InsertDataToDB_StoresNumberAndDateCellsAsText()
        {
            DateTime sent = new DateTime(2026, 12, 9, 10, 30, 0);
            // Numbers arrive as double cells and the sending time as a date cell.
            Insert(new object[] { "REQ-1", "RES", "هوية وطنية", 1012345678d, "سعودي", "تنفيذ", 2500d, "", "محجوز", sent, "محمد", 784512d });

            // Doubles come back without a decimal part, for example 2500d as "2500", and the date
            // as DateTime.ToString() in the current culture rather than in the cell's format.
            Assert.Equal(new[] { "1012345678|2500|" + sent.ToString() + "|784512" }, Query("Identity_Number || '|' || Amount || '|' || Time_Of_Sending_The_Request || '|' || Unified_Number"));
            Assert.Equal(new[] { "784512,1" }, File.ReadAllLines(unifiedCsv));
            Assert.Equal(new[] { "1012345678,1" }, File.ReadAllLines(identityCsv));
        }

        [Fact]
        public void InsertDataToDB_IntoAMissingTableLogsSqlErrorAndStillWritesTheCsv()
        {
            // There is no table named Missing, so the insert fails.
            exchange.InsertDataToDB(WorkingFile(Request("REQ-1", "1011111111", "تنفيذ", null)), unifiedCsv, log, Server, db, "", "", "Missing", identityCsv);

            Assert.StartsWith("SQL Error:", File.ReadAllText(log));
            // The failure is logged, not thrown, and Unified.csv is still written.
            Assert.Equal(new[] { "1011111111,1" }, File.ReadAllLines(unifiedCsv));
        }

        [Fact]
        public void UpdateCimahTable_WritesEveryResultRowOnItsSerialNumber()
        {
            Insert(Request("REQ-1", "1011111111", "تنفيذ", null), Request("REQ-2", "2022222222", "حجز", null));

            // The rows are given out of order; each one lands on the serial in its fourth field,
            // not on its position in the file.
            exchange.UpdateCimahTable(Results("x,ID-2,CR-2,2,Not Matched", "x,ID-1,CR-1,1,Matched"), log, Server, db, "", "", Table);

            Assert.Equal(new[] { "ID-1|CR-1|1|Matched", "ID-2|CR-2|2|Not Matched" }, Query("ID_No || '|' || Customer_Ref_No || '|' || Notes || '|' || Final_Status"));
        }

        [Fact]
        public void UpdateCimahTable_LogsErrorForARowOfFewerThanFiveFields()
        {
            Insert(Request("REQ-1", "1011111111", "تنفيذ", null));

            // Three fields are too few, and the error is logged instead of thrown.
            exchange.UpdateCimahTable(Results("x,ID-1,CR-1"), log, Server, db, "", "", Table);

            Assert.StartsWith("Error:", File.ReadAllText(log));
        }

        [Fact]
        public void UpdateCMATableWithCSVFile2_WritesOnlyMatchedRows()
        {
            Insert(Request("REQ-1", "1011111111", "تنفيذ", null), Request("REQ-2", "2022222222", "حجز", null));

            exchange.UpdateCMATableWithCSVFile2(Results("x,ID-1,CR-1,1,Matched", "x,ID-2,CR-2,2,Not Matched"), log, Server, db, "", "", Table);

            // The Not Matched row is skipped, so ID_No and Final_Status stay NULL; IFNULL makes
            // that row read "|".
            Assert.Equal(new[] { "ID-1|Matched", "|" }, Query("IFNULL(ID_No, '') || '|' || IFNULL(Final_Status, '')"));
        }

        // REQ-1 matched today, REQ-2 matched today (not تنفيذ), REQ-3 not matched, REQ-4 matched an earlier day.
        private void InsertExportRows()
        {
            Insert(Request("REQ-1", "1011111111", "تنفيذ", null), Request("REQ-2", "2022222222", "حجز", null), Request("REQ-3", "3033333333", "تنفيذ", null), Request("REQ-4", "4044444444", "تنفيذ", null));
            exchange.UpdateCimahTable(Results("x,ID-1,CR-1,1,Matched", "x,ID-2,CR-2,2,Matched", "x,ID-3,CR-3,3,Not Matched", "x,ID-4,CR-4,4,Matched"), log, Server, db, "", "", Table);
            // REQ-4 stays Matched but moves to an older File_Date, so exports filtered by today
            // must leave it out.
            Execute("UPDATE Cimah SET File_Date='2000-01-01' WHERE Serial_Number=4");
        }

        [Fact]
        public void ExportTableToExcelNotMatched_ExportsTheNotMatchedRows()
        {
            InsertExportRows();
            string path = Path.Combine(folder, "NotMatched.xlsx");

            exchange.ExportTableToExcelNotMatched(Table, path, "Not Matched", Server, db, "", "");

            // NotMatched takes no date, so its filter is Final_Status alone.
            Assert.Equal(new[] { "REQ-3" }, ExportedRequests(path));
        }

        [Fact]
        public void ExportTableToExcelMatched_ExportsTheRowsMatchedOnTheDate()
        {
            InsertExportRows();
            string path = Path.Combine(folder, "Matched.xlsx");

            exchange.ExportTableToExcelMatched(Table, path, "Matched", Server, db, "", "", today);

            // REQ-4 is Matched but carries the older date, so only REQ-1 and REQ-2 qualify.
            Assert.Equal(new[] { "REQ-1", "REQ-2" }, ExportedRequests(path));
        }

        [Fact]
        public void ExportTableToExcelTanfiz_ExportsTheTanfizRequestsOfTheDate()
        {
            InsertExportRows();
            string path = Path.Combine(folder, "Tanfiz.xlsx");

            exchange.ExportTableToExcelTanfiz(Table, path, "Tanfiz", Server, db, "", "", today);

            // Final_Status plays no part here: REQ-3 is Not Matched but تنفيذ and of today, REQ-2
            // is حجز and REQ-4 is from an earlier day.
            Assert.Equal(new[] { "REQ-1", "REQ-3" }, ExportedRequests(path));
        }

        [Fact]
        public void ExportTableToExcel_ExportsTheRowsOfTheQuery()
        {
            InsertExportRows();
            string path = Path.Combine(folder, "Cimah.xlsx");

            // The query runs as given, so Serial_Number > 2 selects REQ-3 and REQ-4.
            exchange.ExportTableToExcel(path, "Cimah", Server, db, "", "", "SELECT * FROM Cimah WHERE Serial_Number > 2");

            Assert.Equal(new[] { "REQ-3", "REQ-4" }, ExportedRequests(path));
        }
    }
}
