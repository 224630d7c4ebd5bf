/*
 * Declares the capture profile selector, whose three distinct values are joined by two alias
 * names.
 */
using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;
using IxdeZa.Core.Authoring;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Network;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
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
    /// Legacy and Owned are aliases rather than new members: Legacy equals None (0) and Owned
    /// equals OwnedV1 (1). A switch with case labels for both names of one value will not compile.
    /// </summary>
    internal enum CoreCaptureProfile { None, OwnedV1, EngineDomainV2, Legacy = None, Owned = OwnedV1 }
}
