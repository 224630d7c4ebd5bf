/*
 * Registers FishNet serializers for the bootstrap's probe, control and status message types and
 * for int[]. At startup the writer class binds each type's Write method into GenericWriter<T>, and
 * the reader class binds each Read method into GenericReader<T>; after that, FishNet's generic
 * write and read calls for those types route here. Each Read rebuilds a message by consuming
 * fields in exactly the order and width its Write emitted them. The pair for a type therefore
 * shares one wire layout and must change together. Nothing here holds state beyond those
 * registrations.
 */
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Prediction;
using FishNet.Object.Prediction.Delta;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using FishNet.Utility;
using GameKit.Dependencies.Utilities;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using GameKit.Dependencies.Utilities.Types;

namespace FishNet.Serializing.Generated
{
    /// <summary>
    /// Holds only an empty startup hook; nothing in it registers a comparer for any of the message
    /// types below.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)] 
    public static class GeneratedComparers___Internal
    {
        /// <summary>
        /// RuntimeInitializeOnLoadMethod makes Unity call this private static method once when the
        /// game starts, with no caller needed in code. The same attribute drives the writer and
        /// reader registrations below.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void InitializeOnce()
        {
        }
    }
    /// <summary>
    /// Serializer half of the wire format. Each Write method emits one message's fields in a fixed
    /// sequence, and the startup hook publishes those methods so FishNet finds them by type.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)] 
    public static class GeneratedWriters___Internal
    {
        /// <summary>
        /// These registrations are what connect each type to its Write method, so they must be in
        /// place before the first send of any of these types. Unity's startup call order between
        /// this class and the reader class is not fixed, so neither hook may depend on the other
        /// having run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void InitializeOnce()
        {
            // Each line stores a delegate in the static slot GenericWriter<T> keeps for one closed
            // type. Every type registered here has a matching SetRead line in the reader class.
            GenericWriter<IxdeZa.Bootstrap.IxdeZaAttachmentContentionControl>.SetWrite(new Action<Writer, IxdeZa.Bootstrap.IxdeZaAttachmentContentionControl>(WriteAttachmentContentionControl));
            GenericWriter<IxdeZa.Bootstrap.IxdeZaAttachmentCapacityControl>.SetWrite(new Action<Writer, IxdeZa.Bootstrap.IxdeZaAttachmentCapacityControl>(WriteAttachmentCapacityControl));
            GenericWriter<IxdeZa.Bootstrap.IxdeZaIsekaiAcceptanceControl>.SetWrite(new Action<Writer, IxdeZa.Bootstrap.IxdeZaIsekaiAcceptanceControl>(WriteIsekaiAcceptanceControl));
            // int[] is registered as a type of its own, so WriteIsekaiAcceptanceControl and any
            // other int[] send share WriteIntArray. The reader class registers ReadIntArray to
            // match.
            GenericWriter<int[]>.SetWrite(new Action<Writer, int[]>(WriteIntArray));
            GenericWriter<IxdeZa.Bootstrap.IxdeZaIsekaiAcceptanceStatus>.SetWrite(new Action<Writer, IxdeZa.Bootstrap.IxdeZaIsekaiAcceptanceStatus>(WriteIsekaiAcceptanceStatus));
            GenericWriter<IxdeZa.Bootstrap.IxdeZaAttachmentProbeControl>.SetWrite(new Action<Writer, IxdeZa.Bootstrap.IxdeZaAttachmentProbeControl>(WriteAttachmentProbeControl));
            GenericWriter<IxdeZa.Bootstrap.IxdeZaDoorNetworkProbeControl>.SetWrite(new Action<Writer, IxdeZa.Bootstrap.IxdeZaDoorNetworkProbeControl>(WriteDoorNetworkProbeControl));
            GenericWriter<IxdeZa.Bootstrap.IxdeZaHitscanProbeControl>.SetWrite(new Action<Writer, IxdeZa.Bootstrap.IxdeZaHitscanProbeControl>(WriteHitscanProbeControl));
            GenericWriter<IxdeZa.Bootstrap.IxdeZaMeleeProbeStatusBroadcast>.SetWrite(new Action<Writer, IxdeZa.Bootstrap.IxdeZaMeleeProbeStatusBroadcast>(WriteMeleeProbeStatusBroadcast));
            GenericWriter<IxdeZa.Bootstrap.IxdeZaMeleeProbeControlBroadcast>.SetWrite(new Action<Writer, IxdeZa.Bootstrap.IxdeZaMeleeProbeControlBroadcast>(WriteMeleeProbeControlBroadcast));
            GenericWriter<IxdeZa.Bootstrap.IxdeZaOwnerSessionProbeControl>.SetWrite(new Action<Writer, IxdeZa.Bootstrap.IxdeZaOwnerSessionProbeControl>(WriteOwnerSessionProbeControl));
            GenericWriter<IxdeZa.Bootstrap.IxdeZaTimedProjectileProbeControl>.SetWrite(new Action<Writer, IxdeZa.Bootstrap.IxdeZaTimedProjectileProbeControl>(WriteTimedProjectileProbeControl));
            GenericWriter<IxdeZa.Bootstrap.IxdeZaToolProbeControl>.SetWrite(new Action<Writer, IxdeZa.Bootstrap.IxdeZaToolProbeControl>(WriteToolProbeControl));
            GenericWriter<IxdeZa.Bootstrap.IxdeZaVerticalSliceControlBroadcast>.SetWrite(new Action<Writer, IxdeZa.Bootstrap.IxdeZaVerticalSliceControlBroadcast>(WriteVerticalSliceControlBroadcast));
            GenericWriter<IxdeZa.Bootstrap.IxdeZaVerticalSliceStatusBroadcast>.SetWrite(new Action<Writer, IxdeZa.Bootstrap.IxdeZaVerticalSliceStatusBroadcast>(WriteVerticalSliceStatusBroadcast));
        }
        /// <summary>
        /// Layout: byte Step, byte Role, Int32 Phase, Int32 FinalMutationPhase, bool Success, three
        /// UInt64 actor ids, then the Message string. ReadAttachmentContentionControl consumes the
        /// same nine items in the same order, and reordering either side alone shifts every later
        /// field.
        /// </summary>
        public static void WriteAttachmentContentionControl(this Writer writer, IxdeZa.Bootstrap.IxdeZaAttachmentContentionControl value){writer.WriteUInt8Unpacked(value.Step);writer.WriteUInt8Unpacked(value.Role);writer.WriteInt32(value.Phase);writer.WriteInt32(value.FinalMutationPhase);writer.WriteBoolean(value.Success);writer.WriteUInt64(value.ActorA);writer.WriteUInt64(value.ActorB);writer.WriteUInt64(value.Observer);writer.WriteString(value.Message);}
        /// <summary>
        /// Shortest layout here: Step, Success, Message. Nothing on the wire names or counts the
        /// fields, so a reader stays aligned only by matching this order.
        /// </summary>
        public static void WriteAttachmentCapacityControl(this Writer writer, IxdeZa.Bootstrap.IxdeZaAttachmentCapacityControl value){writer.WriteUInt8Unpacked(value.Step);writer.WriteBoolean(value.Success);writer.WriteString(value.Message);}
        /// <summary>
        /// ResourceAddresses goes through WriteIntArray, so the array's element count precedes its
        /// values inside this message. TargetActorId and the fields after it start wherever the
        /// array ends.
        /// </summary>
        public static void WriteIsekaiAcceptanceControl(this Writer writer, IxdeZa.Bootstrap.IxdeZaIsekaiAcceptanceControl value){writer.WriteUInt8Unpacked(value.Action);writer.WriteUInt32(value.Sequence);WriteIntArray(writer, value.ResourceAddresses);writer.WriteUInt64(value.TargetActorId);writer.WriteBoolean(value.Success);writer.WriteString(value.Message);}
        /// <summary>
        /// Delegates to FishNet's WriteArray&lt;int&gt;, which writes the length before the
        /// elements so ReadIntArray knows how many ints to take.
        /// </summary>
        public static void WriteIntArray(this Writer writer, int[] value){writer.WriteArray<int>(value);}
        /// <summary>
        /// Largest layout in this class. Identity and pack strings come first, then the accepted
        /// and observed flags, the revision counters, vitals, item quantities, quest and technique
        /// state, and the forest sprite values. QuestStatus and ForestSpriteResolution go as single
        /// bytes and WindStepDistance as a float. ReadIsekaiAcceptanceStatus mirrors every item, so
        /// adding a flag means inserting it at the same position in both methods.
        /// </summary>
        public static void WriteIsekaiAcceptanceStatus(this Writer writer, IxdeZa.Bootstrap.IxdeZaIsekaiAcceptanceStatus value){writer.WriteUInt8Unpacked(value.Kind);writer.WriteUInt32(value.Sequence);writer.WriteString(value.Role);writer.WriteBoolean(value.Success);writer.WriteString(value.Message);writer.WriteString(value.PackId);writer.WriteString(value.PackSetHash);writer.WriteUInt64(value.ActorId);writer.WriteInt32(value.AcceptedSessions);writer.WriteBoolean(value.Reconnected);writer.WriteBoolean(value.ResumeActorPreserved);writer.WriteBoolean(value.ResourcesCollected);writer.WriteInt32(value.WeakenActionsAccepted);writer.WriteBoolean(value.CraftAccepted);writer.WriteBoolean(value.TurnInAccepted);writer.WriteBoolean(value.TechniqueAccepted);writer.WriteBoolean(value.BondAccepted);writer.WriteBoolean(value.MeditationAccepted);writer.WriteBoolean(value.EmberBoltAccepted);writer.WriteBoolean(value.FrostBindAccepted);writer.WriteBoolean(value.StoneSkinAccepted);writer.WriteBoolean(value.HealingLightAccepted);writer.WriteBoolean(value.WindStepAccepted);writer.WriteBoolean(value.FrostBindObserved);writer.WriteBoolean(value.ProjectileDamageObserved);writer.WriteBoolean(value.HealingObserved);writer.WriteBoolean(value.StoneSkinBeforeReconnect);writer.WriteBoolean(value.StoneSkinAfterReconnect);writer.WriteBoolean(value.PersistentCooldownRetained);writer.WriteSingle(value.WindStepDistance);writer.WriteUInt32(value.InventoryRevision);writer.WriteUInt32(value.ProgressionRevision);writer.WriteUInt32(value.PreReconnectAbilityRevision);writer.WriteUInt32(value.PostReconnectAbilityRevision);writer.WriteUInt32(value.PreReconnectInventoryRevision);writer.WriteUInt32(value.PreReconnectProgressionRevision);writer.WriteInt32(value.Mana);writer.WriteInt32(value.Health);writer.WriteInt32(value.MinimumObservedHealth);writer.WriteInt32(value.BambooPlankQuantity);writer.WriteInt32(value.PaperWallQuantity);writer.WriteInt32(value.SpiritStoneQuantity);writer.WriteInt32(value.GuildWardQuantity);writer.WriteUInt8Unpacked(value.QuestStatus);writer.WriteBoolean(value.TechniqueUnlocked);writer.WriteInt32(value.GuildReputation);writer.WriteInt32(value.ForestSpriteBondAffinity);writer.WriteInt32(value.ForestSpriteCorruption);writer.WriteInt32(value.ForestSpriteRevision);writer.WriteUInt8Unpacked(value.ForestSpriteResolution);writer.WriteBoolean(value.ForestSpriteBondEligible);}
        /// <summary>
        /// Same four items as WriteOwnerSessionProbeControl (Step, Role, Success, Message), but the
        /// two remain separate types, so each is registered and dispatched on its own.
        /// </summary>
        public static void WriteAttachmentProbeControl(this Writer writer, IxdeZa.Bootstrap.IxdeZaAttachmentProbeControl value){writer.WriteUInt8Unpacked(value.Step);writer.WriteUInt8Unpacked(value.Role);writer.WriteBoolean(value.Success);writer.WriteString(value.Message);}
        /// <summary>
        /// Chunk coordinates, LocalIndex and Status go as Int32, while Revision and ContentHandle
        /// go as UInt32. The reader must match each signed or unsigned call exactly at its
        /// position.
        /// </summary>
        public static void WriteDoorNetworkProbeControl(this Writer writer, IxdeZa.Bootstrap.IxdeZaDoorNetworkProbeControl value){writer.WriteUInt8Unpacked(value.Step);writer.WriteUInt8Unpacked(value.Role);writer.WriteInt32(value.ChunkX);writer.WriteInt32(value.ChunkY);writer.WriteInt32(value.ChunkZ);writer.WriteInt32(value.LocalIndex);writer.WriteUInt32(value.Revision);writer.WriteUInt32(value.ContentHandle);writer.WriteInt32(value.Status);writer.WriteBoolean(value.Success);writer.WriteString(value.Message);}
        /// <summary>
        /// Message sits between Success and the X, Y and Z floats, so the coordinates are read only
        /// after the string has been fully consumed.
        /// </summary>
        public static void WriteHitscanProbeControl(this Writer writer, IxdeZa.Bootstrap.IxdeZaHitscanProbeControl value){writer.WriteUInt8Unpacked(value.Stage);writer.WriteBoolean(value.Success);writer.WriteString(value.Message);writer.WriteSingle(value.X);writer.WriteSingle(value.Y);writer.WriteSingle(value.Z);}
        /// <summary>
        /// ActorId travels as a UInt64 between Kind and Success, and the reader restores it with
        /// ReadUInt64 at that same position.
        /// </summary>
        public static void WriteMeleeProbeStatusBroadcast(this Writer writer, IxdeZa.Bootstrap.IxdeZaMeleeProbeStatusBroadcast value){writer.WriteUInt8Unpacked(value.Kind);writer.WriteUInt64(value.ActorId);writer.WriteBoolean(value.Success);writer.WriteString(value.Message);}
        /// <summary>
        /// Only Action, Success and Message are sent. Any other member the broadcast type declares
        /// is not on the wire and arrives with whatever value the receiver's construction gives it.
        /// </summary>
        public static void WriteMeleeProbeControlBroadcast(this Writer writer, IxdeZa.Bootstrap.IxdeZaMeleeProbeControlBroadcast value){writer.WriteUInt8Unpacked(value.Action);writer.WriteBoolean(value.Success);writer.WriteString(value.Message);}
        /// <summary>
        /// Its layout matches the attachment probe control byte for byte, but changing one method
        /// does not change the other.
        /// </summary>
        public static void WriteOwnerSessionProbeControl(this Writer writer, IxdeZa.Bootstrap.IxdeZaOwnerSessionProbeControl value){writer.WriteUInt8Unpacked(value.Step);writer.WriteUInt8Unpacked(value.Role);writer.WriteBoolean(value.Success);writer.WriteString(value.Message);}
        /// <summary>
        /// Two strings travel here: Message after Success, and ItemKey last. The three aim floats
        /// and the UInt64 InstanceId sit between them.
        /// </summary>
        public static void WriteTimedProjectileProbeControl(this Writer writer, IxdeZa.Bootstrap.IxdeZaTimedProjectileProbeControl value){writer.WriteUInt8Unpacked(value.Stage);writer.WriteBoolean(value.Success);writer.WriteString(value.Message);writer.WriteSingle(value.AimX);writer.WriteSingle(value.AimY);writer.WriteSingle(value.AimZ);writer.WriteUInt64(value.InstanceId);writer.WriteString(value.ItemKey);}
        /// <summary>
        /// Unlike the other probe controls, Step is sent as Int32 rather than as an unpacked byte.
        /// ReadToolProbeControl reads it with ReadInt32 to match.
        /// </summary>
        public static void WriteToolProbeControl(this Writer writer, IxdeZa.Bootstrap.IxdeZaToolProbeControl value){writer.WriteInt32(value.Step);writer.WriteUInt32(value.ChunkRevision);writer.WriteUInt32(value.InventoryRevision);writer.WriteInt32(value.Slot);writer.WriteBoolean(value.Success);writer.WriteString(value.Message);}
        /// <summary>
        /// Sequence is a UInt32 written right after Action. DropEntity is a UInt64 placed after the
        /// chunk address and before Success.
        /// </summary>
        public static void WriteVerticalSliceControlBroadcast(this Writer writer, IxdeZa.Bootstrap.IxdeZaVerticalSliceControlBroadcast value){writer.WriteUInt8Unpacked(value.Action);writer.WriteUInt32(value.Sequence);writer.WriteInt32(value.ChunkX);writer.WriteInt32(value.ChunkY);writer.WriteInt32(value.ChunkZ);writer.WriteInt32(value.LocalIndex);writer.WriteUInt64(value.DropEntity);writer.WriteBoolean(value.Success);writer.WriteString(value.Message);}
        /// <summary>
        /// Role is a string here, not the byte Role used by the probe controls, and ItemQuantity
        /// goes as UInt16. The reader must read a string and a UInt16 at those positions.
        /// </summary>
        public static void WriteVerticalSliceStatusBroadcast(this Writer writer, IxdeZa.Bootstrap.IxdeZaVerticalSliceStatusBroadcast value){writer.WriteUInt8Unpacked(value.Kind);writer.WriteUInt8Unpacked(value.Action);writer.WriteUInt32(value.Sequence);writer.WriteString(value.Role);writer.WriteBoolean(value.Success);writer.WriteString(value.Message);writer.WriteInt32(value.CommandStatus);writer.WriteUInt64(value.ActorId);writer.WriteUInt32(value.ChunkRevision);writer.WriteUInt32(value.VoxelContent);writer.WriteInt32(value.DropCount);writer.WriteInt32(value.DropViewCount);writer.WriteInt32(value.ResolvedDropViewCount);writer.WriteUInt16(value.ItemQuantity);writer.WriteUInt32(value.InventoryRevision);}
    }
    /// <summary>
    /// Deserializer half of the wire format. Each Read builds a fresh message from the reader's
    /// current position, consuming exactly what its Write counterpart emitted and leaving the
    /// reader just past it.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)] 
    public static class GeneratedReaders___Internal
    {
        /// <summary>
        /// Unity calls this once at startup, like the writer hook. Until it runs, no reader for
        /// these types is registered from here.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void InitializeOnce()
        {
            // Each line stores the Read method in GenericReader<T>'s static slot for that type, so
            // FishNet's generic read of the type returns that method's result.
            GenericReader<IxdeZa.Bootstrap.IxdeZaAttachmentContentionControl>.SetRead(new Func<Reader, IxdeZa.Bootstrap.IxdeZaAttachmentContentionControl>(ReadAttachmentContentionControl));
            GenericReader<IxdeZa.Bootstrap.IxdeZaAttachmentCapacityControl>.SetRead(new Func<Reader, IxdeZa.Bootstrap.IxdeZaAttachmentCapacityControl>(ReadAttachmentCapacityControl));
            GenericReader<IxdeZa.Bootstrap.IxdeZaIsekaiAcceptanceControl>.SetRead(new Func<Reader, IxdeZa.Bootstrap.IxdeZaIsekaiAcceptanceControl>(ReadIsekaiAcceptanceControl));
            // Paired with the int[] writer registration. ReadArrayAllocated allocates a new array
            // on every call rather than reusing a buffer.
            GenericReader<int[]>.SetRead(new Func<Reader, int[]>(ReadIntArray));
            GenericReader<IxdeZa.Bootstrap.IxdeZaIsekaiAcceptanceStatus>.SetRead(new Func<Reader, IxdeZa.Bootstrap.IxdeZaIsekaiAcceptanceStatus>(ReadIsekaiAcceptanceStatus));
            GenericReader<IxdeZa.Bootstrap.IxdeZaAttachmentProbeControl>.SetRead(new Func<Reader, IxdeZa.Bootstrap.IxdeZaAttachmentProbeControl>(ReadAttachmentProbeControl));
            GenericReader<IxdeZa.Bootstrap.IxdeZaDoorNetworkProbeControl>.SetRead(new Func<Reader, IxdeZa.Bootstrap.IxdeZaDoorNetworkProbeControl>(ReadDoorNetworkProbeControl));
            GenericReader<IxdeZa.Bootstrap.IxdeZaHitscanProbeControl>.SetRead(new Func<Reader, IxdeZa.Bootstrap.IxdeZaHitscanProbeControl>(ReadHitscanProbeControl));
            GenericReader<IxdeZa.Bootstrap.IxdeZaMeleeProbeStatusBroadcast>.SetRead(new Func<Reader, IxdeZa.Bootstrap.IxdeZaMeleeProbeStatusBroadcast>(ReadMeleeProbeStatusBroadcast));
            GenericReader<IxdeZa.Bootstrap.IxdeZaMeleeProbeControlBroadcast>.SetRead(new Func<Reader, IxdeZa.Bootstrap.IxdeZaMeleeProbeControlBroadcast>(ReadMeleeProbeControlBroadcast));
            GenericReader<IxdeZa.Bootstrap.IxdeZaOwnerSessionProbeControl>.SetRead(new Func<Reader, IxdeZa.Bootstrap.IxdeZaOwnerSessionProbeControl>(ReadOwnerSessionProbeControl));
            GenericReader<IxdeZa.Bootstrap.IxdeZaTimedProjectileProbeControl>.SetRead(new Func<Reader, IxdeZa.Bootstrap.IxdeZaTimedProjectileProbeControl>(ReadTimedProjectileProbeControl));
            GenericReader<IxdeZa.Bootstrap.IxdeZaToolProbeControl>.SetRead(new Func<Reader, IxdeZa.Bootstrap.IxdeZaToolProbeControl>(ReadToolProbeControl));
            GenericReader<IxdeZa.Bootstrap.IxdeZaVerticalSliceControlBroadcast>.SetRead(new Func<Reader, IxdeZa.Bootstrap.IxdeZaVerticalSliceControlBroadcast>(ReadVerticalSliceControlBroadcast));
            GenericReader<IxdeZa.Bootstrap.IxdeZaVerticalSliceStatusBroadcast>.SetRead(new Func<Reader, IxdeZa.Bootstrap.IxdeZaVerticalSliceStatusBroadcast>(ReadVerticalSliceStatusBroadcast));
        }
        /// <summary>
        /// The reads rely on C# evaluating object initializer assignments left to right, so Step is
        /// read first and Message last, matching the write order. Reordering members in this
        /// initializer changes which bytes land in which field.
        /// </summary>
        public static IxdeZa.Bootstrap.IxdeZaAttachmentContentionControl ReadAttachmentContentionControl(Reader reader){return new IxdeZa.Bootstrap.IxdeZaAttachmentContentionControl(){Step = reader.ReadUInt8Unpacked(), Role = reader.ReadUInt8Unpacked(), Phase = reader.ReadInt32(), FinalMutationPhase = reader.ReadInt32(), Success = reader.ReadBoolean(), ActorA = reader.ReadUInt64(), ActorB = reader.ReadUInt64(), Observer = reader.ReadUInt64(), Message = reader.ReadStringAllocated()};}
        /// <summary>
        /// Three reads, Step, Success and Message, in the order WriteAttachmentCapacityControl
        /// wrote them.
        /// </summary>
        public static IxdeZa.Bootstrap.IxdeZaAttachmentCapacityControl ReadAttachmentCapacityControl(Reader reader){return new IxdeZa.Bootstrap.IxdeZaAttachmentCapacityControl(){Step = reader.ReadUInt8Unpacked(), Success = reader.ReadBoolean(), Message = reader.ReadStringAllocated()};}
        /// <summary>
        /// ResourceAddresses is read through ReadIntArray in the middle of the initializer, so the
        /// array's length prefix decides where TargetActorId begins.
        /// </summary>
        public static IxdeZa.Bootstrap.IxdeZaIsekaiAcceptanceControl ReadIsekaiAcceptanceControl(Reader reader){return new IxdeZa.Bootstrap.IxdeZaIsekaiAcceptanceControl(){Action = reader.ReadUInt8Unpacked(), Sequence = reader.ReadUInt32(), ResourceAddresses = ReadIntArray(reader), TargetActorId = reader.ReadUInt64(), Success = reader.ReadBoolean(), Message = reader.ReadStringAllocated()};}
        /// <summary>
        /// Returns a newly allocated array sized by the length prefix that WriteIntArray wrote.
        /// </summary>
        public static int[] ReadIntArray(Reader reader){return reader.ReadArrayAllocated<int>();}
        /// <summary>
        /// Mirrors WriteIsekaiAcceptanceStatus item for item. The four string reads (Role, Message,
        /// PackId, PackSetHash) each allocate. Every bool, int and revision read must stay in this
        /// exact sequence for the trailing ForestSprite values to land correctly.
        /// </summary>
        public static IxdeZa.Bootstrap.IxdeZaIsekaiAcceptanceStatus ReadIsekaiAcceptanceStatus(Reader reader){return new IxdeZa.Bootstrap.IxdeZaIsekaiAcceptanceStatus(){Kind = reader.ReadUInt8Unpacked(), Sequence = reader.ReadUInt32(), Role = reader.ReadStringAllocated(), Success = reader.ReadBoolean(), Message = reader.ReadStringAllocated(), PackId = reader.ReadStringAllocated(), PackSetHash = reader.ReadStringAllocated(), ActorId = reader.ReadUInt64(), AcceptedSessions = reader.ReadInt32(), Reconnected = reader.ReadBoolean(), ResumeActorPreserved = reader.ReadBoolean(), ResourcesCollected = reader.ReadBoolean(), WeakenActionsAccepted = reader.ReadInt32(), CraftAccepted = reader.ReadBoolean(), TurnInAccepted = reader.ReadBoolean(), TechniqueAccepted = reader.ReadBoolean(), BondAccepted = reader.ReadBoolean(), MeditationAccepted = reader.ReadBoolean(), EmberBoltAccepted = reader.ReadBoolean(), FrostBindAccepted = reader.ReadBoolean(), StoneSkinAccepted = reader.ReadBoolean(), HealingLightAccepted = reader.ReadBoolean(), WindStepAccepted = reader.ReadBoolean(), FrostBindObserved = reader.ReadBoolean(), ProjectileDamageObserved = reader.ReadBoolean(), HealingObserved = reader.ReadBoolean(), StoneSkinBeforeReconnect = reader.ReadBoolean(), StoneSkinAfterReconnect = reader.ReadBoolean(), PersistentCooldownRetained = reader.ReadBoolean(), WindStepDistance = reader.ReadSingle(), InventoryRevision = reader.ReadUInt32(), ProgressionRevision = reader.ReadUInt32(), PreReconnectAbilityRevision = reader.ReadUInt32(), PostReconnectAbilityRevision = reader.ReadUInt32(), PreReconnectInventoryRevision = reader.ReadUInt32(), PreReconnectProgressionRevision = reader.ReadUInt32(), Mana = reader.ReadInt32(), Health = reader.ReadInt32(), MinimumObservedHealth = reader.ReadInt32(), BambooPlankQuantity = reader.ReadInt32(), PaperWallQuantity = reader.ReadInt32(), SpiritStoneQuantity = reader.ReadInt32(), GuildWardQuantity = reader.ReadInt32(), QuestStatus = reader.ReadUInt8Unpacked(), TechniqueUnlocked = reader.ReadBoolean(), GuildReputation = reader.ReadInt32(), ForestSpriteBondAffinity = reader.ReadInt32(), ForestSpriteCorruption = reader.ReadInt32(), ForestSpriteRevision = reader.ReadInt32(), ForestSpriteResolution = reader.ReadUInt8Unpacked(), ForestSpriteBondEligible = reader.ReadBoolean()};}
        public static IxdeZa.Bootstrap.IxdeZaAttachmentProbeControl ReadAttachmentProbeControl(Reader reader){return new IxdeZa.Bootstrap.IxdeZaAttachmentProbeControl(){Step = reader.ReadUInt8Unpacked(), Role = reader.ReadUInt8Unpacked(), Success = reader.ReadBoolean(), Message = reader.ReadStringAllocated()};}
        /// <summary>
        /// Signed reads for the chunk coordinates, LocalIndex and Status, and unsigned reads for
        /// Revision and ContentHandle, matching the writer call for call.
        /// </summary>
        public static IxdeZa.Bootstrap.IxdeZaDoorNetworkProbeControl ReadDoorNetworkProbeControl(Reader reader){return new IxdeZa.Bootstrap.IxdeZaDoorNetworkProbeControl(){Step = reader.ReadUInt8Unpacked(), Role = reader.ReadUInt8Unpacked(), ChunkX = reader.ReadInt32(), ChunkY = reader.ReadInt32(), ChunkZ = reader.ReadInt32(), LocalIndex = reader.ReadInt32(), Revision = reader.ReadUInt32(), ContentHandle = reader.ReadUInt32(), Status = reader.ReadInt32(), Success = reader.ReadBoolean(), Message = reader.ReadStringAllocated()};}
        /// <summary>
        /// Message is read before X, Y and Z, exactly as written.
        /// </summary>
        public static IxdeZa.Bootstrap.IxdeZaHitscanProbeControl ReadHitscanProbeControl(Reader reader){return new IxdeZa.Bootstrap.IxdeZaHitscanProbeControl(){Stage = reader.ReadUInt8Unpacked(), Success = reader.ReadBoolean(), Message = reader.ReadStringAllocated(), X = reader.ReadSingle(), Y = reader.ReadSingle(), Z = reader.ReadSingle()};}
        public static IxdeZa.Bootstrap.IxdeZaMeleeProbeStatusBroadcast ReadMeleeProbeStatusBroadcast(Reader reader){return new IxdeZa.Bootstrap.IxdeZaMeleeProbeStatusBroadcast(){Kind = reader.ReadUInt8Unpacked(), ActorId = reader.ReadUInt64(), Success = reader.ReadBoolean(), Message = reader.ReadStringAllocated()};}
        public static IxdeZa.Bootstrap.IxdeZaMeleeProbeControlBroadcast ReadMeleeProbeControlBroadcast(Reader reader){return new IxdeZa.Bootstrap.IxdeZaMeleeProbeControlBroadcast(){Action = reader.ReadUInt8Unpacked(), Success = reader.ReadBoolean(), Message = reader.ReadStringAllocated()};}
        public static IxdeZa.Bootstrap.IxdeZaOwnerSessionProbeControl ReadOwnerSessionProbeControl(Reader reader){return new IxdeZa.Bootstrap.IxdeZaOwnerSessionProbeControl(){Step = reader.ReadUInt8Unpacked(), Role = reader.ReadUInt8Unpacked(), Success = reader.ReadBoolean(), Message = reader.ReadStringAllocated()};}
        /// <summary>
        /// ItemKey is the second string and the final read, after InstanceId, matching the writer's
        /// tail.
        /// </summary>
        public static IxdeZa.Bootstrap.IxdeZaTimedProjectileProbeControl ReadTimedProjectileProbeControl(Reader reader){return new IxdeZa.Bootstrap.IxdeZaTimedProjectileProbeControl(){Stage = reader.ReadUInt8Unpacked(), Success = reader.ReadBoolean(), Message = reader.ReadStringAllocated(), AimX = reader.ReadSingle(), AimY = reader.ReadSingle(), AimZ = reader.ReadSingle(), InstanceId = reader.ReadUInt64(), ItemKey = reader.ReadStringAllocated()};}
        /// <summary>
        /// Step comes back through ReadInt32, matching WriteInt32 in the writer rather than the
        /// byte reads used by the other probes.
        /// </summary>
        public static IxdeZa.Bootstrap.IxdeZaToolProbeControl ReadToolProbeControl(Reader reader){return new IxdeZa.Bootstrap.IxdeZaToolProbeControl(){Step = reader.ReadInt32(), ChunkRevision = reader.ReadUInt32(), InventoryRevision = reader.ReadUInt32(), Slot = reader.ReadInt32(), Success = reader.ReadBoolean(), Message = reader.ReadStringAllocated()};}
        /// <summary>
        /// Nine reads in the order written: Action, Sequence, chunk X, Y and Z, LocalIndex,
        /// DropEntity, Success, Message.
        /// </summary>
        public static IxdeZa.Bootstrap.IxdeZaVerticalSliceControlBroadcast ReadVerticalSliceControlBroadcast(Reader reader){return new IxdeZa.Bootstrap.IxdeZaVerticalSliceControlBroadcast(){Action = reader.ReadUInt8Unpacked(), Sequence = reader.ReadUInt32(), ChunkX = reader.ReadInt32(), ChunkY = reader.ReadInt32(), ChunkZ = reader.ReadInt32(), LocalIndex = reader.ReadInt32(), DropEntity = reader.ReadUInt64(), Success = reader.ReadBoolean(), Message = reader.ReadStringAllocated()};}
        /// <summary>
        /// Role and Message are read as allocated strings and ItemQuantity as UInt16, matching the
        /// writer's type at each of the fifteen positions.
        /// </summary>
        public static IxdeZa.Bootstrap.IxdeZaVerticalSliceStatusBroadcast ReadVerticalSliceStatusBroadcast(Reader reader){return new IxdeZa.Bootstrap.IxdeZaVerticalSliceStatusBroadcast(){Kind = reader.ReadUInt8Unpacked(), Action = reader.ReadUInt8Unpacked(), Sequence = reader.ReadUInt32(), Role = reader.ReadStringAllocated(), Success = reader.ReadBoolean(), Message = reader.ReadStringAllocated(), CommandStatus = reader.ReadInt32(), ActorId = reader.ReadUInt64(), ChunkRevision = reader.ReadUInt32(), VoxelContent = reader.ReadUInt32(), DropCount = reader.ReadInt32(), DropViewCount = reader.ReadInt32(), ResolvedDropViewCount = reader.ReadInt32(), ItemQuantity = reader.ReadUInt16(), InventoryRevision = reader.ReadUInt32()};}
    }
}
