/*
 * Converts an ability formula blueprint to and from a compact little-endian binary blob, and
 * derives a content hash from its computational fields. Encode always writes schema 2. Decode
 * accepts schema 1 or 2, and reads the optional template key only for schema 2. ComputeSourceHash
 * writes its own separate stream that leaves out the name and template key, so its bytes are never
 * the same as Encode's output.
 */
using System;
using System.IO;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Persistence {
    public static class AbilityFormulaSourceCodec {
        /// <summary>
        /// Field order here must match the reads in Decode exactly, because the blob has no field
        /// tags.
        /// </summary>
        public static byte[] Encode(AbilityFormulaBlueprint blueprint) {
            if (blueprint == null) throw new ArgumentNullException(nameof(blueprint));

            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream, Encoding.UTF8, true);

            writer.Write((ushort)2); // schema
            writer.Write(blueprint.Id.Value);
            writer.Write(blueprint.Owner.Value);
            writer.Write(blueprint.Revision);

            // The length prefix counts UTF-8 bytes, not characters; for example, "é" is stored
            // with prefix 2.
            var nameBytes = Encoding.UTF8.GetBytes(blueprint.DisplayName);
            writer.Write((ushort)nameBytes.Length);
            writer.Write(nameBytes);

            // One presence byte always follows the name, so Decode can tell an absent key apart
            // from an empty one.
            if (blueprint.SourceTemplateKey.HasValue) {
                writer.Write((byte)1);
                var keyBytes = Encoding.UTF8.GetBytes(blueprint.SourceTemplateKey.Value.Value);
                writer.Write((ushort)keyBytes.Length);
                writer.Write(keyBytes);
            } else {
                writer.Write((byte)0);
            }

            // The cell count takes a single byte, and cells are written in list order, so Decode
            // rebuilds them in the same order.
            writer.Write((byte)blueprint.Cells.Count);
            for (var i = 0; i < blueprint.Cells.Count; i++) {
                var cell = blueprint.Cells[i];
                writer.Write(cell.Coordinate.X);
                writer.Write(cell.Coordinate.Y);
                writer.Write(cell.Piece.Value);
                writer.Write(cell.QuarterTurns);
                writer.Write(cell.LiteralValue);
            }

            // Flushing before ToArray pushes any buffered writer bytes into the stream; the stream
            // stays open because leaveOpen is true.
            writer.Flush();
            return stream.ToArray();
        }

        /// <summary>
        /// The hash covers Id, Owner and Revision as well as the cells, so bumping Revision alone
        /// changes the hash, while renaming does not.
        /// </summary>
        public static Hash256 ComputeSourceHash(AbilityFormulaBlueprint blueprint) {
            if (blueprint == null) throw new ArgumentNullException(nameof(blueprint));

            // Hash ONLY the structural computation fields (schema v1 layout).
            // Name and template key are metadata and don't change the hash.
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
            writer.Write((ushort)1);
            writer.Write(blueprint.Id.Value);
            writer.Write(blueprint.Owner.Value);
            writer.Write(blueprint.Revision);
            writer.Write((byte)blueprint.Cells.Count);
            for (var i = 0; i < blueprint.Cells.Count; i++) {
                var cell = blueprint.Cells[i];
                writer.Write(cell.Coordinate.X);
                writer.Write(cell.Coordinate.Y);
                writer.Write(cell.Piece.Value);
                writer.Write(cell.QuarterTurns);
                writer.Write(cell.LiteralValue);
            }

            writer.Flush();
            return Hash256.Compute(stream.ToArray());
        }

        /// <summary>
        /// Reads fields in the exact order Encode wrote them; a blob that ends early makes the
        /// fixed-size reads throw.
        /// </summary>
        public static AbilityFormulaBlueprint Decode(byte[] bytes) {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));

            using var stream = new MemoryStream(bytes);
            using var reader = new BinaryReader(stream, Encoding.UTF8, true);

            var schema = reader.ReadUInt16();
            // v1 blobs had no template-key suffix; v2 added that optional
            // suffix, marked by a presence byte (1 = present, else absent).
            if (schema > 2 || schema == 0) throw new FormatException($"Unsupported formula blueprint schema version: {schema}");

            var id = new AbilityFormulaId(reader.ReadUInt64());
            var owner = new EntityId(reader.ReadUInt64());
            var revision = reader.ReadUInt32();
            var nameLen = reader.ReadUInt16();
            var nameBytes = reader.ReadBytes(nameLen);
            var name = Encoding.UTF8.GetString(nameBytes);

            ContentKey? templateKey = null;
            // Schema 1 blobs go straight from the name to the cell count and always decode with a
            // null template key.
            if (schema >= 2) {
                var hasKey = reader.ReadByte();
                // Any presence value other than 1 counts as absent, and then no length is read.
                if (hasKey == 1) {
                    var keyLen = reader.ReadUInt16();
                    var keyBytes = reader.ReadBytes(keyLen);
                    templateKey = ContentKey.Parse(Encoding.UTF8.GetString(keyBytes));
                }
            }

            // Decode reads each cell as 11 bytes: one byte each for X and Y, four for the handle,
            // one for the turns and four for the literal.
            var cellCount = reader.ReadByte();
            var cells = new AbilityFormulaCell[cellCount];
            for (var i = 0; i < cellCount; i++) {
                var x = reader.ReadByte();
                var y = reader.ReadByte();
                var handle = new ContentHandle(reader.ReadUInt32());
                var turns = reader.ReadByte();
                var literal = reader.ReadInt32();
                cells[i] = new AbilityFormulaCell(new FormulaCoordinate(x, y), handle, turns, literal);
            }

            return new AbilityFormulaBlueprint(id, owner, revision, name, cells, templateKey);
        }
    }
}
