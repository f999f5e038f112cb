// Stand-in for the AlneDex platform's contract management: the business transaction that cancels or suspends a
// stored sales contract.
using AlneDex.Entities.Marketplace.Tendering;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.SOA;

namespace AlneDex.ContractsManagement.Entities.Tendering.BusinessTransactions
{
    public class CancelSalesContractBusinessTransactionInput
    {
        public long SalesContractId { get; set; }
        public bool SuspendOnly { get; set; }
        public string ReasonForCancelOrSuspension { get; set; }
    }

    public class CancelSalesContractBusinessTransactionOutput
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class CancelSalesContractBusinessTransaction : BusinessTransaction
    {
        public CancelSalesContractBusinessTransaction(string name, ApplicationInfo applicationInfo, SessionInfo sessionInfo, ProcessInfo processInfo, bool startTransaction)
            : base(name, applicationInfo, sessionInfo, processInfo, startTransaction)
        {
        }

        public CancelSalesContractBusinessTransactionInput Input { get; set; }

        public CancelSalesContractBusinessTransactionOutput Output { get; private set; }

        //Cancels the stored contract (suspends it when SuspendOnly), keeping the reason
        public void Execute()
        {
            Output = new CancelSalesContractBusinessTransactionOutput();
            SalesContract contract = SalesContract.Repository.GetById(Input.SalesContractId);
            if (contract == null)
            {
                Output.ErrorMessage = string.Format("Sales contract {0} does not exist.", Input.SalesContractId);
                return;
            }
            if (contract.BaseState != SalesContractStateEnum.Active)
            {
                Output.ErrorMessage = string.Format("Sales contract {0} is {1}, not Active.", contract.UniqueIdentifier, contract.BaseState);
                return;
            }

            contract.BaseState = Input.SuspendOnly ? SalesContractStateEnum.Suspended : SalesContractStateEnum.Cancelled;
            contract.State = contract.BaseState.ToString();
            contract.ReasonForCancelOrSuspension = Input.ReasonForCancelOrSuspension;
            SalesContract.Repository.Save(contract);
            Output.Success = true;
        }
    }
}
