/*
 * Cancels active sales contracts listed in one worksheet of a configured Excel workbook and writes
 * each row's outcome back into that workbook. Process opens the workbook and has LoadIndexes find
 * the two input columns by header text and place a status and a message column after them. It then
 * walks the data rows: IsDataToImportValid resolves the company by fiscal ID, a lookup transaction
 * loads the contract by unique identifier, ownership and Active state are checked, and a cancel
 * transaction runs. Outcomes are written through WriteErrorExcel or WriteSuccessExcel, which rely
 * on the indexes LoadIndexes set, so LoadIndexes must run first. The annotated workbook is saved
 * under a new timestamped name, leaving the source file as it was.
 */
using Aspose.Cells;
using AlneDex.ContractsManagement.Entities.Tendering.BusinessTransactions;
using AlneDex.Entities.Marketplace.Tendering;
using AlneDex.Services.Community.Contracts.Companies;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.SOA;
using AlneDex.Entities.Marketplace.Company;
using System.Globalization;
using AlneDex.Entities.Marketplace.Crm;
using AlneDex.Entities.Marketplace.Shared;
using Fenlalio.CommonLibrary.Entities;

namespace AlneDex.Database.Marketplace.Migration.MasterMigration.Loading
{
    public class CancelSalesContractLoader
    {
        /// <summary>
        /// Column indexes are static, so they are shared by every instance and hold whatever the
        /// latest LoadIndexes call set; -1 means not yet located.
        /// </summary>
        private static int IDX_UNIQUEIDENTIFIER = -1;
        private static int IDX_FISCAL_ID = -1;
        private static int IDX_IMPORTED = -1;
        private static int IDX_ERROR_MESSAGE = -1;
        /// <summary>
        /// LoadIndexes searches the sheet for these texts to find the input columns; if either is
        /// absent the run stops before any row is read.
        /// </summary>
        private const string UNIQUEIDENTIFIER = "UniqueIdentifier";
        private const string FISCAL_ID = "Company Fiscal ID";
        /// <summary>
        /// Highest column index the row reader covers; after LoadIndexes it equals the message
        /// column, so each row array also holds the status and message from an earlier run.
        /// </summary>
        private int highestColumn = 0;

