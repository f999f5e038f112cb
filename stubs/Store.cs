// Stand-in for the AlneDex platform's database: one JSON file, named by the StoreFile setting, that holds the data of
// the platform stand-ins. It is made from store.seed.json when missing, and written back on every save.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlneDex.BusinessItemLibraryProperties;
using AlneDex.Entities.Marketplace.Catalogs;
using AlneDex.Entities.Marketplace.Crm;
using AlneDex.Entities.Marketplace.Helpers;
using AlneDex.Entities.Marketplace.References;
using AlneDex.Entities.Marketplace.Tendering;
using AlneDex.Services.Community.Contracts.Companies;
using AlneDex.Services.Community.Contracts.SupportData;
using Fenlalio.CommonLibrary.Entities.Common;
using Fenlalio.CommonLibrary.ServiceMappings;

namespace AlneDex.Platform
{
    public class StoreData
    {
        public List<CompanyDataContract> Companies { get; set; } = new List<CompanyDataContract>();
        public List<CompanyRef> CompanyRefs { get; set; } = new List<CompanyRef>();
        public List<PaymentModeOptionDataContract> PaymentModes { get; set; } = new List<PaymentModeOptionDataContract>();
        public List<PaymentTermOptionDataContract> PaymentTerms { get; set; } = new List<PaymentTermOptionDataContract>();
        public List<Offer> Offers { get; set; } = new List<Offer>();
        public List<OfferBillingItem> BillingItems { get; set; } = new List<OfferBillingItem>();
        public List<ServiceMapping> ServiceMappings { get; set; } = new List<ServiceMapping>();
        public List<BusinessItemConfiguration> ItemConfigurations { get; set; } = new List<BusinessItemConfiguration>();
        public Dictionary<CounterName, long> Counters { get; set; } = new Dictionary<CounterName, long>();
        public List<Account> Accounts { get; set; } = new List<Account>();
        public List<SalesContract> Contracts { get; set; } = new List<SalesContract>();
        public List<ServiceProvisionItem> ProvisionedItems { get; set; } = new List<ServiceProvisionItem>();
    }

    public static class Store
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

        private static string FilePath
        {
            get { return ConfigurationManager.AppSettings["StoreFile"]; }
        }

        public static StoreData Load()
        {
            if (!File.Exists(FilePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
                File.Copy(Path.Combine(AppContext.BaseDirectory, "store.seed.json"), FilePath);
            }
            return JsonSerializer.Deserialize<StoreData>(File.ReadAllText(FilePath), options);
        }

        public static void Save(StoreData store)
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(store, options));
        }
    }
}
