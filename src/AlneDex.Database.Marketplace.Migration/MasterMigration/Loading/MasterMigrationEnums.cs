/*
 * Enumerates two sheet kinds numbered from one, so the default zero matches neither.
 */
namespace AlneDex.Database.Marketplace.Migration.MasterMigration.Loading
{
    public enum SheetValues
    {
        Contracts = 1,
        CancelContracts = 2
    }
}
