// Stand-in for the AlneDex platform's web services (Community: Companies, SupportData): the members that
// MasterMigration calls, answered from the JSON store of Store.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using AlneDex.Platform;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Entities;

namespace AlneDex.Services.Community.Contracts
{
    public class QueryResponseMessage<T>
    {
        public QueryResponseMessage(IEnumerable<T> items)
        {
            QueryResult = new CustomListDataContract<T>();
            QueryResult.Items.AddRange(items);
        }

        public CustomListDataContract<T> QueryResult { get; private set; }
    }
}

namespace AlneDex.Services.Community.Contracts.Companies
{
    public class CompanyDataContract
    {
        public string Code { get; set; }
        public string VAT { get; set; }
        public bool IsActive { get; set; }
    }

    public class GetCompanyByVATRequestMessage
    {
        public GetCompanyByVATRequestMessage(BusinessTransaction businessTransaction)
        {
        }

        public string VAT { get; set; }
    }

    public class CompaniesServiceClient : IDisposable
    {
        //The active companies of that VAT
        public QueryResponseMessage<CompanyDataContract> GetCompanyByVAT(GetCompanyByVATRequestMessage request)
        {
            return new QueryResponseMessage<CompanyDataContract>(Store.Load().Companies.Where(c => c.IsActive && c.VAT == request.VAT));
        }

        public void Dispose()
        {
        }
    }
}

namespace AlneDex.Services.Community.Contracts.SupportData
{
    public class PaymentModeOptionDataContract
    {
        public string UniqueIdentifier { get; set; }
        public string ExternalID { get; set; }
    }

    public class PaymentTermOptionDataContract
    {
        public string UniqueIdentifier { get; set; }
        public string ExternalID { get; set; }
    }

    public class PaymentModeOptionGetAllRequestMessage
    {
        public PaymentModeOptionGetAllRequestMessage(BusinessTransaction businessTransaction)
        {
        }
    }

    public class PaymentTermOptionGetAllRequestMessage
    {
        public PaymentTermOptionGetAllRequestMessage(BusinessTransaction businessTransaction)
        {
        }
    }

    public class SupportDataServiceClient : IDisposable
    {
        public QueryResponseMessage<PaymentModeOptionDataContract> PaymentModeOptionGetAll(PaymentModeOptionGetAllRequestMessage request)
        {
            return new QueryResponseMessage<PaymentModeOptionDataContract>(Store.Load().PaymentModes);
        }

        public QueryResponseMessage<PaymentTermOptionDataContract> PaymentTermOptionGetAll(PaymentTermOptionGetAllRequestMessage request)
        {
            return new QueryResponseMessage<PaymentTermOptionDataContract>(Store.Load().PaymentTerms);
        }

        public void Dispose()
        {
        }
    }
}
