using FTPRushCore.Settings;
using FTPRushCore.Transfer;

namespace FTPRushDesktop
{
    /// <summary>
    /// The transfers that completed.
    /// </summary>
    public class SuccessfulTransferView : TransferListView
    {
        public SuccessfulTransferView() : base(TransferManager.Instance().GetSuccessfulItems())
        {
        }
    }

    /// <summary>
    /// The transfers that failed, with the error.
    /// </summary>
    public class FailedTransferView : TransferListView
    {
        public FailedTransferView() : base(TransferManager.Instance().GetFailedItems())
        {
            AddColumn(L.INFORMATION, item => item.Message, 25);
        }
    }

    /// <summary>
    /// The transfers that were skipped, with the reason.
    /// </summary>
    public class SkippedTransferView : TransferListView
    {
        public SkippedTransferView() : base(TransferManager.Instance().GetSkippedItems())
        {
            AddColumn(L.INFORMATION, item => item.Message, 25);
        }
    }
}
