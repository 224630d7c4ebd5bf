/*
 * Converts player progression into a binary save and back. The save holds a header (magic, schema,
 * two game-pack identity strings and three 32-byte hashes), then an owner count and per-owner
 * sections, and ends with a SHA-256 trailer over the body. Encode writes from an in-memory image,
 * while EncodeFromStore lets ProgressionStore write the owner sections after the shared
 * WriteHeader. All decoding runs through DecodeRangeCore, which either builds a
 * ProgressionSaveImage or, in validation mode, compares the header and content handles with a
 * registry and gathers owner ids. DecodeIntoStore runs that validation pass first, then reads the
 * same bytes again so the store can load them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Stateless: every method works only on its arguments and the constants below, so calls need
    /// no set-up or ordering between them.
    /// </summary>
    public static class ProgressionSaveCodec
    {
        /// <summary>
        /// Written as the first four bytes of every body and the first value DecodeRangeCore
        /// checks; a mismatch is reported as InvalidFormat.
        /// </summary>
        const uint Magic=0x47504E57u;
        /// <summary>
        /// HashLength sizes both the header hash fields and the SHA-256 trailer;
        /// MaximumIdentityStringBytes caps the decoded byte length of the game-pack ID and version
        /// strings.
        /// </summary>
        const int HashLength=32, MaximumIdentityStringBytes=256;
        /// <summary>
        /// The count limits bound allocations on decode and are also checked on encode, so nothing
        /// above them is written. Schema is the layout Encode writes; decoding also accepts schema
        /// 2.
        /// </summary>
        const int MaximumOwnerCount=100000, MaximumEntryCount=100000, Schema=4;
        /// <summary>
        /// Writes the header from the image's own header values, then each snapshot in list order;
        /// the section order inside a snapshot must match the read order in DecodeRangeCore.
        /// </summary>
        public static byte[] Encode(ProgressionSaveImage image)
        {
            // The owner limit is checked before anything is written, so an oversized image throws
            // without producing bytes.
            if(image==null)throw new ArgumentNullException(nameof(image)); if(image.Progressions.Count>MaximumOwnerCount)throw new ProgressionSaveException(ProgressionSaveError.LimitExceeded,"Progression owner count exceeds the encode limit.");
            // Scratch buffer that WriteHash reuses for each of the three header hashes.
            byte[] hash=new byte[HashLength];
            // leaveOpen keeps the writer's disposal from closing payload, which the outer using
            // owns.
            using(var payload=new MemoryStream()){ using(var writer=new BinaryWriter(payload,Encoding.UTF8,true)){
                WriteHeader(writer,image.Header.GamePackId,image.Header.GamePackVersion,image.Header.PackSetHash,image.Header.MappingHash,image.Header.ContentHash,hash);
                writer.Write(image.Progressions.Count);
                for(int ownerIndex=0;ownerIndex<image.Progressions.Count;ownerIndex++){ var snapshot=image.Progressions[ownerIndex];
                    // All eight list counts are checked before any field of this snapshot is
                    // written; a failure aborts the whole encode and the partly filled stream is
                    // discarded.
                    EnsureLimit(snapshot.Quests.Count,"quest"); EnsureLimit(snapshot.Techniques.Count,"technique"); EnsureLimit(snapshot.Reputations.Count,"reputation"); EnsureLimit(snapshot.Bonds.Count,"bond"); EnsureLimit(snapshot.Attributes.Count,"attribute"); EnsureLimit(snapshot.Masteries.Count,"mastery"); EnsureLimit(snapshot.Knowledge.Count,"knowledge"); EnsureLimit(snapshot.Titles.Count,"title");
                    // Owner id, revision and unspent points come first; the decoder reads them as
                    // UInt64, UInt32 and Int32 in that order.
                    writer.Write(snapshot.Owner.Value); writer.Write(snapshot.Revision); writer.Write(snapshot.UnspentAttributePoints);
                    writer.Write(snapshot.Attributes.Count);
                    // Each attribute is a handle value followed by its rank, read back as UInt32
                    // and Int32.
                    for(int index=0;index<snapshot.Attributes.Count;index++){ writer.Write(snapshot.Attributes[index].Attribute.Value); writer.Write(snapshot.Attributes[index].Rank); }
                    writer.Write(snapshot.Masteries.Count);
                    for(int index=0;index<snapshot.Masteries.Count;index++)
                    {
                        // Each mastery is handle, experience and level, matching the UInt32, Int64
                        // and UInt16 reads on decode.
                        writer.Write(snapshot.Masteries[index].Mastery.Value); writer.Write(snapshot.Masteries[index].Experience); writer.Write(snapshot.Masteries[index].Level);
                    }
                    writer.Write(snapshot.Knowledge.Count);
                    // Knowledge and title sections are just a count followed by bare handle
                    // values.
                    for(int index=0;index<snapshot.Knowledge.Count;index++)writer.Write(snapshot.Knowledge[index].Value);
                    writer.Write(snapshot.Titles.Count);
                    for(int index=0;index<snapshot.Titles.Count;index++)writer.Write(snapshot.Titles[index].Value);
                    writer.Write(snapshot.Quests.Count);
                    // Status is narrowed to one byte. The outcome value is written for every
                    // status, and decode requires it to be zero for Active quests.
                    for(int questIndex=0;questIndex<snapshot.Quests.Count;questIndex++){ var entry=snapshot.Quests[questIndex]; writer.Write(entry.Quest.Value); writer.Write((byte)entry.Status); writer.Write(entry.Outcome.Value); }
                    // Techniques, reputations and bonds close the snapshot in this order, which is
                    // the order DecodeRangeCore reads them.
                    writer.Write(snapshot.Techniques.Count); for(int index=0;index<snapshot.Techniques.Count;index++)writer.Write(snapshot.Techniques[index].Value);
                    writer.Write(snapshot.Reputations.Count); for(int index=0;index<snapshot.Reputations.Count;index++){writer.Write(snapshot.Reputations[index].Faction.Value);writer.Write(snapshot.Reputations[index].Value);}
                    writer.Write(snapshot.Bonds.Count); for(int index=0;index<snapshot.Bonds.Count;index++){writer.Write(snapshot.Bonds[index].Creature.Value);writer.Write(snapshot.Bonds[index].Affinity);}
                }
                // Flush makes sure all writer output is in payload before the body is finalized
                // with its SHA-256 trailer.
                writer.Flush(); return SaveGenerationCodec.FinalizeBodyWithSha256Trailer(payload);
            }}
        }
        /// <summary>
        /// Builds the same header from the given pack identity and the registry's mapping and
        /// content hashes, but leaves the body layout and its limit checks to ProgressionStore.
        /// </summary>
        internal static byte[] EncodeFromStore(
            ContentKey gamePackId,
            SemanticVersion gamePackVersion,
            Hash256 packSetHash,
            FrozenContentRegistry content,
            ProgressionStore progressions)
        {
            if(content==null)throw new ArgumentNullException(nameof(content));
            if(progressions==null)throw new ArgumentNullException(nameof(progressions));
            byte[] hash=new byte[HashLength];
            using(var payload=new MemoryStream())
            {
                using(var writer=new BinaryWriter(payload,Encoding.UTF8,true))
                {
                    WriteHeader(writer,gamePackId,gamePackVersion,packSetHash,content.MappingHash,content.ContentHash,hash);
                    // On a limit failure the store names the overflowing field through limitField,
                    // which is placed in the exception message.
                    if(!progressions.TryWriteEncodedEntries(writer,MaximumOwnerCount,MaximumEntryCount,out var limitField))
                        throw new ProgressionSaveException(ProgressionSaveError.LimitExceeded,$"Progression {limitField} count exceeds the encode limit.");
                    writer.Flush();
                    return SaveGenerationCodec.FinalizeBodyWithSha256Trailer(payload);
                }
            }
        }
        /// <summary>
        /// Shared by both encoders so the header layout is defined once: magic, schema as UInt16,
        /// two length-prefixed UTF-8 strings, then the pack-set, mapping and content hashes.
        /// </summary>
        static void WriteHeader(
            BinaryWriter writer,
            ContentKey gamePackId,
            SemanticVersion gamePackVersion,
            Hash256 packSetHash,
            Hash256 mappingHash,
            Hash256 contentHash,
            byte[] hashScratch)
        {
            // The schema written is always the constant 4; a SchemaVersion carried in an image's
            // header is not written.
            writer.Write(Magic); writer.Write((ushort)Schema); WriteString(writer,gamePackId.Value); WriteString(writer,gamePackVersion.ToString());
            SaveGenerationCodec.WriteHash(writer,packSetHash,hashScratch); SaveGenerationCodec.WriteHash(writer,mappingHash,hashScratch); SaveGenerationCodec.WriteHash(writer,contentHash,hashScratch);
        }
        /// <summary>
        /// Decodes a whole array with checksum verification but without content validation, so
        /// snapshots come back without handle kind checks.
        /// </summary>
        public static ProgressionSaveImage Decode(byte[] bytes)
        {
            if(bytes==null)throw new ArgumentNullException(nameof(bytes));
            return DecodeRange(bytes,0,bytes.Length);
        }
        /// <summary>
        /// Overload for callers that do not need the set of owner ids; it discards that output.
        /// </summary>
        internal static ProgressionSaveHeader ValidateHeaderAndCompatibilityRange(
            byte[] bytes,
            int offset,
            int count,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry? validationContent,
            out ProgressionSaveCompatibilityError compatibilityError,
            SHA256Managed reusableHasher=null)
        {
            return ValidateHeaderAndCompatibilityRange(
                bytes,
                offset,
                count,
                expectedGamePackId,
                expectedGamePackVersion,
                expectedPackSetHash,
                validationContent,
                out compatibilityError,
                out _,
                reusableHasher);
        }

        /// <summary>
        /// Runs a full parse without building an image, so structural faults still throw, while
        /// compatibility problems come back in compatibilityError instead. progressionOwners holds
        /// each owner id, and a repeated id throws.
        /// </summary>
        internal static ProgressionSaveHeader ValidateHeaderAndCompatibilityRange(
            byte[] bytes,
            int offset,
            int count,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry? validationContent,
            out ProgressionSaveCompatibilityError compatibilityError,
            out HashSet<EntityId> progressionOwners,
            SHA256Managed reusableHasher=null)
        {
            // These argument checks sit outside DecodeRangeCore's catch, so they surface as
            // ArgumentException and ArgumentNullException rather than being wrapped as
            // InvalidFormat.
            if(!expectedGamePackId.IsValid)throw new ArgumentException("Expected game-pack ID must be valid.",nameof(expectedGamePackId));
            if(validationContent==null)throw new ArgumentNullException(nameof(validationContent));
            // A non-null validationContent is what switches DecodeRangeCore into compatibility
            // checking.
            DecodeRangeCore(
                bytes,
                offset,
                count,
                reusableHasher,
                verifyChecksum:true,
                materializeImage:false,
                expectedGamePackId,
                expectedGamePackVersion,
                expectedPackSetHash,
                validationContent,
                out var header,
                out _,
                out compatibilityError,
                out progressionOwners);
            return header;
        }
        /// <summary>
        /// Loads a save straight into a ProgressionStore. A validation pass over the whole range
        /// runs first, then a second read skips the header and lets the store parse the owner
        /// entries.
        /// </summary>
        internal static ProgressionSaveHeader DecodeIntoStore(
            byte[] bytes,
            int offset,
            int count,
            ProgressionStore progressions,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry validationContent,
            out ProgressionSaveCompatibilityError compatibilityError,
            SHA256Managed reusableHasher=null)
        {
            if(progressions==null)throw new ArgumentNullException(nameof(progressions));
            var header=ValidateHeaderAndCompatibilityRange(
                bytes,
                offset,
                count,
                expectedGamePackId,
                expectedGamePackVersion,
                expectedPackSetHash,
                validationContent,
                out compatibilityError,
                reusableHasher);
            // An incompatible save returns just its header and the store is not called, so callers
            // must check compatibilityError before assuming a load happened.
            if(compatibilityError!=ProgressionSaveCompatibilityError.None)return header;
            // The validation pass already required count to be at least 138, so bodyLength is
            // positive and excludes the trailer.
            int bodyLength=count-HashLength;
            try
            {
                using(var payload=new MemoryStream(bytes,offset,bodyLength,false))
                using(var reader=new BinaryReader(payload,Encoding.UTF8,true))
                {
                    // Magic and the identity strings were checked in the validation pass; they are
                    // read here only to move past them.
                    reader.ReadUInt32();
                    // The schema is kept because the store needs it to know which sections each
                    // owner has.
                    ushort schemaVersion=reader.ReadUInt16();
                    ReadString(reader,"game-pack ID");
                    ReadString(reader,"game-pack version");
                    // Skips the three 32-byte header hashes (3 × 32 = 96) without reading them.
                    payload.Position+=96;
                    // The reader is positioned at the owner count; the store parses from there
                    // using the same limits as this class.
                    if(!progressions.TryLoadEncodedEntries(
                        reader,
                        schemaVersion,
                        MaximumOwnerCount,
                        MaximumEntryCount,
                        validationContent,
                        out var limitField,
                        out var failure))
                    {
                        // Store failure code 2 maps to LimitExceeded, 3 to ContentMismatch and any
                        // other value to InvalidFormat; limitField becomes the message.
                        throw new ProgressionSaveException(failure switch
                        {
                            2=>ProgressionSaveError.LimitExceeded,
                            3=>ProgressionSaveError.ContentMismatch,
                            _=>ProgressionSaveError.InvalidFormat
                        },limitField);
                    }
                    return header;
                }
            }
            catch(ProgressionSaveException){throw;}
            catch(Exception exception) when(exception is EndOfStreamException||exception is IOException||exception is ArgumentException||exception is OverflowException){throw new ProgressionSaveException(ProgressionSaveError.InvalidFormat,"Progression save body could not be decoded.",exception); }
        }
        /// <summary>
        /// Decodes a sub-range of bytes into an image, optionally reusing a caller-owned hasher for
        /// the checksum.
        /// </summary>
        internal static ProgressionSaveImage DecodeRange(byte[] bytes,int offset,int count,SHA256Managed reusableHasher=null)
        {
            // The default expected values are never compared, because validationContent is null.
            DecodeRangeCore(
                bytes,
                offset,
                count,
                reusableHasher,
                verifyChecksum:true,
                materializeImage:true,
                default,
                default,
                default,
                validationContent:null,
                out var header,
                out var image,
                out _,
                out _);
            // image is non-null here because materializeImage was true.
            return image!;
        }

        /// <summary>
        /// Single parser for both modes: materializeImage chooses between building snapshots and
        /// collecting owner ids, and a non-null validationContent turns on compatibility checks.
        /// Every failure throws, so the outputs are only seen after a complete parse.
        /// </summary>
        static void DecodeRangeCore(
            byte[] bytes,
            int offset,
            int count,
            SHA256Managed reusableHasher,
            bool verifyChecksum,
            bool materializeImage,
            ContentKey expectedGamePackId,
            SemanticVersion expectedGamePackVersion,
            Hash256 expectedPackSetHash,
            FrozenContentRegistry? validationContent,
            out ProgressionSaveHeader header,
            out ProgressionSaveImage? image,
            out ProgressionSaveCompatibilityError compatibilityError,
            out HashSet<EntityId> progressionOwners)
        {
            // The count check is written as offset>bytes.Length-count so it cannot overflow the
            // way offset+count could for large values.
            if(bytes==null)throw new ArgumentNullException(nameof(bytes)); if(offset<0||offset>bytes.Length)throw new ArgumentOutOfRangeException(nameof(offset)); if(count<0||offset>bytes.Length-count)throw new ArgumentOutOfRangeException(nameof(count));
            // Ranges shorter than 138 bytes are rejected before any hashing.
            if(count<138)throw new ProgressionSaveException(ProgressionSaveError.InvalidFormat,"Progression save is truncated.");
            int bodyLength=count-HashLength;
            // The last HashLength bytes of the range must equal the SHA-256 of everything before
            // them. This runs before parsing, so a damaged body fails as ChecksumMismatch rather
            // than InvalidFormat.
            if(verifyChecksum && SaveGenerationCodec.ComputeRangeHash(bytes,offset,bodyLength,reusableHasher)!=Hash256.FromBytes(bytes,offset+bodyLength))throw new ProgressionSaveException(ProgressionSaveError.ChecksumMismatch,"Progression save checksum does not match its body.");
            // Inside this try, read overruns and parse exceptions of the listed types become
            // InvalidFormat, while this class's own exceptions pass through unchanged.
            try
            {
                // One 32-byte scratch buffer shared by the three ReadHash calls.
                var hash=new byte[HashLength];
                // The stream covers only the body and is read-only, so the trailer is never parsed
                // as data.
                using(var payload=new MemoryStream(bytes,offset,bodyLength,false))
                using(var reader=new BinaryReader(payload,Encoding.UTF8,true))
                {
                    if(reader.ReadUInt32()!=Magic)throw new ProgressionSaveException(ProgressionSaveError.InvalidFormat,"Progression save magic is invalid.");
                    // Only schemas 2 and 4 pass here; the section checks below are written as >=3
                    // and >=4, so a schema 2 body skips both.
                    ushort schema=reader.ReadUInt16(); if(schema!=2&&schema!=4)throw new ProgressionSaveException(ProgressionSaveError.UnsupportedSchema,$"Progression schema v{schema} is not supported.");
                    // The header is always constructed with schema 4 whatever was read; the local
                    // schema variable is what decides the layout below.
                    header=new ProgressionSaveHeader(4,ContentKey.Parse(ReadString(reader,"game-pack ID")),SemanticVersion.Parse(ReadString(reader,"game-pack version")),ReadHash(reader,hash),ReadHash(reader,hash),ReadHash(reader,hash));
                    compatibilityError=ProgressionSaveCompatibilityError.None;
                    bool isCompatibilityValidation=validationContent is not null;
                    // Compatibility checks stop at the first mismatch in the order below, so only
                    // one reason is ever reported.
                    if(isCompatibilityValidation)
                    {
                        if(header.SchemaVersion!=4)compatibilityError=ProgressionSaveCompatibilityError.UnsupportedSchema;
                        else if(header.GamePackId!=expectedGamePackId)compatibilityError=ProgressionSaveCompatibilityError.GamePackMismatch;
                        else if(header.GamePackVersion!=expectedGamePackVersion)compatibilityError=ProgressionSaveCompatibilityError.GamePackVersionMismatch;
                        else if(header.PackSetHash!=expectedPackSetHash)compatibilityError=ProgressionSaveCompatibilityError.PackSetMismatch;
                        else if(header.MappingHash!=validationContent!.MappingHash)compatibilityError=ProgressionSaveCompatibilityError.MappingMismatch;
                        else if(header.ContentHash!=validationContent.ContentHash)compatibilityError=ProgressionSaveCompatibilityError.ContentMismatch;
                    }
                    // Materializing allocates a snapshot list; validation allocates an owner set
                    // instead. Both are pre-sized from a count already capped by ReadCount.
                    int ownerCount=ReadCount(reader,MaximumOwnerCount,"owner"); var snapshots=materializeImage?new List<ProgressionSnapshot>(ownerCount):null; var owners=materializeImage?null:new HashSet<EntityId>(ownerCount);
                    for(int ownerIndex=0;ownerIndex<ownerCount;ownerIndex++)
                    {
                        var owner=new EntityId(reader.ReadUInt64());
                        // Duplicate owners are rejected only in validation mode; a materialized
                        // image keeps them.
                        if(!materializeImage&&!owners!.Add(owner))throw new ProgressionSaveException(ProgressionSaveError.InvalidFormat,$"Progression owner {owner} appears more than once.");
                        uint revision=reader.ReadUInt32();
                        // In materialize mode the schema-dependent sections default to empty
                        // arrays, so a schema 2 save yields snapshots with zero points and no
                        // attributes, masteries, knowledge or titles. In validation mode these
                        // arrays stay null and are never touched.
                        int points=0; AttributeAllocationEntry[] attributes=materializeImage?Array.Empty<AttributeAllocationEntry>():null!; MasteryEntry[] masteries=materializeImage?Array.Empty<MasteryEntry>():null!; ContentHandle[] knowledge=materializeImage?Array.Empty<ContentHandle>():null!; ContentHandle[] titles=materializeImage?Array.Empty<ContentHandle>():null!;
                        // Attribute points and allocations are read only from schema 3 on; a
                        // schema 2 body goes on to the quest section.
                        if(schema>=3)
                        {
                            points=reader.ReadInt32();
                            // Negative points are a structural error that throws, not a
                            // compatibility error.
                            if(points<0)throw new ProgressionSaveException(ProgressionSaveError.InvalidFormat,$"Progression {owner} contains negative unspent attribute points.");
                            int attributeCount=ReadCount(reader,MaximumEntryCount,"attribute");
                            if(materializeImage)attributes=new AttributeAllocationEntry[attributeCount];
                            for(int index=0;index<attributeCount;index++)
                            {
                                var attribute=new ContentHandle(reader.ReadUInt32());
                                int rank=reader.ReadInt32();
                                // Only the first bad handle is recorded. Once compatibilityError
                                // is set, later handle checks are skipped, but parsing still runs
                                // to the end.
                                if(isCompatibilityValidation&&compatibilityError==ProgressionSaveCompatibilityError.None&&!IsHandleKind(validationContent!,attribute,ContentKind.CreatureAttribute))
                                    compatibilityError=ProgressionSaveCompatibilityError.InvalidContentHandle;
                                if(materializeImage)attributes[index]=new AttributeAllocationEntry(attribute,rank);
                            }
                        }
                        // Masteries, knowledge and titles exist only in schema 4, and their
                        // handles are read without kind checks.
                        if(schema>=4)
                        {
                            var masteryCount=ReadCount(reader,MaximumEntryCount,"mastery");
                            if(materializeImage)masteries=new MasteryEntry[masteryCount];
                            for(int index=0;index<masteryCount;index++)
                            {
                                var mastery=new ContentHandle(reader.ReadUInt32());
                                long experience=reader.ReadInt64();
                                ushort mLevel=reader.ReadUInt16();
                                if(materializeImage)masteries[index]=new MasteryEntry(mastery,experience,mLevel);
                            }
                            var knowledgeCount=ReadCount(reader,MaximumEntryCount,"knowledge");
                            if(materializeImage)knowledge=new ContentHandle[knowledgeCount];
                            for(int index=0;index<knowledgeCount;index++)
                            {
                                uint handleValue=reader.ReadUInt32();
                                if(materializeImage)knowledge[index]=new ContentHandle(handleValue);
                            }
                            var titleCount=ReadCount(reader,MaximumEntryCount,"title");
                            if(materializeImage)titles=new ContentHandle[titleCount];
                            for(int index=0;index<titleCount;index++)
                            {
                                uint handleValue=reader.ReadUInt32();
                                if(materializeImage)titles[index]=new ContentHandle(handleValue);
                            }
                        }
                        // Quests, techniques, reputations and bonds are present in every accepted
                        // schema.
                        int questCount=ReadCount(reader,MaximumEntryCount,"quest"); var quests=materializeImage?new QuestProgressEntry[questCount]:null;
                        for(int questIndex=0;questIndex<questCount;questIndex++)
                        {
                            var quest=new ContentHandle(reader.ReadUInt32()); var status=(QuestProgressStatus)reader.ReadByte(); uint outcomeValue=reader.ReadUInt32();
                            // Unknown status bytes throw. An Active entry must carry outcome 0,
                            // while ReadyToTurnIn and Resolved wrap the outcome value as a handle.
                            var entry=status switch{QuestProgressStatus.Active=>CreateActive(quest,outcomeValue),QuestProgressStatus.ReadyToTurnIn=>QuestProgressEntry.ReadyToTurnIn(quest,new ContentHandle(outcomeValue)),QuestProgressStatus.Resolved=>QuestProgressEntry.Resolved(quest,new ContentHandle(outcomeValue)),_=>throw new ProgressionSaveException(ProgressionSaveError.InvalidFormat,$"Progression {owner} contains unknown quest status {(byte)status}.")};
                            if(isCompatibilityValidation&&compatibilityError==ProgressionSaveCompatibilityError.None)
                            {
                                // The outcome kind is checked only for non-Active quests, since an
                                // Active quest's outcome is zero.
                                if(!IsHandleKind(validationContent!,entry.Quest,ContentKind.Quest)||(entry.Status!=QuestProgressStatus.Active&&!IsHandleKind(validationContent!,entry.Outcome,ContentKind.QuestOutcome)))
                                    compatibilityError=ProgressionSaveCompatibilityError.InvalidContentHandle;
                            }
                            if(materializeImage)quests![questIndex]=entry;
                        }
                        int techniqueCount=ReadCount(reader,MaximumEntryCount,"technique"); var techniques=materializeImage?new ContentHandle[techniqueCount]:null;
                        for(int techniqueIndex=0;techniqueIndex<techniqueCount;techniqueIndex++)
                        {
                            var technique=new ContentHandle(reader.ReadUInt32());
                            if(isCompatibilityValidation&&compatibilityError==ProgressionSaveCompatibilityError.None&&!IsHandleKind(validationContent!,technique,ContentKind.Technique))
                                compatibilityError=ProgressionSaveCompatibilityError.InvalidContentHandle;
                            if(materializeImage)techniques![techniqueIndex]=technique;
                        }
                        int repCount=ReadCount(reader,MaximumEntryCount,"reputation"); var reps=materializeImage?new ReputationEntry[repCount]:null;
                        for(int repIndex=0;repIndex<repCount;repIndex++)
                        {
                            var faction=new ContentHandle(reader.ReadUInt32()); int value=reader.ReadInt32();
                            if(isCompatibilityValidation&&compatibilityError==ProgressionSaveCompatibilityError.None&&!IsHandleKind(validationContent!,faction,ContentKind.Faction))
                                compatibilityError=ProgressionSaveCompatibilityError.InvalidContentHandle;
                            if(materializeImage)reps![repIndex]=new ReputationEntry(faction,value);
                        }
                        int bondCount=ReadCount(reader,MaximumEntryCount,"bond"); var bonds=materializeImage?new BondEntry[bondCount]:null;
                        for(int bondIndex=0;bondIndex<bondCount;bondIndex++)
                        {
                            var creature=new ContentHandle(reader.ReadUInt32()); int affinity=reader.ReadInt32();
                            if(isCompatibilityValidation&&compatibilityError==ProgressionSaveCompatibilityError.None&&!IsHandleKind(validationContent!,creature,ContentKind.Creature))
                                compatibilityError=ProgressionSaveCompatibilityError.InvalidContentHandle;
                            if(materializeImage)bonds![bondIndex]=new BondEntry(creature,affinity);
                        }
                        // The snapshot constructor takes quests, techniques, reputations and bonds
                        // before the points and schema 3 and 4 sections, unlike the byte order.
                        if(materializeImage)snapshots!.Add(new ProgressionSnapshot(owner,revision,quests!,techniques!,reps!,bonds!,points,attributes,masteries,knowledge,titles));
                    }
                    // Every byte of the body must be consumed; for example, a body with one extra
                    // byte after the last bond fails here.
                    if(payload.Position!=payload.Length)throw new ProgressionSaveException(ProgressionSaveError.InvalidFormat,"Progression save body contains trailing bytes.");
                    image=materializeImage?new ProgressionSaveImage(header,snapshots!):null;
                    // In materialize mode owners is null, so progressionOwners is null too.
                    progressionOwners=owners!;
                }
            }
            catch(ProgressionSaveException){throw;}
            catch(Exception exception) when(exception is EndOfStreamException||exception is IOException||exception is ArgumentException||exception is OverflowException){throw new ProgressionSaveException(ProgressionSaveError.InvalidFormat,"Progression save body could not be decoded.",exception);}
        }
        /// <summary>
        /// Short-circuiting means GetDeclaration is only called for valid handles no greater than
        /// content.Count; for example, value 5 with Count 4 returns false without a lookup.
        /// </summary>
        static bool IsHandleKind(FrozenContentRegistry content,ContentHandle handle,ContentKind kind)=>handle.IsValid&&(long)handle.Value<=content.Count&&content.GetDeclaration(handle).Kind==kind;
        static QuestProgressEntry CreateActive(ContentHandle quest,uint outcomeValue)
        {
            // An Active quest has no outcome, so any non-zero outcome value marks the save as
            // malformed.
            if(outcomeValue!=0)throw new ProgressionSaveException(ProgressionSaveError.InvalidFormat,"An active quest contains a resolved outcome.");
            return QuestProgressEntry.Active(quest);
        }
        static int ReadCount(BinaryReader reader,int maximum,string label)
        {
            // Negative counts are also reported as LimitExceeded; for example, a stored -1 or
            // 100001 both throw before any array is allocated.
            int count=reader.ReadInt32(); if(count<0||count>maximum)throw new ProgressionSaveException(ProgressionSaveError.LimitExceeded,$"Progression {label} count {count} exceeds the decode limit."); return count;
        }
        /// <summary>
        /// Encode-side counterpart of ReadCount; list counts cannot be negative, so only the upper
        /// bound is checked.
        /// </summary>
        static void EnsureLimit(int count,string label){if(count>MaximumEntryCount)throw new ProgressionSaveException(ProgressionSaveError.LimitExceeded,$"Progression {label} count exceeds the encode limit.");}
        static Hash256 ReadHash(BinaryReader reader,byte[] scratch32)
        {
            // Turns a short hash read into an InvalidFormat error naming the hash field.
            if(!SaveGenerationCodec.TryReadHash(reader,scratch32,out var hash))throw new ProgressionSaveException(ProgressionSaveError.InvalidFormat,"A progression hash field is truncated.");
            return hash;
        }
        /// <summary>
        /// Layout is an Int32 byte count followed by the UTF-8 bytes, with no terminator;
        /// ReadString accepts only 1 to 256 bytes back.
        /// </summary>
        static void WriteString(BinaryWriter writer,string value){var bytes=Encoding.UTF8.GetBytes(value);writer.Write(bytes.Length);writer.Write(bytes);}
        /// <summary>
        /// A length of 0 or above 256 throws LimitExceeded before reading; if the stream ends
        /// early, ReadBytes returns fewer bytes and this throws InvalidFormat.
        /// </summary>
        static string ReadString(BinaryReader reader,string field){int count=reader.ReadInt32();if(count<=0||count>MaximumIdentityStringBytes)throw new ProgressionSaveException(ProgressionSaveError.LimitExceeded,$"Progression {field} length {count} is invalid.");byte[] bytes=reader.ReadBytes(count);if(bytes.Length!=count)throw new ProgressionSaveException(ProgressionSaveError.InvalidFormat,$"Progression {field} is truncated.");return Encoding.UTF8.GetString(bytes);}
    }
}
