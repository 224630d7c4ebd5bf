/*
 * Contracts for reserving modeled bytes from an authority-proof budget as a disposable, for budget
 * scopes with a parent budget, and for checking which budget an object is bound to.
 */
using System;

namespace IxdeZa.Core.World
{
    public interface IVoxelAuthorityProofBudget
    {
        IDisposable ReserveAuthorityProof(long modeledBytes);
    }

    public interface IVoxelAuthorityProofBudgetScope : IVoxelAuthorityProofBudget
    {
        IVoxelAuthorityProofBudget ParentBudget { get; }
    }

    public interface IVoxelAuthorityProofBudgetBinding
    {
        bool IsBoundToProofBudget(IVoxelAuthorityProofBudget budget);
    }
}
