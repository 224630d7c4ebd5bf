// Part of the FishNet stand-in, in place of the RPC code that FishNet's code generator writes into
// each NetworkBehaviour: every method marked [ServerRpc], [ObserversRpc] or [TargetRpc] is patched
// at run time (through the NuGet package Lib.Harmony) so that a call on a spawned object runs where
// its attribute says. A server RPC called on a client is sent to the server and runs there if the
// caller owns the object; an observers RPC called on the server is sent to every authenticated
// client; a target RPC called on the server is sent to the connection it names. On the server the
// server RPC runs at once; on a host, the host's own client runs observers and target RPCs at once
// too. A method is named on the wire by a 32-bit FNV-1a hash of its type, name and parameter types.
using System;
using System.Collections.Generic;
using System.Reflection;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Serializing;
using HarmonyLib;

namespace FishNet.Object
{
    internal static class RpcRouter
    {
        internal enum RpcKind { None, Server, Observers, Target }

        private static readonly object Gate = new object();
        private static readonly HashSet<Assembly> Scanned = new HashSet<Assembly>();
        private static readonly Dictionary<uint, MethodInfo> ByKey = new Dictionary<uint, MethodInfo>();
        private static readonly Dictionary<MethodBase, uint> Keys = new Dictionary<MethodBase, uint>();
        private static Harmony _harmony;

        /// <summary>Set while a received RPC is handed to its method, so that the call runs here.</summary>
        [ThreadStatic] private static bool _delivering;

        /// <summary>Patches the RPC methods of every loaded assembly not patched yet.</summary>
        internal static void Install()
        {
            lock (Gate)
            {
                _harmony ??= new Harmony("FishNet.RpcRouter");
                var prefix = new HarmonyMethod(typeof(RpcRouter).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static));
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.IsDynamic || !Scanned.Add(assembly)) continue;
                    foreach (Type type in TypesOf(assembly))
                    {
                        if (!typeof(NetworkBehaviour).IsAssignableFrom(type)) continue;
                        foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            if (KindOf(method) == RpcKind.None || method.IsAbstract || method.ContainsGenericParameters) continue;
                            uint key = KeyOf(method);
                            ByKey[key] = method;
                            Keys[method] = key;
                            _harmony.Patch(method, prefix);
                        }
                    }
                }
            }
        }

        internal static RpcKind KindOf(MethodBase method)
        {
            if (method.IsDefined(typeof(ServerRpcAttribute), false)) return RpcKind.Server;
            if (method.IsDefined(typeof(ObserversRpcAttribute), false)) return RpcKind.Observers;
            if (method.IsDefined(typeof(TargetRpcAttribute), false)) return RpcKind.Target;
            return RpcKind.None;
        }

        /// <summary>Runs before each RPC method: true lets the call run here, false means it was sent.</summary>
        private static bool Prefix(object __instance, MethodBase __originalMethod, object[] __args)
        {
            if (_delivering)
            {
                _delivering = false;
                return true;
            }
            var behaviour = (NetworkBehaviour)__instance;
            NetworkManager manager = behaviour.NetworkManager;
            if (manager == null || !behaviour.IsSpawned || !Keys.TryGetValue(__originalMethod, out uint key)) return true;
            switch (KindOf(__originalMethod))
            {
                case RpcKind.Server:
                    if (manager.IsServerStarted) return true;
                    if (manager.IsClientStarted) manager.ClientManager.SendRpc(behaviour.ObjectId, key, Pack(__originalMethod, __args, 0));
                    return false;
                case RpcKind.Observers:
                    if (!manager.IsServerStarted) return true;
                    manager.ServerManager.SendRpc(null, behaviour.ObjectId, key, Pack(__originalMethod, __args, 0));
                    return manager.IsClientStarted;
                case RpcKind.Target:
                    if (!manager.IsServerStarted) return true;
                    var target = __args.Length > 0 ? __args[0] as NetworkConnection : null;
                    if (target == null) return false;
                    if (manager.IsClientStarted && manager.ClientManager.Connection != null && manager.ClientManager.Connection.ClientId == target.ClientId) return true;
                    manager.ServerManager.SendRpc(target, behaviour.ObjectId, key, Pack(__originalMethod, __args, 1));
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Runs an RPC that arrived for a spawned object: on the server only a server RPC, from the
        /// object's owner; on a client only an observers or target RPC (a target RPC's connection
        /// is this client's own).
        /// </summary>
        internal static void Deliver(NetworkObject networkObject, uint key, Reader reader, bool asServer, NetworkConnection from)
        {
            if (networkObject == null || !ByKey.TryGetValue(key, out MethodInfo method)) return;
            RpcKind kind = KindOf(method);
            if (asServer ? kind != RpcKind.Server || from == null || networkObject.Owner.ClientId != from.ClientId : kind == RpcKind.Server) return;
            var behaviour = (NetworkBehaviour)networkObject.GetComponentInChildren(method.DeclaringType, true);
            if (behaviour == null) return;
            ParameterInfo[] parameters = method.GetParameters();
            var args = new object[parameters.Length];
            int first = 0;
            if (kind == RpcKind.Target)
            {
                args[0] = from;
                first = 1;
            }
            for (int index = first; index < parameters.Length; index++) args[index] = BoxedValues.Read(reader, parameters[index].ParameterType);
            _delivering = true;
            try
            {
                method.Invoke(behaviour, args);
            }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            }
            finally
            {
                _delivering = false;
            }
        }

        private static byte[] Pack(MethodBase method, object[] args, int first)
        {
            var writer = new Writer();
            ParameterInfo[] parameters = method.GetParameters();
            for (int index = first; index < parameters.Length; index++) BoxedValues.Write(writer, parameters[index].ParameterType, args[index]);
            ArraySegment<byte> written = writer.GetArraySegment();
            return written.AsSpan().ToArray();
        }

        private static uint KeyOf(MethodInfo method)
        {
            var text = new System.Text.StringBuilder(method.DeclaringType.FullName).Append('.').Append(method.Name);
            foreach (ParameterInfo parameter in method.GetParameters()) text.Append(',').Append(parameter.ParameterType.FullName);
            uint hash = 2166136261;
            foreach (char c in text.ToString()) hash = (hash ^ c) * 16777619;
            return hash;
        }

        private static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException exception) { return Array.FindAll(exception.Types, t => t != null); }
            catch { return Array.Empty<Type>(); }
        }
    }
}
