using UnityEngine;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>
        /// The village paddies' shared work as the figures who farm them take it: sowing, tending and
        /// harvesting one reserved cell at a time.
        /// </summary>
        sealed class PaddyWork : IxdeZaFigure.IFieldWork
        {
            readonly IxdeZaOfflineCompositionRoot _root;

            public PaddyWork(IxdeZaOfflineCompositionRoot root)
            {
                _root = root;
            }

            public bool TryTake(IxdeZaFigure who, Vector3 place, out IxdeZaFigure.FieldJob job)
                => _root.TryTakePaddyJob(who, place, out job);

            public void Finish(IxdeZaFigure who, IxdeZaFigure.FieldJob job) => _root.FinishPaddyJob(job);

            public void Drop(IxdeZaFigure who, IxdeZaFigure.FieldJob job) => _root.DropPaddyJob(job);
        }
    }
}
