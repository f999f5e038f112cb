using System;
using System.IO;
using System.Linq;
using AlneDex.Platform;
using ClosedXML.Excel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlneDex.Database.Marketplace.Migration.MasterMigration.Loading.Tests
{
    //Each test runs in a new folder, where the program's relative settings (Data/, Logs) and a copy of the seed store land
    public abstract class Workspace : IDisposable
    {
        /// <summary>
        /// The current directory is process-wide. It is restored in Dispose, and tests in the
        /// assembly must not run in parallel.
        /// </summary>
        private readonly string previousDirectory = Directory.GetCurrentDirectory();

        protected Workspace()
        {
            // A new Guid folder per test keeps earlier log files and dated copies from making the
            // Single lookups fail.
            string directory = Path.Combine(Path.GetTempPath(), "MasterMigration.Tests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(directory, "Data"));
            Directory.SetCurrentDirectory(directory);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousDirectory);
        }

        //Writes the configured workbook: one sheet, its first row the headers
        protected static void WriteWorkbook(string sheetName, params object[][] rows)
        {
            using (var workbook = new XLWorkbook())
            {
                IXLWorksheet sheet = workbook.AddWorksheet(sheetName);
                for (int row = 0; row < rows.Length; row++)
                {
                    for (int column = 0; column < rows[row].Length; column++)
                    {
                        // A null value gives an empty cell, which the loaders then report as a
                        // missing mandatory field.
                        sheet.Cell(row + 1, column + 1).Value = XLCellValue.FromObject(rows[row][column]);
                    }
                }
                workbook.SaveAs("Data/MasterMigration.xlsx");
            }
        }

        //The value of a cell (zero-based) in the dated copy that the loader saved
        protected static string SavedCell(string sheetName, int row, int column)
        {
            // Only one Process run per test can leave exactly one dated copy, which Single
            // requires.
            string copy = Directory.GetFiles("Data", "MasterMigration.xlsx_*.xlsx").Single();
            using (var workbook = new XLWorkbook(copy))
            {
                return workbook.Worksheet(sheetName).Cell(row + 1, column + 1).GetString();
            }
        }

        protected static string StoreText()
        {
            // Load makes the store file from the seed when it is missing, so the text read next
            // exists.
            Store.Load();
            return File.ReadAllText("Data/store.json");
        }
    }
}