        public void Process(TextWriter tw, string sheetName)
        {
            var dataLoadStart = DateTime.UtcNow;
            tw.WriteLine("#Processing Cancel Company Services... ");

            // The two settings are joined as plain strings with no separator added, so
            // ExcelFilePath must end with its own separator; the same name is reused as the prefix
            // of the saved copy.
            string excelFileName = Path.Combine(ConfigurationManager.AppSettings["ExcelFilePath"] + ConfigurationManager.AppSettings["ExcelFileName"]);

            var contractsWorkbook = new Workbook(excelFileName);
            var contractsSheet = contractsWorkbook.Worksheets[sheetName];

            // Runs outside the try, so a missing header column throws out of Process before any
            // row is read and no copy of the workbook is saved.
            LoadIndexes(contractsSheet);
            Cell cell = null;
            try
            {
                // Row 0 is treated as the header row; the loop covers rows 1 through MaxRow
                // inclusive.
                for (int i = 1; i < contractsSheet.Cells.MaxRow + 1; i++)
                {
                    try
                    {
                        // Example: UniqueIdentifier in column 0 and Company Fiscal ID in column 3
                        // give highestColumn 5, so six cells per row are read, columns 4 and 5
                        // being status and message.
                        string[] data = new string[highestColumn + 1];

                        // A row counts as empty only if every cell read is null or an empty
                        // string; empty rows are skipped without writing any status.
                        bool emptyRow = true;
                        for (int j = 0; j < data.Length; j++)
                        {
                            cell = contractsSheet.Cells[i, j];
                            string content = cell.Value != null ? cell.Value.ToString() : null;
                            if (!string.IsNullOrEmpty(content))
                            {
                                emptyRow = false;
                            }
                            data[j] = content;
                        }
                        // Rows already marked SUCCESS in the status column are left untouched, so
                        // a sheet that already carries results can be run again and only the other
                        // rows are retried.
                        if (!emptyRow)
                        {
                            //Skip if service was already inserted
                            if (!String.IsNullOrEmpty(data[IDX_IMPORTED]) && data[IDX_IMPORTED] == "SUCCESS")
                            {
                                continue;
                            }

                            CompanyDataContract comp;
                            string errorMessage;
                            // A failed validation marks the row ERROR and moves on; comp is only
                            // non-null when validation succeeded.
                            if (!IsDataToImportValid(data, i, out comp, out errorMessage))
                            {
                                WriteErrorExcel(tw, contractsSheet, i, errorMessage);
                                continue;
                            }


                            SalesContract preContract = null;
                            // PersistLog is static state on BusinessTransaction; the loader sets
                            // it false before this lookup transaction and true again before the
                            // cancel transaction below.
                            BusinessTransaction.PersistLog = false;
                            using (var businessTransactionPreContracts = new BusinessTransaction(typeof(CancelSalesContractLoader).FullName, new ApplicationInfo()
                            {
                                ClientApplicationName = CommonSettings.ApplicationName,
                                ClientApplicationDateTime = DateTime.UtcNow
                            }, new SessionInfo()
                            {
                                ResponsibleUser = CommonSettings.SystemUserCode,
                                LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                                CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name
                            }, new ProcessInfo(), false))
                            {
                                // The lookup runs inside a transaction scope that is disposed
                                // right after; a null result is reported as a missing contract.
                                preContract = SalesContract.Repository.GetByUniqueIdentifier(data[IDX_UNIQUEIDENTIFIER]);
                            }
                            if (preContract == null)
                            {
                                WriteErrorExcel(tw, contractsSheet, i, string.Format("Contract does not exist at row {0}.", i));
                                continue;
                            }

                            // Checks run in this order and the first failure wins: the contract
                            // needs an account, that account's client company code must equal the
                            // code of the company found by fiscal ID, and its state must be
                            // Active.
                            if (preContract.Account == null)
                            {
                                WriteErrorExcel(tw, contractsSheet, i, string.Format("Contract does not belong to anyone at row {0}.", i));
                                continue;
                            }

                            else if (preContract.Account.ClientCompanyCode != comp.Code)
                            {
                                WriteErrorExcel(tw, contractsSheet, i, string.Format("The contract provided does not belong to the company with VAT {0} on row {1}", data[IDX_FISCAL_ID], i));
                                continue;
                            }

                            else if (preContract.BaseState != SalesContractStateEnum.Active)
                            {
                                WriteErrorExcel(tw, contractsSheet, i, string.Format("The contract provided is not Active, instead is {0} on row {1}", preContract.BaseState.ToString(), i));
                                continue;
                            }

                            bool success = false;
                            string response;

                            BusinessTransaction.PersistLog = true;
                            using (CancelSalesContractBusinessTransaction cancelSalesContractBusinessTransaction = new CancelSalesContractBusinessTransaction(typeof(CancelSalesContractLoader).FullName, new ApplicationInfo()
                            {
                                ClientApplicationName = CommonSettings.ApplicationName,
                                ClientApplicationDateTime = DateTime.UtcNow
                            }, new SessionInfo()
                            {
                                ResponsibleUser = CommonSettings.SystemUserCode,
                                LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                                CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name
                            }, new ProcessInfo(), false))
                            {
                                // SuspendOnly false asks for a full cancellation rather than a
                                // suspension, and the same fixed reason text is passed for every
                                // row.
                                cancelSalesContractBusinessTransaction.Input = new CancelSalesContractBusinessTransactionInput();
                                cancelSalesContractBusinessTransaction.Input.SalesContractId = preContract.Id;
                                cancelSalesContractBusinessTransaction.Input.SuspendOnly = false;
                                cancelSalesContractBusinessTransaction.Input.ReasonForCancelOrSuspension = "Cancelled via MigrationScripts";
                                cancelSalesContractBusinessTransaction.Execute();
                                // Success and ErrorMessage are read before the transaction is
                                // disposed at the end of the using block.
                                success = cancelSalesContractBusinessTransaction.Output.Success;
                                response = cancelSalesContractBusinessTransaction.Output.ErrorMessage;
                            }

                            if (success)
                            {
                                // Writes null into the message column, so a message left by an
                                // earlier failed attempt is not kept beside the SUCCESS status.
                                WriteSuccessExcel(contractsSheet, i, null);
                            }
                            else
                            {
                                WriteErrorExcel(tw, contractsSheet, i, response);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception while handling one row is recorded against that row, with
                        // its stack trace, and the loop goes on with the next row.
                        WriteErrorExcel(tw, contractsSheet, i, ex.GetAllMessagesAndStackTrace());
                    }
                }
            }
            catch (Exception ex)
            {
                // Only exceptions escaping the per-row handler reach here, for example one thrown
                // while writing an error into the sheet; later rows are then not processed.
                tw.WriteLine(ex.GetAllMessagesAndStackTrace());
            }
            finally
            {
                // Saves even after a failure, under the input name plus an underscore, a local
                // timestamp and .xlsx; an input named Book.xlsx becomes Book.xlsx_ followed by the
                // timestamp and .xlsx.
                contractsWorkbook.Save(excelFileName + "_" + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss") + ".xlsx");
            }

            tw.WriteLine(string.Format("- Finished! ({0})", DateTime.UtcNow.Subtract(dataLoadStart)));
        }

        private void LoadIndexes(Worksheet contractsSheet)
        {
            // The search area reaches one row and one column past the last data cell; a hit is
            // accepted only if its row is below EndRow, that is, at most MaxDataRow.
            var range = new CellArea() { StartRow = 0, StartColumn = 0, EndRow = contractsSheet.Cells.MaxDataRow + 1, EndColumn = contractsSheet.Cells.MaxDataColumn + 1 };

            // Only the column of the match is used, so the header's row does not affect the index.
            Cell cell = contractsSheet.Cells.FindString(UNIQUEIDENTIFIER, null, range, false);
            if (cell != null && cell.Row < range.EndRow)
            {
                IDX_UNIQUEIDENTIFIER = cell.Column;
                if (IDX_UNIQUEIDENTIFIER > highestColumn)
                {
                    highestColumn = IDX_UNIQUEIDENTIFIER;
                }
            }
            else
            {
                throw new ArgumentException(String.Format("Column Not Found {0}", UNIQUEIDENTIFIER));
            }

            cell = contractsSheet.Cells.FindString(FISCAL_ID, null, range, false);
            if (cell != null && cell.Row < range.EndRow)
            {
                IDX_FISCAL_ID = cell.Column;
                if (IDX_FISCAL_ID > highestColumn)
                {
                    highestColumn = IDX_FISCAL_ID;
                }
            }
            else
            {
                throw new ArgumentException(String.Format("Column Not Found {0}", FISCAL_ID));
            }

            // Status and message columns go directly after the rightmost input column, for example
            // inputs in columns 0 and 3 give status 4 and message 5; whatever already sits there
            // is read as status and overwritten.
            highestColumn++;
            IDX_IMPORTED = highestColumn;
            highestColumn++;
            IDX_ERROR_MESSAGE = highestColumn;
        }

        //Verifies if company exists and is valid
        //returns false if not
        private bool IsDataToImportValid(string[] data, int row, out CompanyDataContract comp, out string errorMessage)
        {
            bool dataValid = true;
            StringBuilder sb = new StringBuilder();
            comp = null;
            errorMessage = null;

            // Both checks run even when the first fails, so the message lists every problem in the
            // row; row + 1 turns the zero-based index into the row number shown in Excel.
            if (String.IsNullOrEmpty(data[IDX_UNIQUEIDENTIFIER]))
            {
                dataValid = false;
                sb.AppendLine(string.Format("Mandatory [{0}] missing at row {1}; ", UNIQUEIDENTIFIER, row + 1));
            }

            if (String.IsNullOrEmpty(data[IDX_FISCAL_ID]))
            {
                dataValid = false;
                sb.AppendLine(string.Format("Mandatory [{0}] missing at row {1}; ", FISCAL_ID, row + 1));
            }
            else
            {
                //Try to get the company with fiscal ID on Services
                CustomListDataContract<CompanyDataContract> compList = null;

                // The company is looked up through the companies service inside its own
                // transaction, created with PersistLog false and passed to the request message.
                BusinessTransaction.PersistLog = false;
                using (BusinessTransaction bt = new BusinessTransaction(typeof(CancelSalesContractLoader).FullName, new ApplicationInfo()
                {
                    ClientApplicationName = CommonSettings.ApplicationName,
                    ClientApplicationDateTime = DateTime.UtcNow
                }, new SessionInfo()
                {
                    ResponsibleUser = CommonSettings.SystemUserCode,
                    LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                    CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name
                }, new ProcessInfo(), false))
                {
                    using (var companiesClient = new CompaniesServiceClient())
                    {
                        var validateRequest = new GetCompanyByVATRequestMessage(bt);
                        validateRequest.VAT = data[IDX_FISCAL_ID];
                        compList = companiesClient.GetCompanyByVAT(validateRequest).QueryResult;
                    }
                }

                // A null or empty result fails validation; when several companies share the fiscal
                // ID, the first one returned is used.
                if (compList == null || compList.Count == 0)
                {
                    dataValid = false;
                    sb.AppendLine(string.Format("The Company with {0} [{1}] does not exist or its not active on row {2}; ", FISCAL_ID, data[IDX_FISCAL_ID], row + 1));
                }
                else
                {
                    comp = compList.First();
                }
            }

            if (!dataValid)
            {
                // Set only on failure, so a valid row leaves errorMessage null; each appended
                // message ends with a line break.
                errorMessage = sb.ToString();
            }

            return dataValid;
        }

        /// <summary>
        /// Logs the message to the run output and marks the row ERROR with the same text in the
        /// message column; both indexes must already be set by LoadIndexes.
        /// </summary>
        private void WriteErrorExcel(TextWriter tw, Worksheet contractsSheet, int rowIndex, string errorMessage)
        {
            tw.WriteLine(errorMessage);
            contractsSheet.Cells[rowIndex, IDX_IMPORTED].Value = "ERROR";
            contractsSheet.Cells[rowIndex, IDX_ERROR_MESSAGE].Value = errorMessage;
        }

        private void WriteSuccessExcel(Worksheet contractsSheet, int rowIndex, string message)
        {
            contractsSheet.Cells[rowIndex, IDX_IMPORTED].Value = "SUCCESS";
            contractsSheet.Cells[rowIndex, IDX_ERROR_MESSAGE].Value = message;
        }

    }
}
