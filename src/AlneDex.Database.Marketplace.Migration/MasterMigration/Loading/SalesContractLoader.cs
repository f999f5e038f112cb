/*
 * Imports contracts from one worksheet of a configured Excel workbook, turning each data row into
 * a buyer account, a sales contract with a priced data sheet, and a service provisioning request.
 * Process opens the workbook and calls LoadIndexes to map header texts to column positions. It
 * then loads the default payment options and the provider company, and walks the rows. Each row is
 * checked by IsDataToImportValid, which resolves the buyer company and the offer and caches offer
 * outcomes across rows in two dictionaries. Every row's outcome is written back into two extra
 * status columns through WriteErrorExcel or WriteSuccessExcel, and the annotated workbook is saved
 * under a timestamped name at the end.
 */
using Aspose.Cells;
using AlneDex.BusinessItemLibraryProperties;
using AlneDex.Entities.Marketplace.CacheManager;
using AlneDex.Entities.Marketplace.Catalogs;
using AlneDex.Entities.Marketplace.Crm;
using AlneDex.Entities.Marketplace.DataSheet;
using AlneDex.Entities.Marketplace.Helpers;
using AlneDex.Entities.Marketplace.References;
using AlneDex.Entities.Marketplace.Tendering;
using AlneDex.Entities.Marketplace.TenderingSupport;
using AlneDex.Services.Community.Contracts.Companies;
using AlneDex.Services.Community.Contracts.Companies.Generated;
using AlneDex.Services.Community.Contracts.SupportData;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Transactions;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Caching;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.AppProfiles;
using Fenlalio.CommonLibrary.MetaModels.Caching;
using Fenlalio.CommonLibrary.ServiceMappings;
using Fenlalio.CommonLibrary.SOA;

namespace AlneDex.Database.Marketplace.Migration.MasterMigration.Loading
{
    /// <summary>
    /// The column indexes are rebuilt on each Process call, while the two offer caches live as long
    /// as the instance does.
    /// </summary>
    public class SalesContractLoader
    {
        #region Excel Mandatory Columns

        /// <summary>
        /// Header texts searched for in the sheet; FindColumnIndex throws if any is absent, so
        /// every one of these columns must exist even when its per-row value is optional, such as
        /// discount or payment method.
        /// </summary>
        private const string REFERENCE = "Reference";
        private const string CONTRACT_START = "Contract Start";
        private const string CONTRACT_END = "Contract End";
        private const string QUANTITY = "Quantity";
        private const string FISCAL_ID = "Fiscal ID";
        private const string OFFER_REFERENCE = "Offer Reference";
        private const string SIBS_ID = "SIBS ID";
        private const string ACCOUNT_NUMBER = "Account Number";
        private const string PAYMENT_TERM = "Payment Term";
        private const string PAYMENT_PERIODICITY = "Payment Periodicity";
        private const string PAYMENT_METHOD = "Payment Method";
        private const string PAYMENT_CONDITIONS = "Payment Conditions";
        private const string RENEWABLE_CONTRACT = "Renewable Contract?";
        private const string DISCOUNT = "% Discount";

        #endregion
        #region Excel Indexes
        /// <summary>
        /// Zero-based column positions set by LoadIndexes; they stay -1 until it runs, so Process
        /// must call LoadIndexes before reading any row.
        /// </summary>
        private int IDX_REFERENCE = -1;
        private int IDX_CONTRACT_START = -1;
        private int IDX_CONTRACT_END = -1;
        private int IDX_QUANTITY = -1;
        private int IDX_FISCAL_ID = -1;
        private int IDX_OFFER_REFERENCE = -1;
        private int IDX_SIBS_ID = -1;
        private int IDX_ACCOUNT_NUMBER = -1;
        private int IDX_PAYMENT_TERM = -1;
        private int IDX_PAYMENT_PERIODICITY = -1;
        private int IDX_PAYMENT_METHOD = -1;
        private int IDX_PAYMENT_CONDITIONS = -1;
        private int IDX_RENEWABLE_CONTRACT = -1;
        private int IDX_DISCOUNT = -1;
        /// <summary>
        /// Status columns placed just right of the rightmost header found: with headers ending at
        /// column 13, these become 14 and 15.
        /// </summary>
        private int IDX_IMPORTED = -1;
        private int IDX_ERROR_MESSAGE = -1;
        /// <summary>
        /// Rightmost header column seen so far; after LoadIndexes it equals IDX_ERROR_MESSAGE, so
        /// the per-row buffer of highestColumn + 1 cells also covers both status columns.
        /// </summary>
        private int highestColumn = 0;
        #endregion

        /// <summary>
        /// Offers that passed the lookup and mapping checks, keyed by offer reference, so later
        /// rows with the same reference skip the repository and mapping calls.
        /// </summary>
        private Dictionary<string, Offer> listOfOffers = new Dictionary<string, Offer>();
        /// <summary>
        /// Offer references that failed, mapped to an error message holding a {0} placeholder for
        /// the row number, so each later row with that reference reports the same reason with its
        /// own row number.
        /// </summary>
        private Dictionary<string, string> listOfInvalidOffers = new Dictionary<string, string>();

