/*
 * Lets a commission board page read a snapshot of one board by its content key and send accept,
 * complete and abandon actions, each returning a submission typed with that action's result.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;

namespace IxdeZa.UI
{
    public interface IIxdeZaCommissionBoardUiSession : IIxdeZaPlayerUiSession
    {
        IxdeZaCommissionBoardSnapshot CaptureCommissionBoardSnapshot(ContentKey boardKey);
        IxdeZaUiSubmission<CommissionAcceptResult> AcceptCommission(IxdeZaCommissionAcceptAction action);
        IxdeZaUiSubmission<CommissionCompleteResult> CompleteCommission(IxdeZaCommissionCompleteAction action);
        IxdeZaUiSubmission<CommissionAbandonResult> AbandonCommission(IxdeZaCommissionAbandonAction action);
    }
}
