// Stand-in for the AlneDex platform's entities and repositories (Marketplace: References, Crm, Tendering, Catalogs,
// DataSheet, TenderingSupport), its caches and its service provisioning: the members that MasterMigration calls,
// kept in the JSON store of Store.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using AlneDex.BusinessItemLibraryProperties;
using AlneDex.Entities.Marketplace.Crm;
using AlneDex.Entities.Marketplace.DataSheet;
using AlneDex.Entities.Marketplace.References;
using AlneDex.Entities.Marketplace.TenderingSupport;
using AlneDex.Platform;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Common;

namespace AlneDex.Entities.Marketplace.References
{
    public class CompanyRef
    {
        public static CompanyRefRepository Repository { get; } = new CompanyRefRepository();

        public long Id { get; set; }
        public string Code { get; set; }
    }

    public class CompanyRefRepository
    {
        public CompanyRef GetCompanyRefByCode(string code)
        {
            return Store.Load().CompanyRefs.FirstOrDefault(c => c.Code == code);
        }
    }
}

namespace AlneDex.Entities.Marketplace.Crm
{
    public enum PaymentPeriodsEnum
    {
        Monthly,
        Quarterly,
        Yearly,
        Other
    }

    public class Account
    {
        public static AccountRepository Repository { get; } = new AccountRepository();

        public string OwnerCompanyCode { get; set; }
        public string ClientCompanyCode { get; set; }
        public BaseStateEnum ActivationState { get; set; }
        public string PaymentMethod { get; set; }
        public string PaymentTerm { get; set; }
        public PaymentPeriodsEnum PaymentPeriodicity { get; set; }
    }

    public class AccountRepository
    {
        public Account GetAccountByCompanyCode(string ownerCompanyCode, string clientCompanyCode)
        {
            return Store.Load().Accounts.FirstOrDefault(a => a.OwnerCompanyCode == ownerCompanyCode && a.ClientCompanyCode == clientCompanyCode);
        }

        public void Save(Account account)
        {
            StoreData store = Store.Load();
            store.Accounts.RemoveAll(a => a.OwnerCompanyCode == account.OwnerCompanyCode && a.ClientCompanyCode == account.ClientCompanyCode);
            store.Accounts.Add(account);
            Store.Save(store);
        }
    }
}

namespace AlneDex.Entities.Marketplace.Tendering
{
    public enum SalesContractStateEnum
    {
        Active,
        Suspended,
        Cancelled
    }

    public enum PaymentConditionsEnum
    {
        Prepaid,
        Postpaid
    }

    public class SalesContractSDDAccount
    {
        public string AccountNumber { get; set; }
        public string DebtorCode { get; set; }
    }

    public class SalesContract
    {
        public static SalesContractRepository Repository { get; } = new SalesContractRepository();

        public long Id { get; set; }
        public string UniqueIdentifier { get; set; }
        public SalesContractStateEnum BaseState { get; set; }
        public string State { get; set; }
        public string ReasonForCancelOrSuspension { get; set; }
        public string ProfileDocUniqueName { get; set; }
        public string Reference { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string SalesContractCurrencyCode { get; set; }
        public bool IsRenewable { get; set; }
        public int TotalDecimalPlaces { get; set; }
        public PaymentPeriodsEnum PaymentPeriodicity { get; set; }
        public PaymentConditionsEnum PaymentConditions { get; set; }
        public SalesContractSDDAccount SDDAccountDetails { get; set; }
        public Account BillingAccount { get; set; }
        public Account Account { get; set; }
        public CompanyRef SupplierCompany { get; set; }
        public ContractData Data { get; set; }
        public decimal? ContractValue { get; set; }
    }

    public class SalesContractRepository
    {
        public SalesContract GetByUniqueIdentifier(string uniqueIdentifier)
        {
            return Store.Load().Contracts.FirstOrDefault(c => c.UniqueIdentifier == uniqueIdentifier);
        }

        public SalesContract GetById(long id)
        {
            return Store.Load().Contracts.FirstOrDefault(c => c.Id == id);
        }

        //A new contract gets its Id and UniqueIdentifier
        public void Save(SalesContract contract)
        {
            StoreData store = Store.Load();
            if (contract.Id == 0)
            {
                contract.Id = store.Contracts.Select(c => c.Id).DefaultIfEmpty().Max() + 1;
                contract.UniqueIdentifier = Guid.NewGuid().ToString();
            }
            store.Contracts.RemoveAll(c => c.Id == contract.Id);
            store.Contracts.Add(contract);
            Store.Save(store);
        }
    }
}

namespace AlneDex.Entities.Marketplace.Catalogs
{
    public enum OfferTypeEnum
    {
        Single,
        Pack
    }

