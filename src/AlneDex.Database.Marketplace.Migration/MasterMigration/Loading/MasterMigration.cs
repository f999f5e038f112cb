/*
 * Console entry point that asks which worksheet to process and runs the matching loader, logging
 * to the console and a new text file together through CustomTextWriter. The chosen SheetValues
 * member name is passed as the sheet name, so the workbook needs a sheet named Contracts or
 * CancelContracts to match. Errors end the run with a message, the writer is closed, and a key
 * press is awaited before exit.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Fenlalio.CommonLibrary.Common;

namespace AlneDex.Database.Marketplace.Migration.MasterMigration.Loading
{
    class MasterMigration
    {
        static void Main()
        {
            // The log file name carries a UTC timestamp, so each run normally gets its own file.
            TextWriter writer = new CustomTextWriter(new TextWriter[] { Console.Out, CreateWriterInWorkingDirectory(string.Format("MasterMigration Extract Log {0}", DateTime.UtcNow.ToString("yyyy-MM-dd HH.mm.ss"))) });

            writer.WriteLine("Sheets:");
            writer.WriteLine("1 = Import Sales Contracts (Services)");
            writer.WriteLine("2 = Cancel Sales Contracts (Services)");
            writer.WriteLine();
            writer.WriteLine("Insert sheet number:");

            SheetValues selectedSheet;
            string readSelection;


            //While insert is invalid, continue to ask for valid number
            while (true)
            {
                readSelection = Console.ReadLine();
                // TryParse accepts a member name or any number, so IsDefined is also needed to
                // reject numbers that match no member; the retry prompt goes to the console only,
                // not the log.
                if (Enum.TryParse(readSelection, out selectedSheet) && Enum.IsDefined(typeof(SheetValues), selectedSheet))
                {
                    break;
                }
                Console.WriteLine("Enter a valid number.");
            }

            writer.WriteLine();

            try
            {
                // Elapsed time is measured in local time, while the log file name uses UTC.
                DateTime timeStart = DateTime.Now;
                //Switch selected sheet
                switch (selectedSheet)
                {
                    case SheetValues.Contracts:
                        //Processing data from Sales Contract
                        writer.WriteLine(String.Format("#### Begining Sales Contract Loader - {0} \n", Convert.ToString(DateTime.Now)));
                        SalesContractLoader scl = new SalesContractLoader();
                        scl.Process(writer, selectedSheet.ToString());
                        writer.WriteLine(String.Format("#### Finished Sales Contract Loader - {0} \n", Convert.ToString(DateTime.Now)));
                        break;
                    case SheetValues.CancelContracts:
                        //Processing data from Cancel Sales Contract
                        writer.WriteLine(String.Format("#### Begining Cancel Sales Contract - {0} \n", Convert.ToString(DateTime.Now)));
                        CancelSalesContractLoader cscl = new CancelSalesContractLoader();
                        cscl.Process(writer, selectedSheet.ToString());
                        writer.WriteLine(String.Format("#### Finished Cancel Sales Contract - {0} \n", Convert.ToString(DateTime.Now)));
                        break;
                    default:
                        // Reached only if a defined SheetValues member has no case here.
                        throw new Exception("Import selection not found.");
                }
                writer.WriteLine("Total time: {0}", DateTime.Now.Subtract(timeStart));
            }
            catch (Exception ex)
            {
                writer.WriteLine("Import process aborted!");
                writer.WriteLine();

                writer.WriteLine(ex.GetAllMessagesAndStackTrace());
            }
            finally
            {
                // Close flushes and closes the log file; disposing alone would not, since
                // CustomTextWriter only forwards Close.
                if (writer != null)
                    writer.Close();
            }

            Console.ReadKey();
        }

        static TextWriter CreateWriterInWorkingDirectory(string fileName)
        {
            // The directory comes from the LogsDirectory setting and is created if absent.
            string directoryPath = ConfigurationManager.AppSettings["LogsDirectory"];
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            var path = Path.Combine(directoryPath, fileName + ".txt");
            // Both branches yield an empty file: CreateText makes a new one, and StreamWriter with
            // append false truncates an existing one.
            if (!File.Exists(path))
            {
                return File.CreateText(path);
            }
            else
            {
                return new StreamWriter(path, false);
            }
        }
    }
}
