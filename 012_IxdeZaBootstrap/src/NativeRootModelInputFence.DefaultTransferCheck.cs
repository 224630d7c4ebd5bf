using System;

namespace IxdeZa.Bootstrap
{
    internal sealed partial class NativeRootModelInputFence
    {
        /// <summary>
        /// The transferred image carries a default binding exactly when this fence pinned a
        /// default source, and then the pin's key and native index.
        /// </summary>
        private void RequireDefaultTransfer(NativeTreeModelImage image)
        {
            CheckThread();
            if (image == null) throw new InvalidOperationException("Transfer model image is missing.");
            NativeTreeDefaultValue value = image.DefaultBinding;
            if (_treeDefaultPin == null)
            {
                if (value != null) throw new InvalidOperationException("Transfer model image carries an unpinned default binding.");
                return;
            }
            _treeBudget.RequireExactReservation(_treeDefaultPin.QualReceipt);
            if (value == null || value.Version != 1 || value.Key.Value != _treeDefaultPin.Key || value.SourceIndex != _treeDefaultPin.Index)
                throw new InvalidOperationException("Transfer model default binding differs from its pinned source.");
        }
    }
}