    public class OfferPackItem
    {
        public string Reference { get; set; }
    }

    public class OfferBillingItem
    {
        public long OfferId { get; set; }
        public string ProviderCompanyCode { get; set; }
        public string PriceList { get; set; }
        public long BillingItemId { get; set; }
        public string BillingItemMeasureUnit { get; set; }
        public decimal PriceListItemValue { get; set; }
    }

    public class Offer
    {
        public static OfferRepository Repository { get; } = new OfferRepository();

        public long Id { get; set; }
        public long CompanyRefId { get; set; }
        public string Reference { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public OfferTypeEnum Type { get; set; }
        public CustomList<OfferPackItem> PackItems { get; set; } = new CustomList<OfferPackItem>();
    }

    public class GetOfferByReferenceAndCompRefQueryParameters
    {
        public string Reference { get; set; }
        public long CompanyRefId { get; set; }
    }

    public class GetOfferPackItemsByOfferIdQueryParameters
    {
        public long OfferId { get; set; }
    }

    public class GetOffersBillingItemsAllQueryParameters
    {
        public EntityIdListDataRecord OfferIds { get; set; }
        public string ProviderCompanyCode { get; set; }
        public string PriceList { get; set; }
    }

    public class OfferRepository
    {
        public Offer GetOfferByReferenceAndCompRef(GetOfferByReferenceAndCompRefQueryParameters parameters)
        {
            return Store.Load().Offers.FirstOrDefault(o => o.Reference == parameters.Reference && o.CompanyRefId == parameters.CompanyRefId);
        }

        public CustomList<OfferPackItem> GetOfferPackItemsByOfferId(GetOfferPackItemsByOfferIdQueryParameters parameters, bool loadDetails)
        {
            return Store.Load().Offers.FirstOrDefault(o => o.Id == parameters.OfferId)?.PackItems;
        }

        //The billing items of those offers, on that price list, for that provider
        public CustomList<OfferBillingItem> GetOffersBillingItemsAll(GetOffersBillingItemsAllQueryParameters parameters)
        {
            var items = new CustomList<OfferBillingItem>();
            items.AddRange(Store.Load().BillingItems.Where(b => parameters.OfferIds.Contains(b.OfferId) && b.ProviderCompanyCode == parameters.ProviderCompanyCode && b.PriceList == parameters.PriceList));
            return items;
        }
    }
}

namespace AlneDex.BusinessItemLibraryProperties
{
    public class ScreenConfiguration
    {
        public string Name { get; set; }
    }

    public class ScreenConfigurationCollection
    {
        public List<ScreenConfiguration> ScreenConfiguration { get; set; } = new List<ScreenConfiguration>();
    }

    public class BusinessItemConfiguration
    {
        public string Name { get; set; }
        public ScreenConfigurationCollection ScreenConfigurations { get; set; } = new ScreenConfigurationCollection();
    }
}

namespace AlneDex.Entities.Marketplace.CacheManager
{
    public class BusinessItemLibraryPropertiesCacheManager
    {
        public static BusinessItemLibraryPropertiesCacheManager Instance { get; } = new BusinessItemLibraryPropertiesCacheManager();

        public BusinessItemConfiguration Get(string name)
        {
            return Store.Load().ItemConfigurations.FirstOrDefault(c => c.Name == name);
        }
    }
}

namespace AlneDex.Entities.Marketplace.DataSheet
{
    public enum OutlineTypeEnum
    {
        Line
    }

    public enum ItemLineTypeEnum
    {
        DataSheet,
        OfferValueLine,
        Total
    }

    public enum DataSheetDocumentTypeEnum
    {
        OfferResponseLine
    }

    public enum BusinessItemLineValuePropertyTypeEnum
    {
        ItemDescription,
        ItemReference,
        RequestedQuantity,
        Unity,
        UnitCost,
        SourcePrice,
        OfferUnitSourcePrice,
        DiscountPercentage,
        UnitPrice,
        CatalogueUnitPrice,
        CostPriceFinal,
        OfferValueUnitCost,
        OfferValueRequestedQuantity,
        OfferValueUnitPrice
    }

    public class BusinessItemLineValue
    {
        public string Value { get; set; }
    }

