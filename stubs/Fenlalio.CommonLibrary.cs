// Stand-in for Fenlalio.CommonLibrary, the platform's common library: the members that MasterMigration calls.
// Its data (counters, service mappings) lives in the JSON store of Store.cs.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Transactions;
using AlneDex.Platform;
using Fenlalio.CommonLibrary.SOA;

namespace Fenlalio.CommonLibrary.Common
{
    public static class ExceptionExtensions
    {
        //The messages of the exception and its inner ones, then the stack trace
        public static string GetAllMessagesAndStackTrace(this Exception exception)
        {
            var sb = new StringBuilder();
            for (Exception ex = exception; ex != null; ex = ex.InnerException)
            {
                sb.AppendLine(ex.Message);
            }
            sb.Append(exception.StackTrace);
            return sb.ToString();
        }
    }

    public static class CommonSettings
    {
        public static string ApplicationName { get { return ConfigurationManager.AppSettings["ApplicationName"]; } }
        public static string SystemUserCode { get { return ConfigurationManager.AppSettings["SystemUserCode"]; } }
        public static string SystemCompanyCode { get { return ConfigurationManager.AppSettings["SystemCompanyCode"]; } }
        public static string PortalCode { get { return ConfigurationManager.AppSettings["PortalCode"]; } }
    }
}

namespace Fenlalio.CommonLibrary.SOA
{
    public class ApplicationInfo
    {
        public string ClientApplicationName { get; set; }
        public DateTime ClientApplicationDateTime { get; set; }
    }

    public class SessionInfo
    {
        public string ResponsibleUser { get; set; }
        public string LoggedCompanyCode { get; set; }
        public string CultureCode { get; set; }
    }

    public class ProcessInfo
    {
    }
}

namespace Fenlalio.CommonLibrary.BusinessTransactions
{
    //Plain stand-in for the platform's business transaction: the context that its calls run in
    public class BusinessTransaction : IDisposable
    {
        public static bool PersistLog { get; set; }

        public BusinessTransaction(string name, ApplicationInfo applicationInfo, SessionInfo sessionInfo, ProcessInfo processInfo, bool startTransaction)
        {
        }

        public bool ShouldCreateLog { get; set; }

        public void Dispose()
        {
        }
    }
}

namespace Fenlalio.CommonLibrary.Collections
{
    public class CustomList<T> : List<T>
    {
    }

    public static class CollectionExtensions
    {
        public static void AddIfNew<T>(this ICollection<T> list, T item)
        {
            if (!list.Contains(item))
            {
                list.Add(item);
            }
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> list)
        {
            return list == null || !list.Any();
        }
    }
}

namespace Fenlalio.CommonLibrary.Entities
{
    public class CustomListDataContract<T> : IEnumerable<T>
    {
        public Collections.CustomList<T> Items { get; set; } = new Collections.CustomList<T>();

        public int Count
        {
            get { return Items.Count; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class EntityList<T> : List<T>
    {
    }

    public class EntityIdListDataRecord : List<long>
    {
    }

    public abstract class BaseEntity
    {
        public static TransactionOptions DefaultTransactionOptions
        {
            get { return new TransactionOptions() { IsolationLevel = IsolationLevel.ReadCommitted, Timeout = TransactionManager.DefaultTimeout }; }
        }
    }
}

namespace Fenlalio.CommonLibrary.Entities.Common
{
    public enum BaseStateEnum
    {
        Inactive,
        Active
    }

    public enum CounterName
    {
        AdvanceSaleInvoiceHeader,
        UniquePimID
    }

    public static class Counter
    {
        //The next value of that counter, kept in the store
        public static long NextValue(CounterName name)
        {
            StoreData store = Store.Load();
            store.Counters.TryGetValue(name, out long value);
            store.Counters[name] = ++value;
            Store.Save(store);
            return value;
        }
    }
}

namespace Fenlalio.CommonLibrary.ServiceMappings
{
    public enum ServiceMappingType
    {
        ComponentIdentifier
    }

    public class ServiceMappingEntry
    {
        public string Reference { get; set; }
        public string PortalCode { get; set; }
        public string ResourceName { get; set; }
    }

    public class ServiceMapping
    {
        public ServiceMappingType Type { get; set; }
        public List<ServiceMappingEntry> Entries { get; set; } = new List<ServiceMappingEntry>();

        //The resource names mapped to that offer reference on that portal
        public List<string> GetResourceNames(string reference, string portalCode)
        {
            return Entries.Where(e => e.Reference == reference && e.PortalCode == portalCode).Select(e => e.ResourceName).ToList();
        }
    }
}

namespace Fenlalio.CommonLibrary.MetaModels.Caching
{
    using Fenlalio.CommonLibrary.ServiceMappings;

    public class ServiceMappingCacheManager
    {
        public static ServiceMappingCacheManager Instance { get; } = new ServiceMappingCacheManager();

        public ServiceMapping Get(ServiceMappingType type)
        {
            return Store.Load().ServiceMappings.FirstOrDefault(m => m.Type == type);
        }
    }
}