        /// <summary>
        /// Reads every row below the header of the named sheet and creates contracts for valid
        /// rows. It writes each row's outcome into the status columns, then saves a copy of the
        /// workbook; progress and error messages go to tw.
        /// </summary>
        public void Process(TextWriter tw, string sheetName)
        {
            // Used only for the elapsed time printed at the end.
            DateTime dataLoadStart = DateTime.UtcNow;
            // The path is the folder setting followed directly by the file name setting, with
            // nothing inserted between them, so the folder value must end with a separator.
            var excelFileName = Path.Combine(ConfigurationManager.AppSettings["ExcelFilePath"] + ConfigurationManager.AppSettings["ExcelFileName"]);
            var wb = new Workbook(excelFileName);
            Worksheet contractsSheet = wb.Worksheets[sheetName];

            // Must run before the loop: it fixes every IDX_ value and highestColumn, and throws
            // ArgumentException for a missing header, which this method does not catch.
            this.LoadIndexes(contractsSheet);

            string StoreProviderCompanyCode = ConfigurationManager.AppSettings["DefaultStoreProviderCompanyCode"];
            PaymentModeOptionDataContract paymentMode = new PaymentModeOptionDataContract();
            PaymentTermOptionDataContract paymentTerm = new PaymentTermOptionDataContract();
            CustomList<PaymentModeOptionDataContract> paymentModes;
            CustomList<PaymentTermOptionDataContract> paymentTerms;
            CompanyRef StoreProviderCompany = new CompanyRef();

            // The flag is static, so turning it off here also holds for transactions opened later
            // until another line sets it.
            BusinessTransaction.PersistLog = false;
            // Setup transaction carrying the system user, system company and current culture;
            // inside it the payment option lists and the provider company are read once for the
            // whole run.
            using (var bt = new BusinessTransaction(typeof(SalesContractLoader).FullName, new ApplicationInfo()
            {
                ClientApplicationName = CommonSettings.ApplicationName,
                ClientApplicationDateTime = DateTime.UtcNow
            },
            new SessionInfo()
            {
                ResponsibleUser = CommonSettings.SystemUserCode,
                LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                CultureCode = CultureInfo.CurrentCulture.Name
            },
            new ProcessInfo(), false))
            {
                using (SupportDataServiceClient client = new SupportDataServiceClient())
                {
                    // The full option lists are kept because rows name a payment method or term by
                    // its UniqueIdentifier, which is matched against these lists later.
                    paymentModes = client.PaymentModeOptionGetAll(new PaymentModeOptionGetAllRequestMessage(bt)).QueryResult.Items;
                    paymentTerms = client.PaymentTermOptionGetAll(new PaymentTermOptionGetAllRequestMessage(bt)).QueryResult.Items;
                }
                // Defaults for new accounts whose row leaves payment method or term empty: the
                // first option whose ExternalID is "SDD" and the first whose ExternalID is
                // "READYPAYMENT". Either is null when no such option exists.
                paymentMode = paymentModes.FirstOrDefault(option => option.ExternalID != null && option.ExternalID.Equals("SDD"));
                paymentTerm = paymentTerms.FirstOrDefault(option => option.ExternalID != null && option.ExternalID.Equals("READYPAYMENT"));
                // Provider company, taken from the DefaultStoreProviderCompanyCode setting; it
                // owns every buyer account and supplies every contract created in this run.
                StoreProviderCompany = CompanyRef.Repository.GetCompanyRefByCode(StoreProviderCompanyCode);
            }

            // Mapping that IsDataToImportValid uses to find resource names for offer references.
            ServiceMapping sMapping = ServiceMappingCacheManager.Instance.Get(ServiceMappingType.ComponentIdentifier);

            Cell CurrentCell = null;

            try
            {
                // Row 0 holds the headers. MaxRow is the index of the last row, so the bound
                // includes it; with MaxRow 10, rows 1 to 10 are processed.
                for (int row = 1; row < contractsSheet.Cells.MaxRow + 1; row++)
                {
                    // Per-row handler: any exception from validation, parsing or saving marks only
                    // this row as ERROR with the full message and stack trace, and the loop moves
                    // on.
                    try
                    {
                        // One string per column up to highestColumn, which includes the two status
                        // columns, so a status written by an earlier run is read back as well.
                        var data = new string[this.highestColumn + 1];
                        // process row by row
                        bool empty = true;
                        for (int col = 0; col < data.Length; col++)
                        {
                            CurrentCell = contractsSheet.Cells[row, col];
                            // Cell values become text through ToString, so dates and numbers reach
                            // the parsers below in the current culture's format.
                            var cellVal = CurrentCell.Value != null ? CurrentCell.Value.ToString() : null;
                            if (!string.IsNullOrEmpty(cellVal))
                            {
                                empty = false;
                            }
                            data[col] = cellVal;
                        }

                        // Rows without any non-empty cell are skipped, and no status is written
                        // for them.
                        if (!empty)
                        {
                            // A row already marked SUCCESS is skipped, so a saved output workbook
                            // can be used as input again to retry only the rows that failed or
                            // were never reached.
                            if (!string.IsNullOrEmpty(data[IDX_IMPORTED]) && data[IDX_IMPORTED] == "SUCCESS")
                            {
                                continue;
                            }

                            // On failure, the combined message for every failed check goes to tw
                            // and into the row's error column, and nothing is saved for the row.
                            if (!this.IsDataToImportValid(data, row, sMapping, StoreProviderCompany, out var comp, out var offer, out var resourceNames, out string error))
                            {
                                this.WriteErrorExcel(tw, contractsSheet, row, error);
                                continue;
                            }

                            // The buyer account is the provider company's account for the row's
                            // buyer company; it is looked up first and built only when none
                            // exists.
                            Account BuyerAccount = null;
                            BusinessTransaction.PersistLog = false;
                            using (var bt = new BusinessTransaction(typeof(SalesContractLoader).FullName, new ApplicationInfo()
                            {
                                ClientApplicationName = CommonSettings.ApplicationName,
                                ClientApplicationDateTime = DateTime.UtcNow
                            },
                            new SessionInfo()
                            {
                                ResponsibleUser = CommonSettings.SystemUserCode,
                                LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                                CultureCode = CultureInfo.CurrentCulture.Name
                            },
                            new ProcessInfo(), false))
                            {
                                BuyerAccount = Account.Repository.GetAccountByCompanyCode(StoreProviderCompany.Code, comp.Code);
                            }

                            // A new account is made active and takes payment method and term from
                            // the row when given, else the setup defaults. An existing account
                            // keeps its own settings, and the row's method and term cells are
                            // ignored for it.
                            if (BuyerAccount == null)
                            {
                                BuyerAccount = new Account();
                                BuyerAccount.OwnerCompanyCode = StoreProviderCompany.Code;
                                BuyerAccount.ClientCompanyCode = comp.Code;
                                BuyerAccount.ActivationState = Fenlalio.CommonLibrary.Entities.Common.BaseStateEnum.Active;

                                if (!string.IsNullOrEmpty(data[IDX_PAYMENT_METHOD]))
                                {
                                    // The cell must equal an option's UniqueIdentifier exactly,
                                    // with case counted; an unmatched value rejects the row before
                                    // any account or contract is saved.
                                    var paymentMethodID = paymentModes.Where(inList => inList.UniqueIdentifier.Equals(data[IDX_PAYMENT_METHOD])).Select(pm => pm.UniqueIdentifier).FirstOrDefault();
                                    if (paymentMethodID != null)
                                    {
                                        BuyerAccount.PaymentMethod = paymentMethodID;
                                    }
                                    else
                                    {
                                        this.WriteErrorExcel(tw, contractsSheet, row, $"Invalid payment method for company with VAT {data[IDX_FISCAL_ID]}");
                                        continue;
                                    }
                                }
                                else
                                {
                                    BuyerAccount.PaymentMethod = paymentMode.UniqueIdentifier;
                                }
                                if (!string.IsNullOrEmpty(data[IDX_PAYMENT_TERM]))
                                {
                                    // Same exact matching as for the payment method, this time
                                    // against the payment term list.
                                    var paymentTermID = paymentTerms.Where(inList => inList.UniqueIdentifier.Equals(data[IDX_PAYMENT_TERM])).Select(pt => pt.UniqueIdentifier).FirstOrDefault();
                                    if (paymentTermID != null)
                                    {
                                        BuyerAccount.PaymentTerm = paymentTermID;
                                    }
                                    else
                                    {
                                        this.WriteErrorExcel(tw, contractsSheet, row, $"Invalid payment term for company with VAT {data[IDX_FISCAL_ID]}");
                                        continue;
                                    }
                                }
                                else
                                {
                                    // Default term: the "READYPAYMENT" option found during setup.
                                    BuyerAccount.PaymentTerm = paymentTerm.UniqueIdentifier;
                                }

                                // New accounts always get periodicity Other; the row's periodicity
                                // cell goes to the contract instead.
                                BuyerAccount.PaymentPeriodicity = PaymentPeriodsEnum.Other;
                            }

                            if (BuyerAccount == null)
                            {
                                this.WriteErrorExcel(tw, contractsSheet, row, $"Buyer Account is null for vat {data[IDX_FISCAL_ID]} on row {row}");
                                continue;
                            }

                            // These parses use the same current culture as the TryParse checks in
                            // IsDataToImportValid, so a row that passed validation does not throw
                            // here.
                            var startDate = DateTime.Parse(data[IDX_CONTRACT_START]);
                            var endDate = DateTime.Parse(data[IDX_CONTRACT_END]);

                            // The contract is created active, with currency code "EU" and two
                            // decimal places. IsRenewable reads the cell as an integer, so "1"
                            // gives true and "0" gives false, while text such as "Yes" throws and
                            // the row handler marks the row ERROR.
                            SalesContract ContractToCreate = new SalesContract()
                            {
                                BaseState = SalesContractStateEnum.Active,
                                State = SalesContractStateEnum.Active.ToString(),
                                ProfileDocUniqueName = "N/A",
                                Reference = data[IDX_REFERENCE],
                                StartDate = startDate,
                                EndDate = endDate,
                                SalesContractCurrencyCode = "EU",
                                IsRenewable = data[IDX_RENEWABLE_CONTRACT] != null ? Convert.ToBoolean(Convert.ToInt32(data[IDX_RENEWABLE_CONTRACT])) : false,
                                TotalDecimalPlaces = 2
                            };

                            // Periodicity and conditions are not validated beforehand: Enum.Parse
                            // accepts a member name (case counted) or a number, and throws
                            // otherwise, which the row handler turns into an ERROR status.
                            if (data[IDX_PAYMENT_PERIODICITY] != null)
                            {
                                ContractToCreate.PaymentPeriodicity = (PaymentPeriodsEnum)Enum.Parse(typeof(PaymentPeriodsEnum), data[IDX_PAYMENT_PERIODICITY]);
                            }

                            if (data[IDX_PAYMENT_CONDITIONS] != null)
                            {
                                ContractToCreate.PaymentConditions = (PaymentConditionsEnum)Enum.Parse(typeof(PaymentConditionsEnum), data[IDX_PAYMENT_CONDITIONS]);
                            }

                            // SDD account details are attached only when the SIBS ID cell holds a
                            // value; the account number is then copied as it is, even when empty.
                            if (data[IDX_SIBS_ID] != null)
                            {
                                ContractToCreate.SDDAccountDetails = new SalesContractSDDAccount()
                                {
                                    AccountNumber = data[IDX_ACCOUNT_NUMBER],
                                    DebtorCode = data[IDX_SIBS_ID]
                                };
                            }
                            // The same account serves as the contract's billing account and its
                            // account, and the provider company is the supplier.
                            ContractToCreate.BillingAccount = BuyerAccount;
                            ContractToCreate.SupplierCompany = StoreProviderCompany;
                            ContractToCreate.Account = BuyerAccount;

                            // The unique identifier is the next value of the
                            // AdvanceSaleInvoiceHeader counter.
                            ContractData contractData = new ContractData()
                            {
                                Name = "ContractData",
                                UniqueIdentifier = Fenlalio.CommonLibrary.Entities.Common.Counter.NextValue(Fenlalio.CommonLibrary.Entities.Common.CounterName.AdvanceSaleInvoiceHeader),
                            };

                            ContractToCreate.Data = contractData;

                            // The structure built below is one container "Offers" holding one
                            // outline line. That line's question holds the offer header line, one
                            // child line per billing item, and a total line.
                            BusinessItemOutlineContainer container = new BusinessItemOutlineContainer()
                            {
                                Name = "Offers",
                                Label = "Offers"
                            };
                            ContractToCreate.Data.DataOutline.Add(container);

                            BusinessItemOutline outline = new BusinessItemOutline()
                            {
                                Title = "FenlalioMigration",
                                Description = "FenlalioMigration",
                                LotCode = "N/A",
                                Type = OutlineTypeEnum.Line,
                                IsVisible = true
                            };

                            // The outline needs its identifier before the container can point its
                            // first and last child at it; the container has exactly one child.
                            outline.AssignIdentifier();
                            container.FirstChildLine = outline.Identifier;
                            container.LastChildLine = outline.Identifier;
                            container.ChildLineCount = 1;

                            container.Outlines = new EntityList<BusinessItemOutline>();
                            // A fresh list, so this outline is its only member.
                            container.Outlines.Add(outline);

                            // Item properties configuration shared by the question and all three
                            // line kinds; the question takes the name of the configuration's first
                            // screen configuration.
                            BusinessItemConfiguration myConfig = BusinessItemLibraryPropertiesCacheManager.Instance.Get("GeneralPriceListItemProperties");

                            var q = new AlneDex.Entities.Marketplace.TenderingSupport.PriceListQuestion()
                            {
                                CountToTotal = true,
                                PimId = Fenlalio.CommonLibrary.Entities.Common.Counter.NextValue(Fenlalio.CommonLibrary.Entities.Common.CounterName.UniquePimID),
                                Content = "Articulado",
                                ConfigurationName = "GeneralPriceListItemProperties",
                                ScreenConfigurationName = myConfig.ScreenConfigurations.ScreenConfiguration[0].Name,
                                Lines = new EntityList<BusinessItemLine>()
                            };

                            // Each line is made by BusinessItemLine.Factory inside its own short
                            // transaction with log creation on; its values are filled in after
                            // that transaction is disposed.
                            BusinessItemLine headerLine = null;
                            using (var bt = new BusinessTransaction(typeof(SalesContractLoader).FullName, new ApplicationInfo()
                            {
                                ClientApplicationName = CommonSettings.ApplicationName,
                                ClientApplicationDateTime = DateTime.UtcNow
                            },
                            new SessionInfo()
                            {
                                ResponsibleUser = CommonSettings.SystemUserCode,
                                LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                                CultureCode = CultureInfo.CurrentCulture.Name
                            },
                            new ProcessInfo(), false))
                            {
                                // MAIN DATA SHEET LINE
                                bt.ShouldCreateLog = true;
                                headerLine = BusinessItemLine.Factory(ItemLineTypeEnum.DataSheet, myConfig);
                            }

                            // The header line describes the offer itself: its description and
                            // reference, plus the row's quantity and a fixed unit code.
                            headerLine[BusinessItemLineValuePropertyTypeEnum.ItemDescription].Value = offer.Description; // Offer Description
                            headerLine[BusinessItemLineValuePropertyTypeEnum.ItemReference].Value = offer.Reference;

                            headerLine[BusinessItemLineValuePropertyTypeEnum.RequestedQuantity].Value = data[IDX_QUANTITY]; // Quantity

                            headerLine[BusinessItemLineValuePropertyTypeEnum.Unity].Value = "NXTWY.UMT.3"; // Measure Unit is Unity

                            headerLine.CreatedOnDocument = DataSheetDocumentTypeEnum.OfferResponseLine;
                            // Get OfferBilling Items to define Preçário Nacional Contract Line

                            GetOffersBillingItemsAllQueryParameters pars = new GetOffersBillingItemsAllQueryParameters();
                            // Billing items of this offer alone, for the provider company, on the
                            // price list named by the PriceList setting.
                            pars.OfferIds = new EntityIdListDataRecord();
                            pars.OfferIds.Add(offer.Id);

                            pars.ProviderCompanyCode = StoreProviderCompany.Code;
                            pars.PriceList = System.Configuration.ConfigurationManager.AppSettings["PriceList"];

                            var billingItems = Offer.Repository.GetOffersBillingItemsAll(pars);

                            // Validate if proper billing items were found
                            if (billingItems.IsNullOrEmpty())
                            {
                                // An offer with no billing item on the configured price list
                                // rejects the row before anything is saved.
                                this.WriteErrorExcel(tw, contractsSheet, row, $"Offer {offer.Reference} does not exist on PriceList {System.Configuration.ConfigurationManager.AppSettings["PriceList"]}");
                                continue;
                            }

                            // Calculate value of source price to give the Offer Original Value
                            // Convert to the value of the contract (entered in the file excel)
                            var originalValuesRead = billingItems.Where(billing => billing != null).Sum(billing => billing.PriceListItemValue);

                            // The base is the sum of PriceListItemValue over all non-null billing
                            // items, times quantity, less the discount percentage. For example,
                            // items 10 and 5 give 15, quantity 4 gives 60, and a discount of 10
                            // takes off 6, leaving 54, which becomes the contract value and the
                            // header's three final prices.
                            decimal priceUnit = originalValuesRead * Convert.ToDecimal(data[IDX_QUANTITY]);

                            // Apply the Discount
                            if (data[IDX_DISCOUNT] != null)
                            {
                                // The discount is a percentage of the quantity-scaled price,
                                // converted with the current culture; a discount of 100 brings the
                                // value to zero.
                                priceUnit -= (priceUnit * Convert.ToDecimal(data[IDX_DISCOUNT])) / 100;
                            }

                            ContractToCreate.ContractValue = priceUnit;

                            // The invariant culture keeps a point as the decimal separator in the
                            // stored values, whatever the machine culture.
                            string priceUnitString = priceUnit.ToString(CultureInfo.InvariantCulture);

                            // Apply the original Unit Price IN PriceListItemValue
                            headerLine[BusinessItemLineValuePropertyTypeEnum.UnitCost].Value = originalValuesRead.ToString(CultureInfo.InvariantCulture);

                            // Apply the original Unit Price IN Source Price
                            headerLine[BusinessItemLineValuePropertyTypeEnum.SourcePrice].Value = originalValuesRead.ToString(CultureInfo.InvariantCulture);

                            // SEARCH Preço de Venda do Fornecedor Price AND Catalogue UnitPrice AND CostPriceFinal
                            headerLine[BusinessItemLineValuePropertyTypeEnum.OfferUnitSourcePrice].Value = originalValuesRead.ToString(CultureInfo.InvariantCulture); //Offer Source Price

                            // Apply discount IF EXISTS
                            headerLine[BusinessItemLineValuePropertyTypeEnum.DiscountPercentage].Value = data[IDX_DISCOUNT];

                            // Unlike the cost and source prices above, which hold the undiscounted
                            // sum per unit, these three hold the discounted amount for the whole
                            // quantity, e.g. 54 against 15 in the example above.
                            headerLine[BusinessItemLineValuePropertyTypeEnum.UnitPrice].Value = priceUnitString; // Unit Price
                            headerLine[BusinessItemLineValuePropertyTypeEnum.CatalogueUnitPrice].Value = priceUnitString; // Catalogue Unit Price
                            headerLine[BusinessItemLineValuePropertyTypeEnum.CostPriceFinal].Value = priceUnitString; // CostPriceFinal

                            // Billing lines form a doubly linked chain under the header. The first
                            // sets FirstChildLine, and each later one is linked from the previous
                            // line's SiblingLine and back through its own PreviousLine. The
                            // header's LastChildLine and ChildLineCount follow the newest line, so
                            // with three items the count rises by 3 and the last child is the
                            // third.
                            BusinessItemLine previousLine = null;
                            foreach (var billing in billingItems)
                            {
                                BusinessItemLine billingLine = null;

                                using (var bt = new BusinessTransaction(typeof(SalesContractLoader).FullName, new ApplicationInfo()
                                {
                                    ClientApplicationName = CommonSettings.ApplicationName,
                                    ClientApplicationDateTime = DateTime.UtcNow
                                },
                                new SessionInfo()
                                {
                                    ResponsibleUser = CommonSettings.SystemUserCode,
                                    LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                                    CultureCode = CultureInfo.CurrentCulture.Name
                                },
                                new ProcessInfo(), false))
                                {
                                    //BILLINGITEM LINE
                                    bt.ShouldCreateLog = true;
                                    billingLine = BusinessItemLine.Factory(ItemLineTypeEnum.OfferValueLine, myConfig);
                                }
                                // The reference joins the offer reference, "_BI" and the billing
                                // item id, keeping each line distinct within the offer.
                                billingLine[BusinessItemLineValuePropertyTypeEnum.ItemReference].Value = offer.Reference + "_BI" + billing.BillingItemId;

                                billingLine[BusinessItemLineValuePropertyTypeEnum.ItemDescription].Value = offer.Name;

                                billingLine[BusinessItemLineValuePropertyTypeEnum.Unity].Value = billing.BillingItemMeasureUnit.ToString();

                                // Per-unit value of this billing item, without discount.
                                billingLine[BusinessItemLineValuePropertyTypeEnum.OfferValueUnitCost].Value = billing.PriceListItemValue.ToString(CultureInfo.InvariantCulture);

                                // Validation already requires a quantity, so this branch runs for
                                // every imported row; the line price is this item's value times
                                // the quantity, e.g. 10 × 4 = 40, without discount.
                                if (data[IDX_QUANTITY] != null)
                                {
                                    billingLine[BusinessItemLineValuePropertyTypeEnum.OfferValueRequestedQuantity].Value = data[IDX_QUANTITY];

                                    billingLine[BusinessItemLineValuePropertyTypeEnum.OfferValueUnitPrice].Value = (billing.PriceListItemValue * Convert.ToDecimal(data[IDX_QUANTITY])).ToString(CultureInfo.InvariantCulture);
                                }
                                // Billing lines copy the header's line collection id, question
                                // owner and document type, and name the header as their parent.
                                billingLine.BusinessItemLinesId = headerLine.BusinessItemLinesId;
                                billingLine.ItemType = ItemLineTypeEnum.OfferValueLine;
                                billingLine.QuestionOwner = headerLine.QuestionOwner;
                                billingLine.CreatedOnDocument = headerLine.CreatedOnDocument;
                                billingLine.ParentLine = headerLine.Identifier;
                                if (previousLine != null)
                                {
                                    previousLine.SiblingLine = billingLine.Identifier;
                                    billingLine.PreviousLine = previousLine.Identifier;
                                }
                                else
                                {
                                    headerLine.FirstChildLine = billingLine.Identifier;
                                }

                                headerLine.LastChildLine = billingLine.Identifier;
                                headerLine.ChildLineCount += 1;

                                previousLine = billingLine;
                                q.Lines.Add(billingLine);
                                q.NumberOfLines += 1;
                            }

                            // The header line is added after its billing lines and is the
                            // question's only direct child.
                            headerLine.ItemCode = offer.Reference;

                            q.FirstChildLine = headerLine.Identifier;
                            q.LastChildLine = headerLine.Identifier;
                            q.ChildLineCount = 1;

                            // q.Lines ends up holding the billing lines followed by the header,
                            // and NumberOfLines grows by one for each line added.
                            q.Lines.Add(headerLine);
                            q.NumberOfLines += 1;

                            BusinessItemLine totalLine = null;
                            using (var bt = new BusinessTransaction(typeof(SalesContractLoader).FullName, new ApplicationInfo()
                            {
                                ClientApplicationName = CommonSettings.ApplicationName,
                                ClientApplicationDateTime = DateTime.UtcNow
                            },
                            new SessionInfo()
                            {
                                ResponsibleUser = CommonSettings.SystemUserCode,
                                LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                                CultureCode = CultureInfo.CurrentCulture.Name
                            },
                            new ProcessInfo(), false))
                            {
                                // TOTAL LINE
                                bt.ShouldCreateLog = true;
                                totalLine = BusinessItemLine.Factory(ItemLineTypeEnum.Total, myConfig);
                            }
                            // The total line repeats the discounted contract value as its final
                            // cost price; ContractValue was assigned above, so Value is present.
                            totalLine[BusinessItemLineValuePropertyTypeEnum.CostPriceFinal].Value = ContractToCreate.ContractValue.Value.ToString(CultureInfo.InvariantCulture);
                            headerLine.CreatedOnDocument = DataSheetDocumentTypeEnum.OfferResponseLine;
                            totalLine.ItemCode = offer.Reference;

                            // Attaching the question to the outline links the whole line tree to
                            // the contract data, which ConvertQuestionsToItems then processes
                            // inside its own transaction before anything is saved.
                            q.TotalLine = totalLine;
                            outline.Question = q;

                            using (var bt = new BusinessTransaction(typeof(SalesContractLoader).FullName, new ApplicationInfo()
                            {
                                ClientApplicationName = CommonSettings.ApplicationName,
                                ClientApplicationDateTime = DateTime.UtcNow
                            },
                            new SessionInfo()
                            {
                                ResponsibleUser = CommonSettings.SystemUserCode,
                                LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                                CultureCode = CultureInfo.CurrentCulture.Name
                            },
                            new ProcessInfo(), false))
                            {
                                ContractToCreate.Data.ConvertQuestionsToItems();
                            }

                            // The provisioning request creates the offer service for the buyer
                            // company, acting as the system user and company, over the contract's
                            // start and end dates and with the row's quantity.
                            ServiceProvisionItem item = new ServiceProvisionItem()
                            {
                                Action = ServiceActionEnum.Create,
                                CompanyCode = comp.Code,
                                UserCode = CommonSettings.SystemUserCode,
                                ResponsibleCompanyCode = CommonSettings.SystemCompanyCode,
                                ResponsibleUserCode = CommonSettings.SystemUserCode,
                                ServiceItems = new EntityList<ServiceProvisionOfferItem>(),
                            };

                            ServiceProvisionOfferItem offerToAdd = new ServiceProvisionOfferItem()
                            {
                                StartDate = startDate,
                                ExpireDate = endDate,
                                OfferReference = offer.Reference,
                                Quantity = int.Parse(data[IDX_QUANTITY]),
                            };

                            item.ServiceItems.Add(offerToAdd);

                            // Account, contract and provisioning run in one ambient transaction
                            // scope. If any of them throws, Complete is never reached, work
                            // enlisted in the scope is rolled back, and the row handler marks the
                            // row ERROR.
                            using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required, BaseEntity.DefaultTransactionOptions))
                            {
                                BusinessTransaction.PersistLog = false;
                                using (var bt = new BusinessTransaction(typeof(SalesContractLoader).FullName, new ApplicationInfo()
                                {
                                    ClientApplicationName = CommonSettings.ApplicationName,
                                    ClientApplicationDateTime = DateTime.UtcNow
                                },
                                new SessionInfo()
                                {
                                    ResponsibleUser = CommonSettings.SystemUserCode,
                                    LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                                    CultureCode = CultureInfo.CurrentCulture.Name
                                },
                                new ProcessInfo(), false))
                                {
                                    // The account is saved before the contract that points to it;
                                    // an existing account is saved again, with none of its
                                    // properties changed here.
                                    Account.Repository.Save(BuyerAccount);
                                    SalesContract.Repository.Save(ContractToCreate);
                                    ServiceProvisioningHelper.ProvisionServices(bt, item);
                                }

                                // The SUCCESS mark only changes the in-memory sheet; the workbook
                                // file is written just once, in the finally block.
                                this.WriteSuccessExcel(contractsSheet, row, null);

                                transactionScope.Complete();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Marks the row ERROR with the messages and stack trace of the whole
                        // exception chain.
                        this.WriteErrorExcel(tw, contractsSheet, row, e.GetAllMessagesAndStackTrace());
                    }
                }
            }
            catch (Exception e)
            {
                // Reached only by failures outside the per-row handler, which also stop every
                // remaining row.
                tw.WriteLine(e.GetAllMessagesAndStackTrace());
            }
            finally
            {
                // Runs even after such a failure, so the statuses written so far are kept. The
                // copy's name is the full source path, extension included, followed by an
                // underscore, the local time as yyyy-MM-dd HH.mm.ss, and ".xlsx"; the source file
                // itself is not overwritten.
                wb.Save($"{excelFileName}_{DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss")}.xlsx");
            }
            tw.WriteLine($"- Finished! ({DateTime.UtcNow.Subtract(dataLoadStart)})");
        }

