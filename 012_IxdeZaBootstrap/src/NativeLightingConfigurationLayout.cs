/*
 * Checks the shape of the lighting settings read from VoxelPlay and keeps a snapshot of them tied
 * to a boundary image. Qualify uses reflection to confirm that four helper types still have
 * exactly the expected field layout and that the VoxelPlay public fields read here exist with
 * their exact types. NativeLightingConfigurationFacts copies the play state, the global
 * illumination flag and the world light attenuation settings, and Require compares that copy with
 * a live environment. NativeLightingConfigurationImage holds one such copy with a budget
 * reservation, links back to its parent boundary image and is released only through that boundary.
 */
using System;
using System.Reflection;
using System.Threading;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    internal static class NativeLightingConfigurationLayout
    {
        internal const long Metadata=28800;
        /// <summary>
        /// Always false, so every Facts records a non-editor role and Require accepts only that.
        /// </summary>
        internal static bool EditorRole{get{return false;}}

        /// <summary>
        /// Global illumination counts only outside the editor or while playing: editor true and
        /// playing false yield false whatever gi is, and any other combination yields gi.
        /// </summary>
        internal static bool Effective(bool editor,bool playing,bool gi)
        {return !editor||playing?gi:false;}
        internal static void Qualify()
        {
            int fields=0;long managed=0;
            Type[] types=new[]{typeof(NativeLightingConfigurationFacts),
                typeof(NativeLightingConfigurationImage),typeof(
                    NativeCurrentBoundarySource.LightingConfigurationSource),
                typeof(NativeCurrentBoundarySource.
                    LightingConfigurationPassive)};
            foreach(Type type in types)
            {FieldInfo[] all=type.GetFields(BindingFlags.Instance|
                BindingFlags.DeclaredOnly|BindingFlags.NonPublic|
                BindingFlags.Public);
                // Each type is charged 16 bytes plus 8 per declared instance field; the finally
                // clears the field array even when a field is rejected.
                try{fields+=all.Length;managed+=16+8*all.Length;
                    foreach(FieldInfo f in all)
                    {if(f.GetType().FullName!="System.Reflection.RuntimeFieldInfo"||
                        f.Name.Length>64||f.FieldType.IsPointer||(f.FieldType.
                        IsValueType&&f.FieldType!=typeof(int)&&f.FieldType!=
                        typeof(long)&&f.FieldType!=typeof(bool)))
                        throw new NotSupportedException(
                            "Lighting configuration helper layout changed.");}}
            finally{Array.Clear(all,0,all.Length);}}
            // Four types add 4*16 = 64 bytes, so 38 fields give 64 + 38*8 = 368; any change in the
            // total field count fails here.
            if(fields!=38||managed!=368)throw new NotSupportedException(
                "Lighting configuration source layout exceeds exact admission.");
            // These are the VoxelPlay fields NativeLightingConfigurationFacts reads; each must
            // still be a public instance field of exactly this type.
            Field(typeof(VoxelPlayEnvironment),"applicationIsPlaying",
                typeof(bool));
            Field(typeof(VoxelPlayEnvironment),"globalIllumination",
                typeof(bool));
            Field(typeof(WorldDefinition),"lightSunAttenuation",typeof(int));
            Field(typeof(WorldDefinition),"lightSunAttenUnderground",
                typeof(bool));
            Field(typeof(WorldDefinition),"lightTorchAttenuation",typeof(int));
            Field(typeof(VoxelPlayEnvironment),"world",typeof(WorldDefinition));}
        private static void Field(Type type,string name,Type expected)
        {FieldInfo f=type.GetField(name,BindingFlags.Public|BindingFlags.
                Instance);
            // Rejects a missing field, a field inherited from a base type, a static field, a
            // different field type or a non-runtime FieldInfo.
            if(f==null||f.DeclaringType!=type||f.FieldType!=expected||f.IsStatic||
                f.GetType().FullName!="System.Reflection.RuntimeFieldInfo")
                throw new NotSupportedException(
                    "Lighting configuration native public field changed.");}
    }

    internal sealed class NativeLightingConfigurationFacts
    {
        internal readonly bool EditorRole,Playing,GI,Underground;
        internal readonly int Sun,Torch;
        /// <summary>
        /// Dereferences env and env.world directly, so neither may be null.
        /// </summary>
        internal NativeLightingConfigurationFacts(
            VoxelPlayEnvironment env)
        {EditorRole=NativeLightingConfigurationLayout.EditorRole;
            Playing=env.applicationIsPlaying;GI=env.globalIllumination;
            Underground=env.world.lightSunAttenUnderground;
            Sun=env.world.lightSunAttenuation;
            Torch=env.world.lightTorchAttenuation;}
        /// <summary>
        /// The copy has equal values but a distinct reference, which the image constructor relies
        /// on.
        /// </summary>
        internal NativeLightingConfigurationFacts(
            NativeLightingConfigurationFacts x)
        {EditorRole=x.EditorRole;Playing=x.Playing;GI=x.GI;
            Underground=x.Underground;Sun=x.Sun;Torch=x.Torch;}
        internal bool Same(NativeLightingConfigurationFacts x)
        {return x!=null&&EditorRole==x.EditorRole&&Playing==x.Playing&&
            GI==x.GI&&Underground==x.Underground&&Sun==x.Sun&&
            Torch==x.Torch;}
        /// <summary>
        /// Besides matching every stored value, world must be the very object env.world refers to,
        /// so the settings cannot be checked against a different WorldDefinition.
        /// </summary>
        internal void Require(VoxelPlayEnvironment env,WorldDefinition world)
        {NativeBoundaryLayout.Need(env!=null&&world!=null&&ReferenceEquals(env.world,world)&&
            EditorRole==NativeLightingConfigurationLayout.EditorRole&&
            Playing==env.applicationIsPlaying&&GI==env.globalIllumination&&
            Underground==world.lightSunAttenUnderground&&Sun==
            world.lightSunAttenuation&&Torch==world.lightTorchAttenuation);}
    }

    internal sealed class NativeLightingConfigurationImage
    {
        internal readonly NativeStorageBudget Budget;
        internal readonly object Identity;
        internal readonly long OriginalEnd;
        internal readonly NativeCurrentBoundaryImage Boundary;
        /// <summary>
        /// Facts can be reassigned; _facts keeps the instance made in the constructor so Check can
        /// detect a replacement.
        /// </summary>
        internal NativeLightingConfigurationFacts Facts;
        private NativeLightingConfigurationFacts _facts;
        private NativeStorageBudget.GrowingReservation _payment;
        private bool _closed;
        private readonly int _thread=Thread.CurrentThread.ManagedThreadId;
        internal NativeLightingConfigurationImage(
            NativeCurrentBoundaryImage parent,
            NativeLightingConfigurationFacts facts,
            NativeStorageBudget.GrowingReservation payment)
        {Budget=parent.Budget;Identity=parent.Identity;
            OriginalEnd=parent.OriginalEnd;Boundary=parent;_payment=payment;
            // Copies the given facts so the image holds an instance that no caller has.
            Facts=_facts=new NativeLightingConfigurationFacts(facts);}
        internal void Check()
        {NativeBoundaryLayout.Need(!_closed&&
            _thread==Thread.CurrentThread.ManagedThreadId&&_payment!=null&&
            ReferenceEquals(Facts,_facts)&&_facts!=null&&
            NativeBoundaryLayout.IsIdentity(Identity)&&
            ReferenceEquals(Boundary.Identity,Identity)&&
            ReferenceEquals(Boundary.Budget,Budget)&&
            Boundary.OriginalEnd==OriginalEnd&&
            ReferenceEquals(Boundary._lightingConfiguration,this));
            _payment.RequireTransferOwner(Budget);}
        internal void DisposeOwned(NativeCurrentBoundaryImage owner)
        {NativeBoundaryLayout.Need(
            _thread==Thread.CurrentThread.ManagedThreadId&&
            ReferenceEquals(owner,Boundary));
            // The owner check runs before the closed test, so a repeated call must still come from
            // the boundary; once closed, later calls return without touching the reservation.
            owner.RequireConfigurationDisposal(this);
            if(_closed)return;Facts=_facts=null;
            if(_payment!=null){_payment.Dispose();_payment=null;}
            _closed=true;}
    }
}
