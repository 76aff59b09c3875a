/*
 * Moves request records between an Excel sheet, a SQL Server table and CSV side files.
 * InsertDataToDB reads the first worksheet with EPPlus and inserts each data row with a running
 * Serial_Number. It also appends that number beside the row's identity values to one or two CSV
 * files. The two update methods later read a comma-separated file and write match results back
 * onto rows whose Serial_Number equals a field of that file, so they depend on the serials the
 * import assigned. The export methods load a filtered query into a DataTable and save it as a new
 * workbook with ClosedXML.
 */
using System;
using System.IO;
using System.Data.SqlClient;
using OfficeOpenXml;
using System.Data;
using ClosedXML.Excel;

namespace BraraNex
{
    /// <summary>
    /// Holds no state: every method builds its own connection string from its arguments, using
    /// Windows integrated authentication, and opens and disposes its own connection.
    /// </summary>
    public class ExcelSqlDataExchange
    {
        /// <summary>
        /// Imports every non-header row of the workbook's first sheet into TableName, numbering
        /// rows from 1 in Serial_Number. For each row it appends "value,serial" lines to
        /// csvFilePath, and when the row has a usable Unified_Number, also to csvFilePath2. Errors
        /// are written to LogFilePath instead of being thrown.
        /// </summary>
        public void InsertDataToDB(string CimahWorkingFile, string csvFilePath, string LogFilePath, string ServerName, string DB_Name, string DB_UserName, string DB_Password, string TableName , string csvFilePath2)
        {
            string connectionString = "Server=" + ServerName + "; Database=" + DB_Name + "; Integrated Security=true";
            
            // Nothing runs in a transaction. An exception that reaches the outer catch ends the
            // loop, but rows already inserted and CSV lines already appended stay in place.
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    FileInfo excelFile = new FileInfo(CimahWorkingFile);
                    using (ExcelPackage package = new ExcelPackage(excelFile))
                    {               
                        // Only the worksheet at index 0 is read. An empty sheet has a null
                        // Dimension, so the loop bound throws and the outer handler logs it.
                        ExcelWorksheet worksheet = package.Workbook.Worksheets[0];
                        // Serial counter, advanced only for data rows. With the header on row 1
                        // and data on rows 2 to 4, those rows get serials 1, 2 and 3.
                        int count = 1;
                        // EPPlus cells are 1-based, so row 1 is the sheet's first row and columns
                        // 1 to 12 are A to L.
                        for (int row = 1; row <= worksheet.Dimension.End.Row; row++)
                        {
                            // This cast has no fallback. A numeric value in column A throws
                            // InvalidCastException and stops the whole import through the outer
                            // catch.
                            string check_if_title = (string)worksheet.Cells[row, 1].Value;
                            // A row counts as a header when column A holds exactly the header text
                            // of the first column. Any such row, wherever it appears, is skipped
                            // without taking a serial.
                            if (check_if_title == "رقم الطلب")
                            {

                            }
                            else
                            {

                                string Request_Number = check_if_title;                                 //رقم الطلب
                                string Resolution_Number = (string)worksheet.Cells[row, 2].Value;
                                string Identity_Type = (string)worksheet.Cells[row, 3].Value;
                                string Identity_Number;
                                // Text cells cast directly, and empty cells give null. A numeric
                                // cell makes the string cast throw, so the catch reads it as
                                // double. Any other value type throws again from the catch and
                                // ends the import.
                                try
                                {
                                    Identity_Number = (string)worksheet.Cells[row, 4].Value;            //رقم الهوية
                                }
                                catch (Exception)
                                {                                  
                                    // double.ToString uses the current culture and general format,
                                    // so 1234567890 becomes "1234567890". Very large values may
                                    // come out in exponent form.
                                    Identity_Number = ((double)worksheet.Cells[row, 4].Value).ToString();
                                }
                                string Nationality = (string)worksheet.Cells[row, 5].Value;              //الجنسية
                                string Request_Type = (string)worksheet.Cells[row, 6].Value;            //نوع الطلب
                                string Amount;                                                            //المبلغ
                                // Same fallback as Identity_Number. In cultures with a comma
                                // decimal separator, 12.5 becomes "12,5".
                                try
                                {
                                    Amount = (string)worksheet.Cells[row, 7].Value;           //المبلغ
                                }
                                catch (Exception)
                                {
                                    Amount = ((double)worksheet.Cells[row, 7].Value).ToString();
                                }
                                string Previous_Request_Number = (string)worksheet.Cells[row, 8].Value;  //رقم الطلب السابق
                                string Blocking_Status = (string)worksheet.Cells[row, 9].Value;          //حالة الحجز
                                string Time_Of_Sending_The_Request;
                                // Non-text values are cast to DateTime and formatted with the
                                // current culture. A cell holding any other type throws from the
                                // catch.
                                try
                                {
                                    Time_Of_Sending_The_Request = (string)worksheet.Cells[row, 10].Value;           //وقت ارسال الطلب
                                }
                                catch (Exception)
                                {
                                    Time_Of_Sending_The_Request = ((DateTime)worksheet.Cells[row, 10].Value).ToString();
                                }

                                string Name = (string)worksheet.Cells[row, 11].Value;                    //الاسم
                                string Unified_Number;                                                   //رقم الأحكام
                                try
                                {
                                    Unified_Number = (string)worksheet.Cells[row, 12].Value;           //رقم الأحكام
                                }
                                catch (Exception)
                                {
                                    Unified_Number = ((double)worksheet.Cells[row, 12].Value).ToString();              //رقم الأحكام
                                }
                                // Per-row try: a failed insert is logged and the row still gets
                                // its CSV lines and consumes a serial. The table name is spliced
                                // into the SQL text, while all values go in as parameters.
                                try
                                {      
                                // SQL query to insert data into the table           
                
                                string insertQuery = "INSERT INTO " + TableName + " (Serial_Number,Request_Number, Resolution_Number, Identity_Type, Identity_Number,Nationality,Request_Type,Amount,Previous_Request_Number,Blocking_Status,Time_Of_Sending_The_Request,Name,Unified_Number) "
                                                    + "VALUES(@Serial_Number, @Request_Number, @Resolution_Number, @Identity_Type, @Identity_Number, @Nationality, @Request_Type, @Amount, @Previous_Request_Number, @Blocking_Status, @Time_Of_Sending_The_Request, @Name, @Unified_Number)";

                                // Create a SqlCommand object with the SQL query and connection
                                using (SqlCommand command = new SqlCommand(insertQuery, connection))
                                    {
                                        // Every value is bound as a string, including the serial,
                                        // so each column receives text.
                                        command.Parameters.AddWithValue("@Serial_Number", count.ToString());
                                        // Null cells are stored as empty strings rather than NULL.
                                        command.Parameters.AddWithValue("@Request_Number", Request_Number ?? string.Empty);
                                        command.Parameters.AddWithValue("@Resolution_Number", Resolution_Number ?? string.Empty);
                                        command.Parameters.AddWithValue("@Identity_Type", Identity_Type ?? string.Empty);
                                        command.Parameters.AddWithValue("@Identity_Number", Identity_Number ?? string.Empty);
                                        command.Parameters.AddWithValue("@Nationality", Nationality ?? string.Empty);
                                        command.Parameters.AddWithValue("@Request_Type", Request_Type ?? string.Empty);
                                        command.Parameters.AddWithValue("@Amount", Amount ?? string.Empty);
                                        command.Parameters.AddWithValue("@Previous_Request_Number", Previous_Request_Number ?? string.Empty);
                                        command.Parameters.AddWithValue("@Blocking_Status", Blocking_Status ?? string.Empty);
                                        command.Parameters.AddWithValue("@Time_Of_Sending_The_Request", Time_Of_Sending_The_Request ?? string.Empty);
                                        command.Parameters.AddWithValue("@Name", Name ?? string.Empty);
                                        command.Parameters.AddWithValue("@Unified_Number", Unified_Number ?? string.Empty);
                                        // Execute the query
                                        command.ExecuteNonQuery();
                                    }                                   

                                }
                                catch (Exception ex)
                                {                                  
                                    // The log is opened in append mode for each failure, so
                                    // repeated errors add lines rather than overwrite.
                                    using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                                    {
                                        writer.WriteLine("SQL Error: " + ex.Message);
                                    }
                                }
                                
                                // The four-character sentinel "null" can never equal the
                                // two-character prefix taken below, so it reliably marks "no
                                // usable Unified_Number".
                                string check_unified = "null";
                                if (Unified_Number != null)
                                {
                                    try
                                    {
                                        // A value shorter than two characters, including "", makes
                                        // Substring throw. It is then only echoed to the console,
                                        // and the row falls to the identity-only branch.
                                        check_unified = Unified_Number.Substring(0, 2);
                                    }
                                    catch
                                    {
                                        Console.WriteLine("Unified_Number--------:" + Unified_Number);
                                    }
                                }
                                string check_Identity_Number = "0";
                                // A null identity is replaced with the literal text
                                // "Identity_Number", and that text is what reaches the CSV. An
                                // empty identity makes Substring(0, 1) throw outside any local
                                // catch, which ends the import.
                                if (Identity_Number == null)
                                {
                                    Identity_Number = "Identity_Number";
                                }
                                else { check_Identity_Number = Identity_Number.Substring(0, 1); }
                                // With a Unified_Number, csvFilePath gets "unified,serial" and
                                // csvFilePath2 gets "identity,serial". Otherwise only csvFilePath
                                // gets "identity,serial". Every data row therefore adds exactly
                                // one line to csvFilePath.
                                if (check_unified != "null")
                                {
                                    // Both CSV files are opened in append mode per line and never
                                    // truncated here, so earlier runs' lines remain. Values are
                                    // written unquoted, so a comma inside a value shifts the
                                    // columns.
                                    using (StreamWriter writer = new StreamWriter(csvFilePath, true))
                                    {
                                        writer.WriteLine(Unified_Number + "," + count.ToString());
                                    }
                                    using (StreamWriter writer = new StreamWriter(csvFilePath2, true))
                                    {
                                        writer.WriteLine(Identity_Number + "," + count.ToString());
                                    }
                                }
                                else
                                {
                                    using (StreamWriter writer = new StreamWriter(csvFilePath, true))
                                    {
                                        writer.WriteLine(Identity_Number + "," + count.ToString());
                                    }
                                }
                                count++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the message with the line of the innermost stack frame. That frame may sit
                // inside library code, and without symbol files GetFileLineNumber returns 0.
                using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                {
                    var st = new System.Diagnostics.StackTrace(ex, true);
                    var frame = st.GetFrame(0);
                    var line = frame.GetFileLineNumber();
                    writer.WriteLine("Error: " + ex.Message + "  [ Error line number : " + line + " ]");
                }

            }
        }

        /// <summary>
        /// Writes match results from a CSV back onto TableName for every data line, whatever its
        /// status. The first line is skipped as a header; an empty file makes ReadLine return null
        /// and the Split throws into the outer catch.
        /// </summary>
        public void UpdateCimahTable(string csvFilePath, string LogFilePath, string ServerName, string DB_Name, string DB_UserName, string DB_Password, string TableName)
        {
            string connectionString = "Server=" + ServerName + "; Database=" + DB_Name + "; Integrated Security=true";

            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                                        
                    using (StreamReader reader = new StreamReader(csvFilePath))
                    {
                        // Read the header row (optional)
                        string[] headers = reader.ReadLine().Split(',');

                        // Lines are split on plain commas with no quote handling. A line with
                        // fewer than five fields throws here, outside the per-row try, so it stops
                        // all remaining updates.
                        while (!reader.EndOfStream)
                        {
                            string[] values = reader.ReadLine().Split(',');
                            
                            // Fields 1 to 4 map to ID_No, Customer_Ref_No, Notes and Final_Status.
                            // The line "a,123,R9,42,Matched" sets ID_No=123, Customer_Ref_No=R9,
                            // Notes=42 and Final_Status=Matched.
                            string ID_No = values[1];
                            string Final_Status = values[4];
                            string Customer_Ref_No = values[2];
                            string Notes = values[3];
                            try
                            {
                                // The row is located by Serial_Number equal to the same fourth
                                // field that is stored into Notes. In the example above it updates
                                // the row with serial 42; a value matching no serial updates
                                // nothing and raises no error.
                                string updateQuery = "UPDATE " + TableName + " SET ID_No=@ID_No,Customer_Ref_No=@Customer_Ref_No,Notes=@Notes,Final_Status=@Final_Status WHERE Serial_Number=@Notes;";
                                using (SqlCommand command = new SqlCommand(updateQuery, connection))
                                {                                    
                                    command.Parameters.AddWithValue("@ID_No", ID_No);
                                    command.Parameters.AddWithValue("@Customer_Ref_No", Customer_Ref_No);
                                    command.Parameters.AddWithValue("@Notes", Notes);
                                    command.Parameters.AddWithValue("@Final_Status", Final_Status);
                                    command.ExecuteNonQuery();
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed update is logged and the loop moves on to the next
                                // line.
                                using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                                {
                                    writer.WriteLine(" SQL Error: " + ex.Message);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Same outer logging as the import: line number from the innermost frame, 0
                // without symbols.
                using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                {
                    var st = new System.Diagnostics.StackTrace(ex, true);
                    var frame = st.GetFrame(0);
                    var line = frame.GetFileLineNumber();
                    writer.WriteLine("Error: " + ex.Message + "  [ Error line number : " + line + " ]");
                }

            }
        }

        /// <summary>
        /// Same file layout and serial lookup as UpdateCimahTable, but it writes back only lines
        /// whose status is Matched.
        /// </summary>
        public void UpdateCMATableWithCSVFile2(string csvFilePath, string LogFilePath, string ServerName, string DB_Name, string DB_UserName, string DB_Password, string TableName)
        {
            string connectionString = "Server=" + ServerName + "; Database=" + DB_Name + "; Integrated Security=true";

            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    using (StreamReader reader = new StreamReader(csvFilePath))
                    {
                        // Read the header row (optional)
                        string[] headers = reader.ReadLine().Split(',');

                        while (!reader.EndOfStream)
                        {
                            string[] values = reader.ReadLine().Split(',');

                            string ID_No = values[1];
                            string Final_Status = values[4];
                            string Customer_Ref_No = values[2];
                            string Notes = values[3];
                            try
                            {
                                // The comparison is exact and case-sensitive, so "matched" or
                                // "Matched " with a trailing space is skipped silently, leaving
                                // that row unchanged.
                                if (Final_Status == "Matched")
                                {
                                    string updateQuery = "UPDATE " + TableName + " SET ID_No=@ID_No,Customer_Ref_No=@Customer_Ref_No,Notes=@Notes,Final_Status=@Final_Status WHERE Serial_Number=@Notes;";
                                    using (SqlCommand command = new SqlCommand(updateQuery, connection))
                                    {
                                        command.Parameters.AddWithValue("@ID_No", ID_No);
                                        command.Parameters.AddWithValue("@Customer_Ref_No", Customer_Ref_No);
                                        command.Parameters.AddWithValue("@Notes", Notes);
                                        command.Parameters.AddWithValue("@Final_Status", Final_Status);
                                        command.ExecuteNonQuery();
                                    }
                                }                                
                            }
                            catch (Exception ex)
                            {
                                using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                                {
                                    writer.WriteLine(" SQL Error: " + ex.Message);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                {
                    var st = new System.Diagnostics.StackTrace(ex, true);
                    var frame = st.GetFrame(0);
                    var line = frame.GetFileLineNumber();
                    writer.WriteLine("Error: " + ex.Message + "  [ Error line number : " + line + " ]");
                }

            }
        }

        /// <summary>
        /// Exports every row whose Final_Status is Not Matched to a new workbook. Unlike the import
        /// and update methods, it lets exceptions reach the caller.
        /// </summary>
        public void ExportTableToExcelNotMatched(string tableName, string excelFilePath, string sheetName, string ServerName, string DB_Name, string DB_UserName, string DB_Password)
        {
            // Retrieve data from SQL Server
            DataTable dataTable = GetDataTableFromSqlNotMatched(tableName, ServerName, DB_Name, DB_UserName, DB_Password);

            // Write data to Excel
            WriteDataTableToExcel(dataTable, excelFilePath, sheetName);
        }
        /// <summary>
        /// This selection omits Resolution_Number and has no File_Date filter, so it returns Not
        /// Matched rows from all dates.
        /// </summary>
        private DataTable GetDataTableFromSqlNotMatched(string tableName, string ServerName, string DB_Name, string DB_UserName, string DB_Password)
        {
            string connectionString = "Server=" + ServerName + "; Database=" + DB_Name + "; Integrated Security=true";
            DataTable dataTable = new DataTable();

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // Column order in the SELECT becomes the column order of the DataTable and
                // therefore of the sheet.
                string query = "SELECT " +
                                "[Request_Number]," +
                                "[Identity_Type]," +
                                "[Identity_Number]," +
                                "[Nationality]," +
                                "[Request_Type]," +
                                "[Amount]," +
                                "[Previous_Request_Number]," +
                                "[Blocking_Status]," +
                                "[Time_Of_Sending_The_Request]," +
                                "[Name]," +
                                "[Unified_Number]," +
                                "[ID_No]," +
                                "[Customer_Ref_No]," +
                                "[Notes]," +
                                "[Final_Status] " +
                                "FROM " + tableName +
                                " WHERE Final_Status='Not Matched';";

                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                    {
                        // Fill opens no connection of its own here, since the connection is
                        // already open. It adds one DataTable column per selected column, named as
                        // in the SELECT.
                        adapter.Fill(dataTable);
                    }
                }
            }

            return dataTable;
        }
        /// <summary>
        /// Shared by all exports: builds a fresh one-sheet workbook and saves it. An existing file
        /// at excelFilePath is replaced, not appended to.
        /// </summary>
        private void WriteDataTableToExcel(DataTable dataTable, string excelFilePath, string sheetName)
        {
            using (XLWorkbook workbook = new XLWorkbook())
            {
                // Excel's sheet-name rules apply here, such as the 31-character limit, and a name
                // that breaks them makes ClosedXML throw.
                var worksheet = workbook.Worksheets.Add(sheetName);
                // InsertTable writes the column names as a header in row 1 and the data from row
                // 2. An empty result still produces a table with just the header row.
                worksheet.Cell(1, 1).InsertTable(dataTable);
                workbook.SaveAs(excelFilePath);
            }
        }



        /// <summary>
        /// Exports Matched rows for one File_Date to a new workbook; exceptions propagate to the
        /// caller.
        /// </summary>
        public void ExportTableToExcelMatched(string tableName, string excelFilePath, string sheetName, string ServerName, string DB_Name, string DB_UserName, string DB_Password,string File_Date)
        {        
            // Retrieve data from SQL Server
            DataTable dataTable = GetDataTableFromSqlMatched(tableName, ServerName, DB_Name, DB_UserName, DB_Password,File_Date);
            WriteDataTableToExcel(dataTable, excelFilePath, sheetName);
        }
        private DataTable GetDataTableFromSqlMatched(string tableName, string ServerName, string DB_Name, string DB_UserName, string DB_Password,string File_Date)
        {
            string connectionString = "Server=" + ServerName + "; Database=" + DB_Name + "; Integrated Security=true";
            DataTable dataTable = new DataTable();

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // Unlike the Not Matched query, this one includes Resolution_Number and filters by
                // date.
                string query = "SELECT [Request_Number],[Resolution_Number],[Identity_Type],[Identity_Number],[Nationality],[Request_Type],[Amount],[Previous_Request_Number],[Blocking_Status],[Time_Of_Sending_The_Request],[Name],[Unified_Number],[ID_No],[Customer_Ref_No],[Notes],[Final_Status] FROM " + tableName + " WHERE Final_Status='Matched' AND File_Date=@File_Date;";

                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    // A null date is sent as an empty string, so it still filters rather than
                    // being dropped.
                    command.Parameters.AddWithValue("@File_Date", File_Date ?? string.Empty);
                    using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                    {
                        adapter.Fill(dataTable);
                    }
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Exports rows of one File_Date whose Request_Type equals a fixed literal, regardless of
        /// Final_Status.
        /// </summary>
        public void ExportTableToExcelTanfiz(string tableName, string excelFilePath, string sheetName, string ServerName, string DB_Name, string DB_UserName, string DB_Password, string File_Date)
        {
            // Retrieve data from SQL Server
            DataTable dataTable = GetDataTableFromSqlTanfiz(tableName, ServerName, DB_Name, DB_UserName, DB_Password,File_Date);
            WriteDataTableToExcel(dataTable, excelFilePath, sheetName);
        }
        private DataTable GetDataTableFromSqlTanfiz(string tableName, string ServerName, string DB_Name, string DB_UserName, string DB_Password, string File_Date)
        {
            string connectionString = "Server=" + ServerName + "; Database=" + DB_Name + "; Integrated Security=true";
            DataTable dataTable = new DataTable();

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // The table name is wrapped in brackets here, so a schema-qualified name such as
                // dbo.T would be read as one identifier.
                string query = "SELECT " +
                                "[Request_Number]," +
                                 "[Resolution_Number]," +
                                "[Identity_Type]," +
                                "[Identity_Number]," +
                                "[Nationality]," +
                                "[Request_Type]," +
                                "[Amount]," +
                                "[Previous_Request_Number]," +
                                "[Blocking_Status]," +
                                "[Time_Of_Sending_The_Request]," +
                                "[Name]," +
                                "[Unified_Number]," +
                                "[ID_No]," +
                                "[Customer_Ref_No]," +
                                "[Notes]," +
                                "[Final_Status] " +       
                                "FROM "+ "[" + tableName + "] where Request_Type='تنفيذ' AND File_Date=@File_Date;";
          
                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    // As in the Matched export, a null date is sent as an empty string.
                    command.Parameters.AddWithValue("@File_Date", File_Date ?? string.Empty);
                    using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                    {
                        adapter.Fill(dataTable);
                    }
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Exports the result of whatever SQL text the caller passes, to a new workbook.
        /// </summary>
        public void ExportTableToExcel(string excelFilePath, string sheetName, string ServerName, string DB_Name, string DB_UserName, string DB_Password, string Sql_Query)
        {
            // Retrieve data from SQL Server
            DataTable dataTable = GetDataTableFromSql(ServerName, DB_Name, DB_UserName, DB_Password, Sql_Query);
            WriteDataTableToExcel(dataTable, excelFilePath, sheetName);
        }
        private DataTable GetDataTableFromSql(string ServerName, string DB_Name, string DB_UserName, string DB_Password, string Sql_Query)
        {
            string connectionString = "Server="+ServerName+"; Database="+DB_Name+"; Integrated Security=True;";
            DataTable dataTable = new DataTable();

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // A null query becomes an empty command text, which ADO.NET rejects when Fill
                // tries to run it.
                string query = Sql_Query ?? "";

                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                    {
                        // Only the first result set of the query is loaded into the table.
                        adapter.Fill(dataTable);
                    }
                }
            }

            return dataTable;
        }
    }
}
