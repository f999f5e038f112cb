/*
 * Tests the sales-contract cancel loader end to end. Each test writes a CancelContracts sheet with
 * helpers inherited from Workspace and runs the loader on it. It then checks the saved status and
 * message cells and the JSON store.
 */
using System.IO;
using System.Linq;
using AlneDex.Entities.Marketplace.Tendering;
using AlneDex.Platform;
using Xunit;

namespace AlneDex.Database.Marketplace.Migration.MasterMigration.Loading.Tests
{
    public class CancelSalesContractLoaderTests : Workspace
    {
        private static readonly object[] Headers = { "UniqueIdentifier", "Company Fiscal ID" };

        /// <summary>
        /// A fresh StringWriter serves as the loader's log, so a test can assert on what the run
        /// wrote.
        /// </summary>
        private static string Process()
        {
            var log = new StringWriter();
            new CancelSalesContractLoader().Process(log, "CancelContracts");
            return log.ToString();
        }

        [Fact]
        public void Process_CancelsTheActiveContractOfThatCompany()
        {
            // This expects SC-0001 to be an Active contract of the company with VAT 502000002. The
            // status goes to column 2 of the saved row.
            WriteWorkbook("CancelContracts", Headers, new object[] { "SC-0001", "502000002" });

            string log = Process();

            Assert.Equal("SUCCESS", SavedCell("CancelContracts", 1, 2));
            Assert.Contains("- Finished!", log);
            SalesContract contract = Store.Load().Contracts.Single(c => c.UniqueIdentifier == "SC-0001");
            Assert.Equal(SalesContractStateEnum.Cancelled, contract.BaseState);
            Assert.Equal("Cancelled via MigrationScripts", contract.ReasonForCancelOrSuspension);
        }

        [Fact]
        public void Process_RefusesUnknownForeignAndInactiveContractsAndRowsWithoutFiscalId()
        {
            // The rows are, in order: a missing contract, a contract of another company, a
            // contract already Cancelled, and a row with no fiscal ID.
            WriteWorkbook("CancelContracts", Headers,
                new object[] { "SC-9999", "502000002" },
                new object[] { "SC-0001", "501000001" },
                new object[] { "SC-0002", "502000002" },
                new object[] { "SC-0001", null });
            string storeBefore = StoreText();

            Process();

            Assert.Equal("Contract does not exist at row 1.", SavedCell("CancelContracts", 1, 3));
            Assert.Equal("The contract provided does not belong to the company with VAT 501000001 on row 2", SavedCell("CancelContracts", 2, 3));
            Assert.Equal("The contract provided is not Active, instead is Cancelled on row 3", SavedCell("CancelContracts", 3, 3));
            // This message names row 5 for the fourth data row, while the messages above use the
            // data row number.
            Assert.Contains("Mandatory [Company Fiscal ID] missing at row 5", SavedCell("CancelContracts", 4, 3));
            Assert.Equal(Enumerable.Repeat("ERROR", 4), Enumerable.Range(1, 4).Select(row => SavedCell("CancelContracts", row, 2)));
            Assert.Equal(storeBefore, File.ReadAllText("Data/store.json"));
        }
    }
}
