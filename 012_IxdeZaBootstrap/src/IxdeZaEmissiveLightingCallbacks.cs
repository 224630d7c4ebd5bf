/*
 * Takes a reflective inventory of every delegate attached to nine chunk and tree mutation events
 * on a VoxelPlay environment. The inventory is accepted only when it holds exactly one water-seam
 * render callback and one paired tree-protection before/after set, either attached directly or
 * through an authored tree dispatcher. Capture builds an Attestation of serializable descriptors
 * plus live delegates, targets and authored identity strings. IsSame recaptures from scratch and
 * compares the result field by field and index by index. Every check reports through Fail, and any
 * exception during capture becomes a failure instead of escaping.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>Recognizes every mutation callback before resident publication.</summary>
    public static class IxdeZaEmissiveLightingCallbacks
    {
        /// <summary>
        /// One row per attached delegate. invocationOrder is a running index across all events, not
        /// per event, so a successful capture has exactly three rows: 0 for OnChunkRender, 1 for
        /// OnTreeBeforeCreate and 2 for OnTreeAfterCreate.
        /// </summary>
        [Serializable]
        public sealed class CallbackDescriptor
        {
            public int invocationOrder;
            public string eventName;
            public string declaringType;
            public string methodName;
            public string assemblySimpleName;
            public string targetType;
            public bool isStatic;
        }

        /// <summary>
        /// Only profile and callbacks are serialized; the NonSerialized fields hold live objects
        /// used for identity checks. A deserialized copy therefore has no environment and no
        /// callbackReferences, and IsSameCore rejects it.
        /// </summary>
        [Serializable]
        public sealed class Attestation
        {
            /// <summary>
            /// Replaced by the authored-tree profile when an authored runtime is present, and
            /// IsSame compares it, so a switch between the two modes counts as a change.
            /// </summary>
            public string profile = "DeclaredResidentEmissiveLightingCallbacksV1";
            public List<CallbackDescriptor> callbacks = new List<CallbackDescriptor>();
            /// <summary>
            /// Parallel to callbacks by index and compared with object.Equals, which for delegates
            /// means the same method on the same target.
            /// </summary>
            [NonSerialized] internal Delegate[] callbackReferences;
            [NonSerialized] internal VoxelPlay.VoxelPlayEnvironment environment;
            [NonSerialized] internal object waterTarget;
            [NonSerialized] internal object treeTarget;
            [NonSerialized] internal VoxelAuthoredTreeRuntime authoredTreeRuntime;
            [NonSerialized] internal string authoredTreeProfileIdentity;
            [NonSerialized] internal string authoredTreeGeometryConfigHash;
            [NonSerialized] internal string authoredTreeColumnsConfigHash;
            [NonSerialized] internal string authoredTreeConfigHash;
        }

        /// <summary>
        /// Array order fixes the descriptor order. Each name needs a matching event, a backing
        /// field and a case in HasExpectedEventType, or capture fails. OnTreeBeforeCreate precedes
        /// OnTreeAfterCreate, so the before target is known when the after hook is checked.
        /// </summary>
        private static readonly string[] MutationEvents =
        {
            "OnChunkBeforeCreate", "OnChunkBeforeDetailGeneration", "OnChunkAfterCreate", "OnChunkChanged",
            "OnChunkReuse", "OnChunkRender", "OnChunkAfterFirstRender", "OnTreeBeforeCreate", "OnTreeAfterCreate"
        };
        private const BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        // Bounds both diagnostic descriptors and the strong references that pin callback targets
        // through revalidation. Rejecting the 257th callback fails closed before unbounded growth.
        private const int MaxCallbacks = 256;

        /// <summary>
        /// Strict form with no chunk scope, where the water policy's pending suppression set must
        /// be empty.
        /// </summary>
        public static bool TryCapture(VoxelPlay.VoxelPlayEnvironment env, out Attestation attestation, out string failure)
        {
            return TryCaptureCore(env, null, true, out attestation, out failure);
        }

        /// <summary>
        /// A null scope or one above 4096 chunks is rejected before any reflection. With final true
        /// the pending water set must be empty; with final false it may hold chunks, but only
        /// chunks inside the scope.
        /// </summary>
        internal static bool TryCaptureForStaticModelPublication(VoxelPlay.VoxelPlayEnvironment env, HashSet<VoxelPlay.VoxelChunk> admittedScope, bool final, out Attestation attestation, out string failure)
        {
            if (admittedScope == null || admittedScope.Count > 4096) { attestation = null; return Fail("Static-model publication callback scope is missing or exceeds 4096 chunks.", out failure); }
            return TryCaptureCore(env, admittedScope, final, out attestation, out failure);
        }

        /// <summary>
        /// Builds the attestation in a local and assigns the out value only after every check
        /// passes, so a failure never hands back a partial result.
        /// </summary>
        private static bool TryCaptureCore(VoxelPlay.VoxelPlayEnvironment env, HashSet<VoxelPlay.VoxelChunk> admittedScope, bool requireEmptyWaterSuppression, out Attestation attestation, out string failure)
        {
            attestation = null; failure = null;
            try
            {
                // Applies both a plain reference null test and the type's own equality comparison
                // to env.
                if ((object)env == null || env == null) return Fail("Callback attestation requires a live environment.", out failure);
                Type envType = env.GetType();
                // Looked up by exact signature: an instance method named OnChunkRender with a
                // single VoxelChunk parameter. A renamed or re-typed method yields null and fails
                // the shape check below.
                MethodInfo waterCallback = typeof(VoxelPlay4WaterSurfaceSeamPolicy).GetMethod(
                    "OnChunkRender", InstanceMembers, null, new[] { typeof(VoxelPlay.VoxelChunk) }, null);
                // The nested type is resolved by name, so a rename makes capture fail rather than
                // silently recognize nothing.
                Type treeType = typeof(IxdeZaWorldSelection).GetNestedType("IsekaiTreePlacementProtection", InstanceMembers);
                if (waterCallback == null || waterCallback.IsStatic || waterCallback.ReturnType != typeof(void) || treeType == null)
                    return Fail("Recognized emissive callback method reflection shape changed.", out failure);
                MethodInfo before = treeType.GetMethod("CaptureProtectedCells", InstanceMembers);
                MethodInfo after = treeType.GetMethod("RestoreProtectedCells", InstanceMembers);
                if (!ValidateTreeMethods(before, after, out failure)) return false;

                Attestation value = new Attestation { environment = env };
                VoxelAuthoredTreeRuntime authored;
                // The boolean result is ignored. A null runtime selects the legacy mode, where the
                // tree hooks are attached to the events directly.
                VoxelAuthoredTreeRuntime.TryGet(env, out authored);
                if (authored != null)
                {
                    // Any exception raised here is converted into a failure by the catch at the
                    // end of the method.
                    authored.RequireHealthy();
                    Delegate[] beforeInvocations = authored.LegacyBefore?.GetInvocationList();
                    // The runtime must wrap exactly one legacy before delegate bound to
                    // CaptureProtectedCells on a non-null target. Its LegacyAfter must be bound to
                    // RestoreProtectedCells on that same object.
                    if (beforeInvocations == null || beforeInvocations.Length != 1 || beforeInvocations[0].Method != before || beforeInvocations[0].Target == null
                        || authored.LegacyAfter == null || authored.LegacyAfter.Method != after || beforeInvocations[0].Target != authored.LegacyAfter.Target)
                        return Fail("Authored dispatcher does not own the exact paired Isekai legacy hooks.", out failure);
                    value.profile = "DeclaredResidentEmissiveAuthoredTreeCallbacksV1";
                    value.authoredTreeRuntime = authored;
                    // These four identity strings are frozen here so that IsSame can detect an
                    // authored configuration swap even when the dispatcher delegate itself is
                    // unchanged.
                    value.authoredTreeProfileIdentity = authored.ProfileIdentity;
                    value.authoredTreeGeometryConfigHash = authored.Inputs.Geometry.ConfigHash;
                    value.authoredTreeColumnsConfigHash = authored.Inputs.Columns.ConfigHash;
                    value.authoredTreeConfigHash = authored.Inputs.ConfigHash;
                    if (string.IsNullOrEmpty(value.authoredTreeProfileIdentity)
                        || string.IsNullOrEmpty(value.authoredTreeGeometryConfigHash)
                        || string.IsNullOrEmpty(value.authoredTreeColumnsConfigHash)
                        || string.IsNullOrEmpty(value.authoredTreeConfigHash))
                        return Fail("Authored callback identity is incomplete.", out failure);
                }

                List<Delegate> references = new List<Delegate>();
                // waterRecognized and treeRecognized collect the targets seen in the loop. The
                // three counters must each end at exactly 1.
                object waterRecognized = null, treeRecognized = null;
                int waterCount = 0, treeBeforeCount = 0, treeAfterCount = 0;
                foreach (string eventName in MutationEvents)
                {
                    EventInfo evt; Delegate handler;
                    if (!TryReadEvent(env, envType, eventName, out evt, out handler, out failure)) return false;
                    // A null handler means the event has no subscribers. That is accepted for the
                    // six events that need none and caught by the count check for the three that
                    // are required.
                    Delegate[] invocations = handler == null ? new Delegate[0] : handler.GetInvocationList();
                    // Checked on the whole invocation list before any entry is examined.
                    if (invocations.Length > MaxCallbacks)
                        return Fail("Mutation callback inventory exceeds the diagnostic cap for " + eventName + ".", out failure);
                    for (int i = 0; i < invocations.Length; i++)
                    {
                        Delegate callback = invocations[i]; MethodInfo method = callback?.Method;
                        // Match every recognized callback to its exact live target; a same-method
                        // callback with a different target must not be admitted.
                        bool recognized = false;
                        // The water policy is recognized only on OnChunkRender, only as the exact
                        // method found above and only with a live target.
                        if (eventName == "OnChunkRender" && method == waterCallback && callback.Target != null)
                        {
                            if (++waterCount != 1) return Fail("Duplicate Isekai water callback is unsupported.", out failure);
                            waterRecognized = callback.Target; recognized = true;
                        }
                        else if (eventName == "OnTreeBeforeCreate" && authored != null && object.Equals(callback, authored.Dispatcher))
                        {
                            if (++treeBeforeCount != 1) return Fail("Duplicate authored tree dispatcher is unsupported.", out failure);
                            object legacyTarget = authored.LegacyBefore.Target;
                            if (treeRecognized != null && treeRecognized != legacyTarget) return Fail("Authored legacy callbacks target different objects.", out failure);
                            treeRecognized = legacyTarget; recognized = true;
                        }
                        else if (eventName == "OnTreeBeforeCreate" && authored == null && method == before && callback.Target != null)
                        {
                            if (++treeBeforeCount != 1) return Fail("Duplicate tree-protection before callback is unsupported.", out failure);
                            if (treeRecognized != null && treeRecognized != callback.Target) return Fail("Tree-protection callbacks target different objects.", out failure);
                            treeRecognized = callback.Target; recognized = true;
                        }
                        else if (eventName == "OnTreeAfterCreate" && method == after && callback.Target != null)
                        {
                            // In authored mode the after hook must equal the exact LegacyAfter
                            // delegate the runtime holds, not merely a delegate for the same
                            // method.
                            if (authored != null && !object.Equals(callback, authored.LegacyAfter))
                                return Fail("Authored dispatcher paired after callback changed.", out failure);
                            if (++treeAfterCount != 1) return Fail("Duplicate tree-protection after callback is unsupported.", out failure);
                            if (treeRecognized != null && treeRecognized != callback.Target) return Fail("Tree-protection callbacks target different objects.", out failure);
                            treeRecognized = callback.Target; recognized = true;
                        }
                        // Anything else is rejected outright, including a recognized method
                        // attached to the wrong event, a static subscriber or a second copy of a
                        // hook.
                        if (!recognized) return Fail("Unexpected mutation callback is attached to " + eventName + ".", out failure);
                        // Passing the current row count as the order is what makes numbering run
                        // across events instead of restarting for each one.
                        AppendDescriptor(value.callbacks, eventName, callback, value.callbacks.Count); references.Add(callback);
                    }
                }

                // Catches required hooks that are absent, since the loop only rejects extras.
                if (waterCount != 1 || treeBeforeCount != 1 || treeAfterCount != 1 || waterRecognized == null || treeRecognized == null)
                    return Fail("Exactly one water callback and one paired tree-protection callback set is required.", out failure);
                if (!ValidateWaterTarget(env, waterRecognized, admittedScope, requireEmptyWaterSuppression, out failure) || !ValidateTreeTarget(env, treeType, treeRecognized, out failure))
                    return false;
                // The targets must also be the very instances that IxdeZaWorldSelection registered
                // for this environment, not equivalent objects of the same type.
                if (!ValidateWorldSelectionTargets(env, waterRecognized, treeRecognized, out failure)) return false;
                if (authored != null)
                {
                    VoxelAuthoredTreeRuntime latest;
                    // Re-reads the registration after all the reflection work and checks health
                    // again. A runtime replaced or broken during capture is therefore not
                    // attested.
                    if (!VoxelAuthoredTreeRuntime.TryGet(env, out latest) || latest != authored)
                        return Fail("Authored callback owner changed during attestation.", out failure);
                    authored.RequireHealthy();
                }
                // Live references are stored only here, after every validation has passed.
                value.waterTarget = waterRecognized; value.treeTarget = treeRecognized; value.callbackReferences = references.ToArray();
                attestation = value; return true;
            }
            catch (Exception error) { attestation = null; return Fail("Callback attestation failed closed: " + error.GetType().Name + ".", out failure); }
        }

        public static bool IsSame(VoxelPlay.VoxelPlayEnvironment env, Attestation expected, out string failure)
        {
            return IsSameCore(env, expected, null, true, out failure);
        }

        internal static bool IsSameForStaticModelPublication(VoxelPlay.VoxelPlayEnvironment env, Attestation expected, HashSet<VoxelPlay.VoxelChunk> admittedScope, bool final, out string failure)
        {
            if (admittedScope == null || admittedScope.Count > 4096)
                return Fail("Static-model publication callback scope is missing or exceeds 4096 chunks.", out failure);
            return IsSameCore(env, expected, admittedScope, final, out failure);
        }

        /// <summary>
        /// The comparison reruns the full capture, so every structural and state check applies
        /// again before any field is compared.
        /// </summary>
        private static bool IsSameCore(VoxelPlay.VoxelPlayEnvironment env, Attestation expected, HashSet<VoxelPlay.VoxelChunk> admittedScope, bool requireEmptyWaterSuppression, out string failure)
        {
            failure = null;
            // The environment is compared by reference. An attestation without live references,
            // such as a deserialized one, cannot be revalidated.
            if (expected == null || (object)expected.environment != env || expected.callbackReferences == null) return Fail("Expected emissive callback attestation identity is unavailable.", out failure);
            Attestation current;
            if (!TryCaptureCore(env, admittedScope, requireEmptyWaterSuppression, out current, out failure)) return false;
            // The runtime is compared by reference and the strings by value. Any difference in
            // mode or frozen configuration fails even if the callbacks look identical.
            if (expected.profile != current.profile || expected.authoredTreeRuntime != current.authoredTreeRuntime
                || expected.authoredTreeProfileIdentity != current.authoredTreeProfileIdentity
                || expected.authoredTreeGeometryConfigHash != current.authoredTreeGeometryConfigHash
                || expected.authoredTreeColumnsConfigHash != current.authoredTreeColumnsConfigHash
                || expected.authoredTreeConfigHash != current.authoredTreeConfigHash)
                return Fail("Authored callback policy or frozen identity changed.", out failure);
            if (expected.waterTarget != current.waterTarget || expected.treeTarget != current.treeTarget || expected.callbacks == null || current.callbacks == null || expected.callbacks.Count != current.callbacks.Count || expected.callbackReferences.Length != current.callbackReferences.Length)
                return Fail("Emissive callback targets or callback inventory changed.", out failure);
            // Walks rows and delegates in lockstep. For a valid capture this compares the water,
            // tree-before and tree-after entries in that order.
            for (int i = 0; i < expected.callbacks.Count; i++)
                if (!SameDescriptor(expected.callbacks[i], current.callbacks[i]) || !object.Equals(expected.callbackReferences[i], current.callbackReferences[i]))
                    return Fail("Emissive callback identity changed at inventory index " + i + ".", out failure);
            return true;
        }

        /// <summary>
        /// Expects bool CaptureProtectedCells(Vector3d, ModelDefinition) and void
        /// RestoreProtectedCells(Vector3d, ModelDefinition, List&lt;VoxelIndex&gt;). Because Fail
        /// returns false, the trailing || yields false and sets the message only when a check
        /// fails.
        /// </summary>
        private static bool ValidateTreeMethods(MethodInfo before, MethodInfo after, out string failure)
        {
            failure = null;
            return before != null && after != null && !before.IsStatic && !after.IsStatic
                && before.ReturnType == typeof(bool) && after.ReturnType == typeof(void)
                && ParametersEqual(before, typeof(VoxelPlay.Vector3d), typeof(VoxelPlay.ModelDefinition))
                && ParametersEqual(after, typeof(VoxelPlay.Vector3d), typeof(VoxelPlay.ModelDefinition), typeof(List<VoxelPlay.VoxelIndex>))
                || Fail("Tree-protection callback signatures changed.", out failure);
        }

        /// <summary>
        /// Requires exact type equality, so a derived, base or by-ref parameter type does not
        /// match.
        /// </summary>
        private static bool ParametersEqual(MethodInfo method, params Type[] expected)
        {
            ParameterInfo[] actual = method.GetParameters();
            if (actual.Length != expected.Length) return false;
            for (int i = 0; i < actual.Length; i++) if (actual[i].ParameterType != expected[i]) return false;
            return true;
        }

        /// <summary>
        /// The target type must match exactly; a subclass of the water policy is rejected.
        /// </summary>
        private static bool ValidateWaterTarget(VoxelPlay.VoxelPlayEnvironment env, object target, HashSet<VoxelPlay.VoxelChunk> admittedScope, bool requireEmptySuppression, out string failure)
        {
            failure = null;
            if (target.GetType() != typeof(VoxelPlay4WaterSurfaceSeamPolicy)) return Fail("Water callback target type is unsupported.", out failure);
            FieldInfo attached = typeof(VoxelPlay4WaterSurfaceSeamPolicy).GetField("_attached", InstanceMembers);
            FieldInfo boundEnvironment = typeof(VoxelPlay4WaterSurfaceSeamPolicy).GetField("_environment", InstanceMembers);
            FieldInfo pending = typeof(VoxelPlay4WaterSurfaceSeamPolicy).GetField("_skipNextRender", InstanceMembers);
            // Reads three private fields and checks their declared types before any values are
            // taken.
            if (attached == null || attached.FieldType != typeof(bool) || boundEnvironment == null || boundEnvironment.FieldType != typeof(VoxelPlay.VoxelPlayEnvironment)
                || pending == null || pending.FieldType != typeof(HashSet<VoxelPlay.VoxelChunk>))
                return Fail("Water policy private-state reflection shape changed.", out failure);
            object a = attached.GetValue(target), e = boundEnvironment.GetValue(target);
            // The is-bool test guards the unboxing. A policy that is detached or bound to a
            // different environment fails.
            if (!(a is bool) || !(bool)a || e != (object)env) return Fail("Water callback target is detached or belongs to another environment.", out failure);
            HashSet<VoxelPlay.VoxelChunk> pendingSet = pending.GetValue(target) as HashSet<VoxelPlay.VoxelChunk>;
            if (pendingSet == null) return Fail("Water callback pending suppression set is unavailable.", out failure);
            // The 4096 cap applies in both modes, before the mode-specific rule.
            if (pendingSet.Count > 4096) return Fail("Water callback pending suppression set exceeds 4096 chunks.", out failure);
            if (requireEmptySuppression && pendingSet.Count != 0) return Fail("Water callback pending suppression set must be empty.", out failure);
            // In non-final mode each pending chunk must be non-null and inside the scope. For
            // example, scope {A, B} with pending {A} passes, while pending {C} fails.
            if (!requireEmptySuppression)
            {
                if (admittedScope == null) return Fail("Water feedback scope is unavailable.", out failure);
                foreach (VoxelPlay.VoxelChunk chunk in pendingSet)
                    if (chunk == null || !admittedScope.Contains(chunk)) return Fail("Water callback pending suppression contains a chunk outside the admitted resident scope.", out failure);
            }
            return true;
        }

        /// <summary>
        /// Requires the exact protection type with a private _environment and a _pending of type
        /// Dictionary&lt;VoxelIndex, ProtectedCell&gt;.
        /// </summary>
        private static bool ValidateTreeTarget(VoxelPlay.VoxelPlayEnvironment env, Type treeType, object target, out string failure)
        {
            failure = null;
            if (target.GetType() != treeType) return Fail("Tree-protection callback target type is unsupported.", out failure);
            FieldInfo env2 = treeType.GetField("_environment", InstanceMembers), pending = treeType.GetField("_pending", InstanceMembers);
            Type cell = treeType.GetNestedType("ProtectedCell", InstanceMembers);
            if (env2 == null || env2.FieldType != typeof(VoxelPlay.VoxelPlayEnvironment) || pending == null || cell == null || !pending.FieldType.IsGenericType || pending.FieldType.GetGenericTypeDefinition() != typeof(Dictionary<,>) || pending.FieldType.GetGenericArguments()[0] != typeof(VoxelPlay.VoxelIndex) || pending.FieldType.GetGenericArguments()[1] != cell)
                return Fail("Tree-protection private-state reflection shape changed.", out failure);
            if (env2.GetValue(target) != (object)env) return Fail("Tree-protection callback target belongs to another environment.", out failure);
            System.Collections.IDictionary actual = pending.GetValue(target) as System.Collections.IDictionary;
            // An empty _pending means no tree capture is waiting for its restore. The && binds
            // before the ||, so Fail runs only when the dictionary is missing or non-empty.
            return actual != null && actual.Count == 0 || Fail("Tree-protection pending collection must exist and be empty.", out failure);
        }

        private static bool ValidateWorldSelectionTargets(VoxelPlay.VoxelPlayEnvironment env, object waterTarget, object treeTarget, out string failure)
        {
            failure = null;
            object water, tree;
            // Either registration being unreadable or absent for this environment produces the
            // same failure.
            if (!TryReadOwnedTarget("IsekaiWaterSurfaceSeamHooks", env, out water) || !TryReadOwnedTarget("IsekaiTreeProtectionHooks", env, out tree))
                return Fail("WorldSelection policy ownership reflection shape changed or the environment is not registered.", out failure);
            return water == waterTarget && tree == treeTarget || Fail("Recognized callback targets do not match the normal WorldSelection policy instances.", out failure);
        }

        /// <summary>
        /// Reads a private static ConditionalWeakTable keyed by environment and calls its
        /// TryGetValue through reflection. The out value comes back in args[1].
        /// </summary>
        private static bool TryReadOwnedTarget(string fieldName, VoxelPlay.VoxelPlayEnvironment env, out object target)
        {
            target = null;
            FieldInfo table = typeof(IxdeZaWorldSelection).GetField(fieldName, BindingFlags.Static | BindingFlags.NonPublic);
            if (table == null || !table.FieldType.IsGenericType || table.FieldType.GetGenericTypeDefinition() != typeof(System.Runtime.CompilerServices.ConditionalWeakTable<,>)) return false;
            object value = table.GetValue(null);
            // The second parameter is looked up as a by-ref type because TryGetValue returns its
            // value through an out parameter.
            MethodInfo tryGet = table.FieldType.GetMethod("TryGetValue", new[] { table.FieldType.GetGenericArguments()[0], table.FieldType.GetGenericArguments()[1].MakeByRefType() });
            if (value == null || tryGet == null || table.FieldType.GetGenericArguments()[0] != typeof(VoxelPlay.VoxelPlayEnvironment)) return false;
            object[] args = { env, null };
            // A missing entry and a null stored value both report false.
            if (!(bool)tryGet.Invoke(value, args)) return false;
            target = args[1]; return target != null;
        }

        /// <summary>
        /// The invocation list is read from the event's storage field, because EventInfo itself
        /// exposes only add and remove.
        /// </summary>
        private static bool TryReadEvent(VoxelPlay.VoxelPlayEnvironment env, Type envType, string eventName, out EventInfo eventInfo, out Delegate handler, out string failure)
        {
            eventInfo = null; handler = null; failure = null;
            eventInfo = envType.GetEvent(eventName, InstanceMembers);
            // Tries a field with the event's own name first, then the auto-property backing-field
            // name.
            FieldInfo storage = FindField(envType, eventName) ?? FindField(envType, "<" + eventName + ">k__BackingField");
            // The storage field type must equal the event's handler type, and that type must be
            // the one HasExpectedEventType lists for this event.
            if (eventInfo == null || eventInfo.EventHandlerType == null || storage == null || storage.FieldType != eventInfo.EventHandlerType || !typeof(Delegate).IsAssignableFrom(storage.FieldType) || !HasExpectedEventType(eventName, eventInfo.EventHandlerType))
                return Fail("Mutation callback reflection shape changed for " + eventName + ".", out failure);
            if (eventInfo.EventHandlerType.GetMethod("Invoke") == null) return Fail("Mutation callback signature is unavailable for " + eventName + ".", out failure);
            // Null when no subscriber is attached.
            handler = storage.GetValue(env) as Delegate;
            return true;
        }

        private static bool HasExpectedEventType(string eventName, Type type)
        {
            // Unknown event names fall to default and fail, so MutationEvents and this switch must
            // change together.
            switch (eventName)
            {
                case "OnChunkBeforeCreate": return type == typeof(VoxelPlay.VoxelChunkBeforeCreationEvent);
                case "OnChunkBeforeDetailGeneration": return type == typeof(VoxelPlay.VoxelChunkBeforeDetailGenerationEvent);
                case "OnChunkAfterCreate": case "OnChunkAfterFirstRender": case "OnChunkRender": return type == typeof(VoxelPlay.VoxelChunkEvent);
                case "OnChunkChanged": return type == typeof(VoxelPlay.VoxelChunkEvent);
                case "OnChunkReuse": return type == typeof(VoxelPlay.VoxelChunkUnloadEvent);
                case "OnTreeBeforeCreate": return type == typeof(VoxelPlay.TreeBeforeCreateEvent);
                case "OnTreeAfterCreate": return type == typeof(VoxelPlay.TreeAfterCreateEvent);
                default: return false;
            }
        }

        /// <summary>
        /// Walks base types with DeclaredOnly, because a plain GetField lookup does not return
        /// private fields declared on base classes.
        /// </summary>
        private static FieldInfo FindField(Type type, string name)
        { for (Type current = type; current != null; current = current.BaseType) { FieldInfo value = current.GetField(name, InstanceMembers | BindingFlags.DeclaredOnly); if (value != null) return value; } return null; }

        /// <summary>
        /// The declaring type and assembly become empty strings when the method has no declaring
        /// type. targetType reads "static" for a static method or a null target.
        /// </summary>
        private static void AppendDescriptor(List<CallbackDescriptor> rows, string eventName, Delegate callback, int order)
        {
            MethodInfo method = callback.Method; Type declaring = method.DeclaringType;
            rows.Add(new CallbackDescriptor {
                invocationOrder = order, eventName = eventName,
                declaringType = declaring != null ? declaring.FullName : string.Empty,
                methodName = method.Name, assemblySimpleName = declaring != null ? declaring.Assembly.GetName().Name : string.Empty,
                targetType = method.IsStatic ? "static" : callback.Target != null ? callback.Target.GetType().FullName : "static",
                isStatic = method.IsStatic
            });
        }

        /// <summary>
        /// A null on either side counts as a mismatch.
        /// </summary>
        private static bool SameDescriptor(CallbackDescriptor a, CallbackDescriptor b)
        {
            return a != null && b != null && a.invocationOrder == b.invocationOrder && a.eventName == b.eventName
                && a.declaringType == b.declaringType && a.methodName == b.methodName && a.assemblySimpleName == b.assemblySimpleName
                && a.targetType == b.targetType && a.isStatic == b.isStatic;
        }

        /// <summary>
        /// Lets checks be written as return Fail(...) or condition || Fail(...) while still setting
        /// the message.
        /// </summary>
        private static bool Fail(string message, out string failure) { failure = message; return false; }
    }
}