        /// <summary>
        /// Finds each required header and records its column, then places the two status columns
        /// after the rightmost one. highestColumn is reset first, so a later call on another sheet
        /// starts fresh.
        /// </summary>
        private void LoadIndexes(Worksheet contractsSheet)
        {
            highestColumn = 0;

            // The search area covers the whole used range plus one extra row and column.
            CellArea area = new CellArea()
            {
                StartRow = 0,
                StartColumn = 0,
                EndRow = contractsSheet.Cells.MaxDataRow + 1,
                EndColumn = contractsSheet.Cells.MaxDataColumn + 1
            };

            IDX_REFERENCE = this.FindColumnIndex(contractsSheet, area, REFERENCE);
            IDX_CONTRACT_START = this.FindColumnIndex(contractsSheet, area, CONTRACT_START);
            IDX_CONTRACT_END = this.FindColumnIndex(contractsSheet, area, CONTRACT_END);
            IDX_QUANTITY = this.FindColumnIndex(contractsSheet, area, QUANTITY);
            IDX_FISCAL_ID = this.FindColumnIndex(contractsSheet, area, FISCAL_ID);
            IDX_OFFER_REFERENCE = this.FindColumnIndex(contractsSheet, area, OFFER_REFERENCE);
            IDX_SIBS_ID = this.FindColumnIndex(contractsSheet, area, SIBS_ID);
            IDX_ACCOUNT_NUMBER = this.FindColumnIndex(contractsSheet, area, ACCOUNT_NUMBER);
            IDX_PAYMENT_TERM = this.FindColumnIndex(contractsSheet, area, PAYMENT_TERM);
            IDX_PAYMENT_PERIODICITY = this.FindColumnIndex(contractsSheet, area, PAYMENT_PERIODICITY);
            IDX_PAYMENT_METHOD = this.FindColumnIndex(contractsSheet, area, PAYMENT_METHOD);
            IDX_PAYMENT_CONDITIONS = this.FindColumnIndex(contractsSheet, area, PAYMENT_CONDITIONS);
            IDX_RENEWABLE_CONTRACT = this.FindColumnIndex(contractsSheet, area, RENEWABLE_CONTRACT);
            IDX_DISCOUNT = this.FindColumnIndex(contractsSheet, area, DISCOUNT);

            // The status columns sit one and two columns past the rightmost header and need no
            // header text. A sheet that was already processed therefore keeps the same status
            // positions, since its status cells hold no header text.
            highestColumn++;
            IDX_IMPORTED = highestColumn;
            highestColumn++;
            IDX_ERROR_MESSAGE = highestColumn;
        }

