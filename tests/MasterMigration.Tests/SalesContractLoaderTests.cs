/*
 * Tests SalesContractLoader end to end. Each test writes a one-sheet workbook of headers and
 * contract rows, runs the loader on the "Contracts" sheet with a captured log, then reads the
 * status and error cells of the dated copy the loader saved and inspects the store. Row varies
 * only the reference, start date, fiscal ID, offer and payment options; end date, quantity 2,
 * renewable flag and 10% discount stay fixed.
 */
using System.IO;
using System.Linq;
using AlneDex.Platform;
using Xunit;

namespace AlneDex.Database.Marketplace.Migration.MasterMigration.Loading.Tests
{
    public class SalesContractLoaderTests : Workspace
    {
        /// <summary>
        /// These are zero-based columns of the saved copy. IMPORTED, index 14, is the first column
        /// past the 14 headers; the loader writes SUCCESS or ERROR there, and Row's imported
        /// argument lands there too. The error text sits one column to its right.
        /// </summary>
        private const int IMPORTED = 14;
        private const int ERROR_MESSAGE = 15;

        private static readonly object[] Headers = { "Reference", "Contract Start", "Contract End", "Quantity", "Fiscal ID", "Offer Reference", "SIBS ID", "Account Number",
            "Payment Term", "Payment Periodicity", "Payment Method", "Payment Conditions", "Renewable Contract?", "% Discount" };

        /// <summary>
        /// Builds 15 cells: the 14 header columns plus the status cell. A row given imported
        /// "SUCCESS" therefore starts out already marked as imported.
        /// </summary>
        private static object[] Row(string reference, string start, string fiscalId, string offerReference, string paymentTerm = null, string paymentMethod = null, string imported = null)
        {
            return new object[] { reference, start, "2027-12-31", 2, fiscalId, offerReference, null, null, paymentTerm, null, paymentMethod, null, 1, 10, imported };
        }

        private static string Process()
        {
            // Collects the loader's log so tests can search it for text such as "- Finished!".
            var log = new StringWriter();
            new SalesContractLoader().Process(log, "Contracts");
            return log.ToString();
        }

        [Fact]
        public void Process_ImportsAPlainOfferWithItsAccountValueAndProvisioning()
        {
            WriteWorkbook("Contracts", Headers, Row("ACME-1", "2027-01-01", "501000001", "OFF-WEB"));

            string log = Process();

            Assert.Equal("SUCCESS", SavedCell("Contracts", 1, IMPORTED));
            Assert.Contains("- Finished!", log);
            StoreData store = Store.Load();
            var contract = store.Contracts.Single(c => c.Reference == "ACME-1");
            // Quantity 2 and the 10% discount give the factors 2 and 0.9, so the value is 15.50 *
            // 2 * 0.9 = 27.90.
            Assert.Equal((10.00m + 5.50m) * 2 * 0.9m, contract.ContractValue);
            Assert.Equal(2027, contract.StartDate.Year);
            var account = store.Accounts.Single(a => a.ClientCompanyCode == "ACME");
            Assert.Equal(("PM-SDD", "PT-READY"), (account.PaymentMethod, account.PaymentTerm));
            Assert.Equal("ACME", contract.Account.ClientCompanyCode);
            var provisioned = store.ProvisionedItems.Single().ServiceItems.Single();
            Assert.Equal(("OFF-WEB", 2), (provisioned.OfferReference, provisioned.Quantity));
        }

        [Fact]
        public void Process_ImportsAPackByItsItemsMappingsWithTheNamedPaymentOptions()
        {
            WriteWorkbook("Contracts", Headers,
                Row("ACME-PACK", "2027-01-01", "501000001", "OFF-PACK", "PT-30DAYS", "PM-TRANSFER"),
                Row("ACME-2", "2027-01-01", "501000001", "OFF-WEB"),
                Row("PROVIDER-1", "2027-01-01", "500000000", "OFF-WEB", paymentMethod: "PM-UNKNOWN"));

            string log = Process();

            Assert.Equal("SUCCESS", SavedCell("Contracts", 1, IMPORTED));
            var account = Store.Load().Accounts.Single(a => a.ClientCompanyCode == "ACME");
            Assert.Equal(("PM-TRANSFER", "PT-30DAYS"), (account.PaymentMethod, account.PaymentTerm));
            //The buyer account of the first row is taken again, not created
            Assert.Equal("SUCCESS", SavedCell("Contracts", 2, IMPORTED));
            // The third row fails on its unknown payment method, and the log names the company by
            // its VAT.
            Assert.Equal("ERROR", SavedCell("Contracts", 3, IMPORTED));
            Assert.Contains("Invalid payment method for company with VAT 500000000", log);
        }

        [Fact]
        public void Process_MarksInvalidRowsWithTheirErrorsAndStoresNothingForThem()
        {
            WriteWorkbook("Contracts", Headers,
                Row("R1", "2027-01-01", "599999999", "OFF-WEB"),
                Row("R2", "2027-01-01", "503000003", "OFF-WEB"),
                Row("R3", "2027-01-01", "501000001", "OFF-NONE"),
                Row("R4", null, "501000001", "OFF-WEB"),
                Row("R5", "2027-01-01", "501000001", "OFF-WEB", imported: "SUCCESS"));
            // StoreText loads the store before reading the file, so there is a snapshot to compare
            // against at the end.
            string storeBefore = StoreText();

            string log = Process();

            // SavedCell counts data rows from zero, while the messages count sheet rows including
            // the header. Data row 1 is therefore reported as row 2.
            Assert.Contains("The Company with Fiscal ID [599999999] does not exist or its not active on row 2", SavedCell("Contracts", 1, ERROR_MESSAGE));
            Assert.Contains("Fiscal ID [503000003] has more than one company on Next Platform at row 3", SavedCell("Contracts", 2, ERROR_MESSAGE));
            Assert.Contains("Invalid offer [OFF-NONE] at row 4", SavedCell("Contracts", 3, ERROR_MESSAGE));
            Assert.Contains("Mandatory [Contract Start] missing at row 5", SavedCell("Contracts", 4, ERROR_MESSAGE));
            // R5 was already marked SUCCESS, so it keeps that status and gets no error text.
            Assert.Equal(new[] { "ERROR", "ERROR", "ERROR", "ERROR", "SUCCESS" }, Enumerable.Range(1, 5).Select(row => SavedCell("Contracts", row, IMPORTED)));
            Assert.Equal("", SavedCell("Contracts", 5, ERROR_MESSAGE));
            Assert.Contains("Invalid offer [OFF-NONE] at row 4", log);
            // The store's text is unchanged, so neither the failed rows nor the skipped R5 stored
            // anything.
            Assert.Equal(storeBefore, File.ReadAllText("Data/store.json"));
        }
    }
}
