// One day's run of BraraNex: dotnet run --project example -- WORKING.xlsx RESULTS1.csv RESULTS2.csv OUTDIR
using System;
using System.IO;
using System.Data.SqlClient;
using BraraNex;

// Four positional arguments are required; missing ones throw before any file or database is
// touched.
string workingFile = args[0];
string results1 = args[1];
string results2 = args[2];
// Made absolute and created so that every output and the database file sit in one folder.
string outDir = Path.GetFullPath(args[3]);
Directory.CreateDirectory(outDir);

string serverName = "localhost";
// The connection's Database value is this path, so each output folder holds its own database file.
string dbName = Path.Combine(outDir, "Cimah");
string tableName = "Cimah";
string logFile = Path.Combine(outDir, "log.txt");
string unifiedCsv = Path.Combine(outDir, "Unified.csv");
string identityCsv = Path.Combine(outDir, "Identity.csv");
// UTC date as yyyy-MM-dd; inserted rows get the same File_Date, so the Matched and Tanfiz exports
// pick up this run's rows.
string fileDate = DateTime.UtcNow.ToString("yyyy-MM-dd");

// Cimah.sql from the program's directory must create the table before InsertDataToDB writes to it.
using (SqlConnection connection = new SqlConnection("Server=" + serverName + "; Database=" + dbName + "; Integrated Security=true"))
{
    connection.Open();
    using (SqlCommand command = new SqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Cimah.sql")), connection))
    {
        command.ExecuteNonQuery();
    }
}

ExcelSqlDataExchange exchange = new ExcelSqlDataExchange();
exchange.InsertDataToDB(workingFile, unifiedCsv, logFile, serverName, dbName, "", "", tableName, identityCsv);
// Writes every results1 row onto the serial in its fourth field; the next call writes only the
// Matched rows of results2.
exchange.UpdateCimahTable(results1, logFile, serverName, dbName, "", "", tableName);
exchange.UpdateCMATableWithCSVFile2(results2, logFile, serverName, dbName, "", "", tableName);
exchange.ExportTableToExcelNotMatched(tableName, Path.Combine(outDir, "NotMatched.xlsx"), "Not Matched", serverName, dbName, "", "");
exchange.ExportTableToExcelMatched(tableName, Path.Combine(outDir, "Matched.xlsx"), "Matched", serverName, dbName, "", "", fileDate);
exchange.ExportTableToExcelTanfiz(tableName, Path.Combine(outDir, "Tanfiz.xlsx"), "Tanfiz", serverName, dbName, "", "", fileDate);
exchange.ExportTableToExcel(Path.Combine(outDir, "Cimah.xlsx"), "Cimah", serverName, dbName, "", "", "SELECT * FROM " + tableName);

// Only existing files are listed; log.txt, for one, is written only when an error occurs.
foreach (string name in new[] { "Unified.csv", "Identity.csv", "log.txt", "NotMatched.xlsx", "Matched.xlsx", "Tanfiz.xlsx", "Cimah.xlsx" })
{
    if (File.Exists(Path.Combine(outDir, name)))
    {
        Console.WriteLine(Path.Combine(outDir, name));
    }
}
