using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using UnityEngine;

namespace IxdeZa.UI
{
    /// <summary>
    /// Takes off the whole outfit as a unit.
    /// </summary>
    public interface IIxdeZaOutfitUiSession : IIxdeZaPlayerUiSession
    {
        /// <summary>
        /// Read this first to enable or grey out the undress control.
        /// </summary>
        bool CanUndress { get; }
        void Undress();
    }
}
