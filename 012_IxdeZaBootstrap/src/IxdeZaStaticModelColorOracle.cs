/*
 * Computes one RGBA color per vertex of a static mesh by sampling a 3x3x3 grid of light cells.
 * Compute first validates and decodes the Base64 position stream and the optional color stream,
 * checking each against the vertex count. It then rotates each position by a quaternion read from
 * four hex-encoded float32 bit patterns, normalizes it, and maps it into the grid for trilinear
 * interpolation. RGB comes from the center cell's tint, multiplied by the vertex color when one
 * exists, and alpha carries the scaled light value.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace IxdeZa.Bootstrap
{
public static class IxdeZaStaticModelColorOracle
{
    /// <summary>
    /// Samples are indexed y*9 + z*3 + x, so index 13 is the center cell (1,1,1). All input checks
    /// run and throw before the output array is built.
    /// </summary>
    public static Color32[] Compute(StaticModelMeshContent source, StaticModelCellSample[] samples, string[] rotationBits)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (source.VertexCount < 0 || source.VertexCount > 100000)
            throw new ArgumentOutOfRangeException(nameof(source), "Source mesh exceeds the M3 per-mesh vertex limit.");
        if (samples == null || samples.Length != 27 || samples.Any(sample => sample == null))
            throw new ArgumentException("Exactly 27 non-null y/z/x samples are required.", nameof(samples));
        if (rotationBits == null || rotationBits.Length != 4)
            throw new ArgumentException("World rotation requires four float32 bit values.", nameof(rotationBits));
        // SingleOrDefault throws if the mesh has more than one stream with this semantic.
        StaticModelStream positions = source.Streams.SingleOrDefault(stream => stream.Semantic == "Position");
        if (positions == null || !positions.Present || positions.Dimension != 3 || positions.Count != source.VertexCount
            || !HasLayout(positions.Encoding, "float32le", null, 3))
            throw new InvalidDataException("Source mesh must contain one float32le position per vertex.");
        int expectedPositionBytes = checked(source.VertexCount * 12);
        // Checking the text length before decoding means, for example, that 2 vertices (24 bytes)
        // must arrive as exactly 32 Base64 characters.
        RequireCanonicalBase64Length(positions.DataBase64, expectedPositionBytes, "position");
        byte[] rawPositions = Convert.FromBase64String(positions.DataBase64);
        if (rawPositions.Length != expectedPositionBytes)
            throw new InvalidDataException("Position stream byte length does not match vertex count.");
        StaticModelStream colors = source.Streams.SingleOrDefault(stream => stream.Semantic == "Color");
        Color32[] sourceColors = null;
        // If the color stream is missing or not present, sourceColors stays null and every vertex
        // keeps the center tint unchanged.
        if (colors != null && colors.Present)
        {
            if (colors.Dimension != 4 || colors.Count != source.VertexCount || !HasLayout(colors.Encoding, "rgba8", "UNorm8", 4))
                throw new InvalidDataException("Source color stream must contain one RGBA8 color per vertex.");
            int expectedColorBytes = checked(source.VertexCount * 4);
            RequireCanonicalBase64Length(colors.DataBase64, expectedColorBytes, "color");
            byte[] rawColors = Convert.FromBase64String(colors.DataBase64);
            if (rawColors.Length != expectedColorBytes) throw new InvalidDataException("Color stream byte length does not match vertex count.");
            sourceColors = new Color32[source.VertexCount];
            for (int index = 0; index < sourceColors.Length; index++)
            {
                int offset = index * 4;
                sourceColors[index] = new Color32(rawColors[offset], rawColors[offset + 1], rawColors[offset + 2], rawColors[offset + 3]);
            }
        }
        Quaternion rotation = new Quaternion(ReadFloat(rotationBits[0]), ReadFloat(rotationBits[1]), ReadFloat(rotationBits[2]), ReadFloat(rotationBits[3]));
        // Alpha starts at 0 here and is replaced by the light value for each vertex.
        Color32 center = new Color32(samples[13].Tint[0], samples[13].Tint[1], samples[13].Tint[2], 0);
        Color32[] output = new Color32[source.VertexCount];
        for (int vertexIndex = 0; vertexIndex < output.Length; vertexIndex++)
        {
            int offset = vertexIndex * 12;
            Vector3 position = new Vector3(ReadFloat(rawPositions, offset), ReadFloat(rawPositions, offset + 4), ReadFloat(rawPositions, offset + 8));
            // After normalizing, each component lies in [-1, 1], so adding 1 maps it onto the
            // grid's 0..2 range. A zero-length position stays at zero and samples the center cell.
            position = (rotation * position).normalized;
            float coordinateX = position.x + 1f;
            float coordinateY = position.y + 1f;
            float coordinateZ = position.z + 1f;
            // The int cast truncates, and the clamp keeps corner+1 at most 2. For example, x = 1
            // gives coordinate 2, corner 1 and fraction 1, which is the last cell. x = -0.5 gives
            // coordinate 0.5, corner 0 and fraction 0.5.
            int cornerX = (int)coordinateX;
            int cornerY = (int)coordinateY;
            int cornerZ = (int)coordinateZ;
            if (cornerX > 1) cornerX = 1;
            if (cornerY > 1) cornerY = 1;
            if (cornerZ > 1) cornerZ = 1;
            // Each corner value is the packed byte from LightByte, and interpolation blends these
            // packed values directly.
            float c000 = LightByte(samples[cornerY * 9 + cornerZ * 3 + cornerX]);
            float c001 = LightByte(samples[cornerY * 9 + cornerZ * 3 + cornerX + 1]);
            float c010 = LightByte(samples[cornerY * 9 + (cornerZ + 1) * 3 + cornerX]);
            float c011 = LightByte(samples[cornerY * 9 + (cornerZ + 1) * 3 + cornerX + 1]);
            float c100 = LightByte(samples[(cornerY + 1) * 9 + cornerZ * 3 + cornerX]);
            float c101 = LightByte(samples[(cornerY + 1) * 9 + cornerZ * 3 + cornerX + 1]);
            float c110 = LightByte(samples[(cornerY + 1) * 9 + (cornerZ + 1) * 3 + cornerX]);
            float c111 = LightByte(samples[(cornerY + 1) * 9 + (cornerZ + 1) * 3 + cornerX + 1]);
            float fractionX = coordinateX - cornerX;
            float fractionY = coordinateY - cornerY;
            float fractionZ = coordinateZ - cornerZ;
            float lightValue =
                c000 * (1f - fractionY) * (1f - fractionZ) * (1f - fractionX) +
                c001 * (1f - fractionY) * (1f - fractionZ) * fractionX +
                c010 * (1f - fractionY) * fractionZ * (1f - fractionX) +
                c011 * (1f - fractionY) * fractionZ * fractionX +
                c100 * fractionY * (1f - fractionZ) * (1f - fractionX) +
                c101 * fractionY * (1f - fractionZ) * fractionX +
                c110 * fractionY * fractionZ * (1f - fractionX) +
                c111 * fractionY * fractionZ * fractionX;
            // For example, a blended value of 10 becomes 14, while 12 becomes 16.8 and is clamped
            // to 15. The byte cast then truncates the fraction.
            lightValue *= 1.4f;
            if (lightValue > 15f) lightValue = 15f;
            Color32 composite = center;
            composite.a = (byte)lightValue;
            if (sourceColors != null && sourceColors.Length != 0)
            {
                Color32 sourceTint = sourceColors[vertexIndex];
                // Each channel is multiplied and then divided by 255, so a center of 200 with a
                // source of 128 gives 100. Integer division rounds down.
                composite.r = (byte)((center.r * sourceTint.r) / 255);
                composite.g = (byte)((center.g * sourceTint.g) / 255);
                composite.b = (byte)((center.b * sourceTint.b) / 255);
            }
            output[vertexIndex] = composite;
        }
        return output;
    }

    /// <summary>
    /// Expects exactly 8 hex digits. These are parsed as a uint and their bits reinterpreted as a
    /// float, so "3F800000" yields 1.0. GetBytes and ToSingle share the machine byte order, so the
    /// round trip keeps the bit pattern.
    /// </summary>
    private static float ReadFloat(string bits)
    {
        if (bits == null || bits.Length != 8) throw new ArgumentException("Rotation components must be float32 hex8.");
        return BitConverter.ToSingle(BitConverter.GetBytes(uint.Parse(bits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture)), 0);
    }

    private static float ReadFloat(byte[] bytes, int offset)
    {
        // BitConverter reads the four bytes in the machine's byte order.
        return BitConverter.ToSingle(bytes, offset);
    }

    private static byte LightByte(StaticModelCellSample sample)
    {
        // Torch is shifted into the high nibble and Light fills the low nibble.
        return (byte)(sample.Light + (sample.Torch << 4));
    }

    /// <summary>
    /// The encoding must have four slash-separated parts: the logical name, a native format, the
    /// dimension, and an index from 0 to 3, as in "float32le/Float32/3/0". A null
    /// requiredNativeFormat accepts any format in the list.
    /// </summary>
    private static bool HasLayout(string encoding, string logical, string requiredNativeFormat, int requiredDimension)
    {
        if (string.IsNullOrEmpty(encoding)) return false;
        string[] parts = encoding.Split('/');
        string[] formats = { "Float32", "Float16", "UNorm8", "SNorm8", "UInt8", "SInt8", "UNorm16", "SNorm16", "UInt16", "SInt16" };
        int index;
        return parts.Length == 4 && parts[0] == logical
            && (requiredNativeFormat == null ? formats.Contains(parts[1], StringComparer.Ordinal) : parts[1] == requiredNativeFormat)
            && parts[2] == requiredDimension.ToString(CultureInfo.InvariantCulture)
            && int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out index) && index >= 0 && index <= 3;
    }

    private static void RequireCanonicalBase64Length(string value, int byteLength, string label)
    {
        // Padded Base64 uses 4 characters for every started group of 3 bytes, so 4 bytes need 8
        // characters.
        int expected = checked(((byteLength + 2) / 3) * 4);
        if (value == null || value.Length != expected)
            throw new InvalidDataException(label + " stream Base64 length does not match its bounded descriptor.");
    }
}
}
