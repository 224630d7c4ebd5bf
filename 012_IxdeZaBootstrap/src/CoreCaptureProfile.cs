using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;
using IxdeZa.Core.Authoring;
using IxdeZa.Core.Delivery;
using IxdeZa.Core.Architecture;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation.Portal;
using IxdeZa.Core.Generation.Macro;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Inventory;
using IxdeZa.Core.Network;
using IxdeZa.Core.Organism;
using IxdeZa.Core.Rules;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Progression;
using IxdeZa.Core.Spells;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.Simulation.NpcBehaviors;
using IxdeZa.Core.Simulation.PuzzleBehaviors;
using IxdeZa.Core.Simulation.SpellBehaviors;
using IxdeZa.Core.State;
using IxdeZa.Core.Recipe;
using IxdeZa.Core.Requests;
using IxdeZa.Core.Sound;
using IxdeZa.Core.Sound.Backend;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Presentation.Vfx.Backend;
using IxdeZa.Presentation.Vfx.Model;
using IxdeZa.Presentation.Vfx.Policy;
using IxdeZa.UI;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Transporting;
using VoxelPlay;
using GameKit.Dependencies.Utilities;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// None is the first member, so it is the enum's default (0). An unassigned field of this type
    /// therefore reads as None. Members take implicit values 0, 1 and 2, so reordering them changes
    /// any stored or compared number.
    /// </summary>
    internal enum CoreCaptureProfile { None, OwnedV1, EngineDomainV2 }
}