        /// <summary>
        /// Returns the column of the cell that Cells.FindString matches for columnName within the
        /// area, and moves highestColumn right when that column lies further right.
        /// </summary>
        private int FindColumnIndex(Worksheet contractsSheet, CellArea area, string columnName)
        {
            Cell cell = contractsSheet.Cells.FindString(columnName, null, area, false);
            // A missing header, or a match at or past area.EndRow, stops the whole load with an
            // ArgumentException naming the column.
            if (cell == null || cell.Row >= area.EndRow)
            {
                throw new ArgumentException($"Column Not Found {columnName}");
            }

            if (cell.Column > highestColumn)
            {
                highestColumn = cell.Column;
            }
            return cell.Column;
        }

        /// <summary>
        /// Runs every check even after one fails, so the message lists all of the row's problems;
        /// messages show row + 1 so they match one-based Excel row numbers. comp is set only when
        /// exactly one company matches the fiscal id.
        /// </summary>
        private bool IsDataToImportValid(string[] data, int row, ServiceMapping mapping, CompanyRef StoreProviderCompany, out CompanyDataContract comp, out Offer offer, out List<string> resourceNames, out string errorMessage)
        {
            bool valid = true;
            var errorMessageBuilder = new StringBuilder();
            comp = null;
            offer = null;
            errorMessage = null;
            // Starts as an empty list on every path; only a fresh offer lookup fills it.
            resourceNames = new List<string>();

            if (string.IsNullOrEmpty(data[IDX_REFERENCE]))
            {
                valid = false;
                errorMessageBuilder.AppendLine($"Mandatory [{REFERENCE}] missing at row {row + 1}; ");
            }

            if (string.IsNullOrEmpty(data[IDX_CONTRACT_START]))
            {
                valid = false;
                errorMessageBuilder.AppendLine($"Mandatory [{CONTRACT_START}] missing at row {row + 1}; ");
            }
            else
            {
                // Parsed with the current culture, as DateTime.Parse does later in Process.
                DateTime dt;
                if (!DateTime.TryParse(data[IDX_CONTRACT_START], out dt))
                {
                    valid = false;
                    errorMessageBuilder.AppendLine($"Invalid date [{CONTRACT_START}] at row {row + 1}; ");
                }
            }

            if (string.IsNullOrEmpty(data[IDX_CONTRACT_END]))
            {
                valid = false;
                errorMessageBuilder.AppendLine($"Mandatory [{CONTRACT_END}] missing at row {row + 1}; ");
            }
            else
            {
                DateTime dt;
                if (!DateTime.TryParse(data[IDX_CONTRACT_END], out dt))
                {
                    valid = false;
                    errorMessageBuilder.AppendLine($"Invalid date [{CONTRACT_END}] at row {row + 1}; ");
                }
            }

            if (string.IsNullOrEmpty(data[IDX_QUANTITY]))
            {
                valid = false;
                errorMessageBuilder.AppendLine($"Mandatory [{QUANTITY}] missing at row {row + 1}; ");
            }
            else
            {
                int i;
                // The quantity must be a whole number; a value such as 2.5 fails this check.
                if (!int.TryParse(data[IDX_QUANTITY], out i))
                {
                    valid = false;
                    errorMessageBuilder.AppendLine($"Invalid int [{QUANTITY}] at row {row + 1}; ");
                }
            }

            if (string.IsNullOrEmpty(data[IDX_FISCAL_ID]))
            {
                valid = false;
                errorMessageBuilder.AppendLine($"Mandatory [{FISCAL_ID}] missing at row {row + 1}; ");
            }
            else
            {
                // The company is looked up by VAT through the companies service; zero results and
                // several results both reject the row, and only a single match sets comp.
                CustomListDataContract<CompanyDataContract> companyList = null;
                BusinessTransaction.PersistLog = false;
                using (var bt = new BusinessTransaction(typeof(SalesContractLoader).FullName, new ApplicationInfo()
                {
                    ClientApplicationName = CommonSettings.ApplicationName,
                    ClientApplicationDateTime = DateTime.UtcNow
                },
                new SessionInfo()
                {
                    ResponsibleUser = CommonSettings.SystemUserCode,
                    LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                    CultureCode = CultureInfo.CurrentCulture.Name
                },
                new ProcessInfo(), false))
                {
                    using (CompaniesServiceClient client = new CompaniesServiceClient())
                    {
                        var getCompanyRequest = new GetCompanyByVATRequestMessage(bt);
                        getCompanyRequest.VAT = data[IDX_FISCAL_ID];
                        companyList = client.GetCompanyByVAT(getCompanyRequest).QueryResult;
                    }
                }
                if (companyList == null || companyList.Count == 0)
                {
                    valid = false;
                    errorMessageBuilder.AppendLine($"The Company with {FISCAL_ID} [{data[IDX_FISCAL_ID]}] does not exist or its not active on row {row + 1}; ");
                }
                else if (companyList.Count > 1)
                {
                    valid = false;
                    errorMessageBuilder.AppendLine($"{FISCAL_ID} [{data[IDX_FISCAL_ID]}] has more than one company on Next Platform at row {row + 1}; ");
                }
                else
                {
                    comp = companyList.First();
                }
            }

            if (string.IsNullOrEmpty(data[IDX_OFFER_REFERENCE]))
            {
                valid = false;
                errorMessageBuilder.AppendLine($"Mandatory [{OFFER_REFERENCE}] missing at row {row + 1}; ");
            }
            else
            {
                string offerReference = data[IDX_OFFER_REFERENCE];

                // A cached failure is reported with this row's number and makes no service call.
                if (listOfInvalidOffers.ContainsKey(offerReference))
                {
                    valid = false;
                    errorMessageBuilder.AppendLine(string.Format(listOfInvalidOffers[offerReference], row + 1));
                }
                else if (listOfOffers.ContainsKey(offerReference))
                {
                    // A cached success returns only the offer; resourceNames keeps the empty list
                    // it got above.
                    offer = listOfOffers[offerReference];
                }
                else
                {
                    BusinessTransaction.PersistLog = false;
                    using (var bt = new BusinessTransaction(typeof(SalesContractLoader).FullName, new ApplicationInfo()
                    {
                        ClientApplicationName = CommonSettings.ApplicationName,
                        ClientApplicationDateTime = DateTime.UtcNow
                    },
                    new SessionInfo()
                    {
                        ResponsibleUser = CommonSettings.SystemUserCode,
                        LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                        CultureCode = CultureInfo.CurrentCulture.Name
                    },
                    new ProcessInfo(), false))
                    {
                        // The offer is searched by reference among the provider company's offers.
                        offer = Offer.Repository.GetOfferByReferenceAndCompRef(new GetOfferByReferenceAndCompRefQueryParameters { Reference = offerReference, CompanyRefId = StoreProviderCompany.Id });
                    }
                    // Resource names come from the service mapping for the reference and the
                    // portal code; for a pack, the names for each pack item's reference are added
                    // below, skipping duplicates.
                    resourceNames = mapping.GetResourceNames(offerReference, CommonSettings.PortalCode);

                    if (offer == null)
                    {
                        valid = false;

                        string message = "Invalid offer [" + offerReference + "] at row {0}; ";
                        errorMessageBuilder.AppendLine(string.Format(message, row + 1));
                        // Cached with its placeholder, so a later row with the same reference, say
                        // row 8, gets the same message ending "at row 8".
                        listOfInvalidOffers.Add(offerReference, message);
                    }
                    else
                    {
                        // Only pack offers widen the mapping check to their items, so a pack
                        // passes when either the pack or any of its items maps to a resource.
                        if (offer.Type == OfferTypeEnum.Pack)
                        {
                            BusinessTransaction.PersistLog = false;
                            using (var bt = new BusinessTransaction(typeof(SalesContractLoader).FullName, new ApplicationInfo()
                            {
                                ClientApplicationName = CommonSettings.ApplicationName,
                                ClientApplicationDateTime = DateTime.UtcNow
                            },
                            new SessionInfo()
                            {
                                ResponsibleUser = CommonSettings.SystemUserCode,
                                LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                                CultureCode = CultureInfo.CurrentCulture.Name
                            },
                            new ProcessInfo(), false))
                            {
                                GetOfferPackItemsByOfferIdQueryParameters param = new GetOfferPackItemsByOfferIdQueryParameters();
                                param.OfferId = offer.Id;
                                var offerPackItems = Offer.Repository.GetOfferPackItemsByOfferId(param, false);

                                if (offerPackItems != null && offerPackItems.Count > 0)
                                {
                                    foreach (var item in offerPackItems)
                                    {
                                        foreach (string resourceName in mapping.GetResourceNames(item.Reference, CommonSettings.PortalCode))
                                        {
                                            resourceNames.AddIfNew(resourceName);
                                        }
                                    }
                                }
                            }
                        }

                        // Validate mappings
                        if (resourceNames.Count == 0)
                        {
                            // An offer that exists but maps to no resource is cached as invalid,
                            // so the check is not repeated for later rows with that reference.
                            valid = false;

                            string message = "Offer reference [" + offerReference + "] does not exist on mappings at row {0}; ";
                            errorMessageBuilder.AppendLine(string.Format(message, row + 1));
                            listOfInvalidOffers.Add(offerReference, message);
                        }
                        else
                        {
                            // Cached only after both the lookup and the mapping check pass.
                            listOfOffers.Add(offerReference, offer);
                        }
                    }
                }
            }

            // The discount is optional; when present it must parse as a double in the current
            // culture.
            if (!string.IsNullOrEmpty(data[IDX_DISCOUNT]))
            {
                double i;
                if (!double.TryParse(data[IDX_DISCOUNT], out i))
                {
                    valid = false;
                    errorMessageBuilder.AppendLine($"Invalid discount at row {row + 1}; ");
                }
            }

            // errorMessage stays null for a valid row.
            if (!valid)
            {
                errorMessage = errorMessageBuilder.ToString();
            }
            return valid;
        }

        /// <summary>
        /// Writes the message to tw and marks the row ERROR with the message in the next column;
        /// the sheet changes only in memory until Process saves it.
        /// </summary>
        private void WriteErrorExcel(TextWriter tw, Worksheet contractsSheet, int rowIndex, string errorMessage)
        {
            tw.WriteLine(errorMessage);
            contractsSheet.Cells[rowIndex, IDX_IMPORTED].Value = "ERROR";
            contractsSheet.Cells[rowIndex, IDX_ERROR_MESSAGE].Value = errorMessage;
        }

        /// <summary>
        /// Marks the row SUCCESS and replaces any earlier error text with message, which Process
        /// passes as null, clearing that cell.
        /// </summary>
        private void WriteSuccessExcel(Worksheet contractsSheet, int rowIndex, string message)
        {
            contractsSheet.Cells[rowIndex, IDX_IMPORTED].Value = "SUCCESS";
            contractsSheet.Cells[rowIndex, IDX_ERROR_MESSAGE].Value = message;
        }
    }
}
