/*
 * Holds custody of a water callback whose target is a VoxelPlay4WaterSurfaceSeamPolicy, and
 * confirms through reflection that the policy stays in an untouched, empty state. Create checks
 * the deadline and charges 16 KiB to the parent reservation. It then checks the platform, the
 * callback identity and the exact private field layout of the policy and its HashSet<VoxelChunk>.
 * It records the set's version and free-list values and runs Require once. Require can be called
 * again later. Any failure or elapsed deadline marks the instance faulted, so every later call
 * throws. Clear drops all references and leaves the instance permanently faulted.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap {
internal sealed class NativeWorkerWaterNoOp {
    private NativeStorageBudget.GrowingReservation _parent;
    private VoxelPlayEnvironment _environment;
    private Delegate _callback;
    private VoxelPlay4WaterSurfaceSeamPolicy _policy;
    private HashSet<VoxelChunk> _set;
    private FieldInfo _environmentField,_attached,_skip,_buckets,_slots;
    private FieldInfo _count,_lastIndex,_freeList,_version,_comparer,_serialization;
    /// <summary>
    /// Baselines read at creation. Require throws if either value later differs.
    /// </summary>
    private int _originalVersion,_originalFreeList;
    /// <summary>
    /// Compared with Stopwatch.GetTimestamp, so it is in Stopwatch ticks, not milliseconds.
    /// </summary>
    private long _expiry;
    private bool _faulted;

    /// <summary>
    /// Returns null after Clear.
    /// </summary>
    internal Delegate Callback { get { return _callback; } }

    internal static NativeWorkerWaterNoOp Create(
        NativeStorageBudget.GrowingReservation parent,
        VoxelPlayEnvironment environment,
        Delegate callback,
        long expiry) {
        // An already elapsed deadline throws before anything is charged to the parent reservation.
        if (System.Diagnostics.Stopwatch.GetTimestamp()>=expiry)
            throw new TimeoutException(
                "Owned water custody original deadline elapsed.");
        // Charges 16 × 1024 = 16384 bytes before the layout checks, so the charge is made even
        // when a later Need throws.
        parent.Add(16L*1024L);
        Need(IntPtr.Size==8&&Application.unityVersion=="6000.6.4f1"&&
            callback!=null&&callback.Target!=null&&
            callback.Target.GetType()==typeof(VoxelPlay4WaterSurfaceSeamPolicy));
        // The callback must be the very instance that world selection reports for this
        // environment, not merely an equal delegate.
        Need(ReferenceEquals(IxdeZaWorldSelection.RequireOwnedNativeWaterCallback(
            environment),callback));
        NativeWorkerWaterNoOp result=new NativeWorkerWaterNoOp();
        result._parent=parent;
        result._environment=environment;
        result._callback=callback;
        result._policy=(VoxelPlay4WaterSurfaceSeamPolicy)callback.Target;
        result._expiry=expiry;
        Type policyType=typeof(VoxelPlay4WaterSurfaceSeamPolicy);
        result._environmentField=Field(policyType,"_environment",
            typeof(VoxelPlayEnvironment));
        result._attached=Field(policyType,"_attached",typeof(bool));
        result._skip=Field(policyType,"_skipNextRender",typeof(HashSet<VoxelChunk>));
        result._set=(HashSet<VoxelChunk>)result._skip.GetValue(result._policy);
        Need(result._set!=null&&result._set.GetType()==typeof(HashSet<VoxelChunk>));
        Type setType=typeof(HashSet<VoxelChunk>);
        // Bounds the field counts: at most 12 declared instance fields on the set and exactly 3 on
        // the policy.
        Need(setType.GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.DeclaredOnly).Length<=12 &&
            policyType.GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.DeclaredOnly).Length==3);
        result._buckets=Field(setType,"_buckets",typeof(int[]));
        result._slots=setType.GetField("_slots",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.DeclaredOnly);
        Need(result._slots!=null&&result._slots.FieldType.IsArray&&
            result._slots.GetType().FullName=="System.Reflection.RuntimeFieldInfo");
        result._count=Field(setType,"_count",typeof(int));
        result._lastIndex=Field(setType,"_lastIndex",typeof(int));
        result._freeList=Field(setType,"_freeList",typeof(int));
        result._version=Field(setType,"_version",typeof(int));
        result._comparer=Field(setType,"_comparer",
            typeof(IEqualityComparer<VoxelChunk>));
        result._serialization=setType.GetField("_siInfo",
            BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.DeclaredOnly);
        // Every declared instance field on the set must be one of the expected names. _siInfo is
        // accepted only when typed as SerializationInfo.
        foreach (FieldInfo field in setType.GetFields(BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.DeclaredOnly))
            Need(field.Name=="_buckets"||field.Name=="_slots"||field.Name=="_count"||
                field.Name=="_lastIndex"||field.Name=="_freeList"||
                field.Name=="_version"||field.Name=="_comparer"||
                (field.Name=="_siInfo"&&field.FieldType==typeof(SerializationInfo)));
        result._originalVersion=(int)result._version.GetValue(result._set);
        result._originalFreeList=(int)result._freeList.GetValue(result._set);
        // Creation requires a version of 0 and a free list of -1 or 0.
        Need(result._originalVersion==0&&
            (result._originalFreeList==-1||result._originalFreeList==0));
        result.Require();
        return result;
    }

    /// <summary>
    /// Requires an exact field type match, with no assignable subtypes, and a runtime-provided
    /// FieldInfo.
    /// </summary>
    private static FieldInfo Field(Type type,string name,Type expected) {
        FieldInfo result=type.GetField(name,BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.DeclaredOnly);
        Need(result!=null&&result.FieldType==expected&&
            result.GetType().FullName=="System.Reflection.RuntimeFieldInfo");
        return result;
    }

    /// <summary>
    /// Any exception thrown inside, including the timeout, sets _faulted before it is rethrown.
    /// Later calls then fail at the first Need.
    /// </summary>
    internal void Require() {
        try {
            Need(!_faulted&&_parent!=null);
            if (System.Diagnostics.Stopwatch.GetTimestamp()>=_expiry)
                throw new TimeoutException(
                    "Owned water custody original deadline elapsed.");
            // The policy must still point at this environment and be attached. Its skip set must
            // be the same instance and have no allocated buckets or slots. Count, last index, free
            // list, version and comparer must all match the values expected or recorded at
            // creation.
            Need(_environment!=null&&_callback.Target==_policy&&
                ReferenceEquals(_environmentField.GetValue(_policy),_environment)&&
                (bool)_attached.GetValue(_policy)&&
                ReferenceEquals(_skip.GetValue(_policy),_set)&&_set.Count==0&&
                _buckets.GetValue(_set)==null&&_slots.GetValue(_set)==null&&
                (int)_count.GetValue(_set)==0&&(int)_lastIndex.GetValue(_set)==0&&
                (int)_freeList.GetValue(_set)==_originalFreeList&&
                (int)_version.GetValue(_set)==_originalVersion&&
                ReferenceEquals(_comparer.GetValue(_set),EqualityComparer<VoxelChunk>.Default)&&
                (_serialization==null||_serialization.GetValue(_set)==null));
        } catch {
            _faulted=true;
            throw;
        }
    }

    /// <summary>
    /// Every layout or state mismatch surfaces as NotSupportedException with the same message.
    /// </summary>
    private static void Need(bool condition) {
        if (!condition) throw new NotSupportedException(
            "Owned water callback is outside the prepaid pristine no-op profile.");
    }

    /// <summary>
    /// Setting _faulted with _parent null means any Require after Clear throws
    /// NotSupportedException.
    /// </summary>
    internal void Clear() {
        _parent=null;
        _environment=null;
        _callback=null;
        _policy=null;
        _set=null;
        _environmentField=_attached=_skip=_buckets=_slots=null;
        _count=_lastIndex=_freeList=_version=_comparer=_serialization=null;
        _faulted=true;
    }
}
}