    public class BusinessItemLine
    {
        //A new line of that type with its own Identifier
        public static BusinessItemLine Factory(ItemLineTypeEnum type, BusinessItemConfiguration configuration)
        {
            return new BusinessItemLine() { ItemType = type, Identifier = Guid.NewGuid() };
        }

        public Dictionary<BusinessItemLineValuePropertyTypeEnum, BusinessItemLineValue> Values { get; set; } = new Dictionary<BusinessItemLineValuePropertyTypeEnum, BusinessItemLineValue>();

        public BusinessItemLineValue this[BusinessItemLineValuePropertyTypeEnum property]
        {
            get
            {
                if (!Values.TryGetValue(property, out BusinessItemLineValue value))
                {
                    value = Values[property] = new BusinessItemLineValue();
                }
                return value;
            }
        }

        public Guid Identifier { get; set; }
        public Guid BusinessItemLinesId { get; set; }
        public ItemLineTypeEnum ItemType { get; set; }
        public DataSheetDocumentTypeEnum CreatedOnDocument { get; set; }
        public long QuestionOwner { get; set; }
        public Guid ParentLine { get; set; }
        public Guid SiblingLine { get; set; }
        public Guid PreviousLine { get; set; }
        public Guid FirstChildLine { get; set; }
        public Guid LastChildLine { get; set; }
        public int ChildLineCount { get; set; }
        public string ItemCode { get; set; }
    }

    public class BusinessItemOutline
    {
        public Guid Identifier { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string LotCode { get; set; }
        public OutlineTypeEnum Type { get; set; }
        public bool IsVisible { get; set; }
        public PriceListQuestion Question { get; set; }

        public void AssignIdentifier()
        {
            Identifier = Guid.NewGuid();
        }
    }

    public class BusinessItemOutlineContainer
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public Guid FirstChildLine { get; set; }
        public Guid LastChildLine { get; set; }
        public int ChildLineCount { get; set; }
        public EntityList<BusinessItemOutline> Outlines { get; set; }
    }

    public class ContractData
    {
        public string Name { get; set; }
        public long UniqueIdentifier { get; set; }
        public EntityList<BusinessItemOutlineContainer> DataOutline { get; set; } = new EntityList<BusinessItemOutlineContainer>();
        public EntityList<BusinessItemLine> Items { get; set; } = new EntityList<BusinessItemLine>();

        //The lines of each outline's question, its total line last, become the contract's items, owned by that question
        public void ConvertQuestionsToItems()
        {
            foreach (PriceListQuestion question in DataOutline.Where(c => c.Outlines != null).SelectMany(c => c.Outlines).Select(o => o.Question).Where(q => q != null))
            {
                foreach (BusinessItemLine line in question.Lines.Append(question.TotalLine).Where(l => l != null))
                {
                    line.QuestionOwner = question.PimId;
                    Items.Add(line);
                }
            }
        }
    }
}

namespace AlneDex.Entities.Marketplace.TenderingSupport
{
    public class PriceListQuestion
    {
        public bool CountToTotal { get; set; }
        public long PimId { get; set; }
        public string Content { get; set; }
        public string ConfigurationName { get; set; }
        public string ScreenConfigurationName { get; set; }
        public EntityList<BusinessItemLine> Lines { get; set; }
        public int NumberOfLines { get; set; }
        public Guid FirstChildLine { get; set; }
        public Guid LastChildLine { get; set; }
        public int ChildLineCount { get; set; }
        public BusinessItemLine TotalLine { get; set; }
    }
}

namespace AlneDex.Entities.Marketplace.Helpers
{
    public enum ServiceActionEnum
    {
        Create
    }

    public class ServiceProvisionOfferItem
    {
        public DateTime StartDate { get; set; }
        public DateTime ExpireDate { get; set; }
        public string OfferReference { get; set; }
        public int Quantity { get; set; }
    }

    public class ServiceProvisionItem
    {
        public ServiceActionEnum Action { get; set; }
        public string CompanyCode { get; set; }
        public string UserCode { get; set; }
        public string ResponsibleCompanyCode { get; set; }
        public string ResponsibleUserCode { get; set; }
        public EntityList<ServiceProvisionOfferItem> ServiceItems { get; set; }
    }

    //Stands in for the server that provisions services: it records the item in the store
    public static class ServiceProvisioningHelper
    {
        public static void ProvisionServices(BusinessTransaction businessTransaction, ServiceProvisionItem item)
        {
            StoreData store = Store.Load();
            store.ProvisionedItems.Add(item);
            Store.Save(store);
        }
    }
}
