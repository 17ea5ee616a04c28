/*
 * Converts the text and attributes of XML nodes into ints, floats, booleans, Unity vectors and
 * quaternions, and Matrix44 values. The array readers first scan the node's attributes for a type
 * name, a base64 flag, an encrypt flag and, for vectors, an index type. A base64 payload is
 * decoded to bytes, passed through Decrypt when flagged, and sliced into fixed-size records with
 * BitConverter. Otherwise the inner text is split on single spaces, tokens that fail to parse are
 * dropped, and the surviving numbers are grouped into records. Every method is static and shares
 * no state.
 */
namespace SydeZa
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using System.Globalization;
    using UnityEngine;

    public class XmlUtil
    {
        /// <summary>
        /// Reverses the encrypt flag's byte transform in place by subtracting 1 from every byte, so
        /// callers must run it after base64 decoding and before any BitConverter read. The byte
        /// cast wraps, so 0x00 becomes 0xFF and 0x01 becomes 0x00; an empty array is left
        /// unchanged.
        /// </summary>
        public static void Decrypt(byte[] b)
        {
            int length = b.Length;
            for (int i = 0; i < length; i++)
            {
                b[i] = (byte) (b[i] - 1);
            }
        }

        public static int ReadInt(XmlNode node)
        {
            // Parsing uses the current culture, and text that is not an integer throws
            // FormatException.
            return int.Parse(node.InnerText);
        }

        /// <summary>
        /// Only the attributes named "type" and "base64" are read here, so this reader never calls
        /// Decrypt. The flag is true only for the exact lowercase value "true".
        /// </summary>
        public static List<int> ReadIntArray(XmlNode node)
        {
            string typeName = null;
            bool isBase64 = false;
            foreach (XmlAttribute attribute in node.Attributes)
            {
                switch (attribute.Name)
                {
                    case "type":
                        typeName = attribute.Value;
                        break;

                    case "base64":
                        isBase64 = attribute.Value == "true";
                        break;
                }
            }
            if (isBase64)
            {
                // Convert.FromBase64String throws FormatException on malformed text, and a type
                // other than the three below returns an empty list rather than null.
                byte[] buffer = Convert.FromBase64String(node.InnerText);
                List<int> values = new List<int>();
                switch (typeName)
                {
                    case "UInt8":
                    {
                        // Integer division drops any trailing bytes that do not fill a whole
                        // element. For example, 7 bytes read as UInt16 give 3 values and ignore
                        // the last byte.
                        int count = buffer.Length / 1;
                        for (int i = 0; i < count; i++)
                        {
                            values.Add(buffer[i]);
                        }
                        break;
                    }
                    case "UInt16":
                    {
                        int count = buffer.Length / 2;
                        for (int i = 0; i < count; i++)
                        {
                            // BitConverter reads in the machine's byte order, so the payload
                            // layout must match the running platform.
                            values.Add(BitConverter.ToUInt16(buffer, i * 2));
                        }
                        break;
                    }
                    case "UInt32":
                    {
                        int count = buffer.Length / 4;
                        for (int i = 0; i < count; i++)
                        {
                            // The unsigned value is cast to int, so values above int.MaxValue wrap
                            // to negatives. For example, 0xFFFFFFFF becomes -1.
                            values.Add((int) BitConverter.ToUInt32(buffer, i * 4));
                        }
                        break;
                    }
                }
                return values;
            }
            // Splitting on a single space turns runs of spaces into empty tokens, which TryParse
            // rejects and the loop skips. Tokens joined by tabs or newlines stay as one token and
            // are dropped if they fail to parse.
            string[] tokens = node.InnerText.Split(new char[] { ' ' });
            List<int> list = new List<int>();
            int index = 0;
            int length = tokens.Length;
            while (index < length)
            {
                string token = tokens[index];
                int result = 0;
                if (int.TryParse(token, out result))
                {
                    list.Add(result);
                }
                index++;
            }
            return list;
        }

        /// <summary>
        /// Reads attributes X, Y, Z and W as they are, with no normalisation. A missing attribute
        /// throws NullReferenceException, and parsing uses the invariant culture.
        /// </summary>
        public static Quaternion ReadQuaternion(XmlNode node)
        {
            Quaternion quaternion = new Quaternion();
            quaternion.x = float.Parse(node.Attributes["X"].Value, CultureInfo.InvariantCulture);
            quaternion.y = float.Parse(node.Attributes["Y"].Value, CultureInfo.InvariantCulture);
            quaternion.z = float.Parse(node.Attributes["Z"].Value, CultureInfo.InvariantCulture);
            quaternion.w = float.Parse(node.Attributes["W"].Value, CultureInfo.InvariantCulture);
            return quaternion;
        }

        public static bool ReadBool(XmlNode node)
        {
            // The comparison is exact and case-sensitive, so "true" or " True" give false.
            return node.InnerText == "True";
        }

        /// <summary>
        /// Reads the first 16 numbers that parse, in text order, and ignores any extra. With fewer
        /// than 16, indexing the list throws ArgumentOutOfRangeException.
        /// </summary>
        public static Matrix44 ReadMatrix(XmlNode node)
        {
            string[] tokens = node.InnerText.Split(new char[] { ' ' });
            List<float> list = new List<float>();
            foreach (string token in tokens)
            {
                float result = 0f;
                // AllowThousands with the invariant culture accepts group separators, so "1,000"
                // reads as 1000 instead of being dropped.
                if (float.TryParse(token, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result))
                {
                    list.Add(result);
                }
            }
            return new Matrix44(list[0], list[1], list[2], list[3], list[4], list[5], list[6], list[7], list[8], list[9], list[10], list[11], list[12], list[13], list[14], list[15]);
        }

        /// <summary>
        /// Returns null unless the "type" attribute is exactly "Matrix"; both the base64 and text
        /// forms yield one Matrix44 per 16 floats.
        /// </summary>
        public static List<Matrix44> ReadMatrixArray(XmlNode node)
        {
            string typeName = null;
            bool isBase64 = false;
            bool isEncrypted = false;
            foreach (XmlAttribute attribute in node.Attributes)
            {
                switch (attribute.Name)
                {
                    case "type":
                        typeName = attribute.Value;
                        break;

                    case "base64":
                        isBase64 = attribute.Value == "true";
                        break;

                    case "encrypt":
                        isEncrypted = attribute.Value == "true";
                        break;
                }
            }
            if (typeName == "Matrix")
            {
                if (isBase64)
                {
                    byte[] buffer = Convert.FromBase64String(node.InnerText);
                    // Decrypt must run before the floats are read, because it shifts the raw bytes
                    // that BitConverter interprets.
                    if (isEncrypted)
                    {
                        Decrypt(buffer);
                    }
                    // Each matrix takes 0x40 = 64 bytes, which is 16 floats of 4 bytes. A 136-byte
                    // payload gives 2 matrices, and its last 8 bytes are ignored.
                    int capacity = buffer.Length / 0x40;
                    List<Matrix44> matrices = new List<Matrix44>(capacity);
                    for (int i = 0; i < capacity; i++)
                    {
                        int offset = i * 0x40;
                        // Floats are passed to the Matrix44 constructor in payload order, at byte
                        // offsets 0 through 60 in steps of 4 from the record start.
                        matrices.Add(new Matrix44(
                            BitConverter.ToSingle(buffer, offset), BitConverter.ToSingle(buffer, offset + 4),
                            BitConverter.ToSingle(buffer, offset + 8), BitConverter.ToSingle(buffer, offset + 12),
                            BitConverter.ToSingle(buffer, offset + 16), BitConverter.ToSingle(buffer, offset + 20),
                            BitConverter.ToSingle(buffer, offset + 24), BitConverter.ToSingle(buffer, offset + 28),
                            BitConverter.ToSingle(buffer, offset + 32), BitConverter.ToSingle(buffer, offset + 36),
                            BitConverter.ToSingle(buffer, offset + 40), BitConverter.ToSingle(buffer, offset + 44),
                            BitConverter.ToSingle(buffer, offset + 48), BitConverter.ToSingle(buffer, offset + 52),
                            BitConverter.ToSingle(buffer, offset + 56), BitConverter.ToSingle(buffer, offset + 60)));
                    }
                    return matrices;
                }
                string[] tokens = node.InnerText.Split(new char[] { ' ' });
                List<float> list = new List<float>();
                int index = 0;
                int length = tokens.Length;
                while (index < length)
                {
                    string token = tokens[index];
                    float result = 0f;
                    if (float.TryParse(token, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result))
                    {
                        list.Add(result);
                    }
                    index++;
                }
                List<Matrix44> parsedMatrices = new List<Matrix44>();
                // Leftover values beyond a whole multiple of 16 are discarded. For example, 35
                // parsed floats give 2 matrices.
                int matrixCount = list.Count / 0x10;
                int matrixIndex = 0;
                while (matrixIndex < matrixCount)
                {
                    parsedMatrices.Add(new Matrix44(list[(matrixIndex * 0x10) + 0], list[(matrixIndex * 0x10) + 1], list[(matrixIndex * 0x10) + 2], list[(matrixIndex * 0x10) + 3], list[(matrixIndex * 0x10) + 4], list[(matrixIndex * 0x10) + 5], list[(matrixIndex * 0x10) + 6], list[(matrixIndex * 0x10) + 7], list[(matrixIndex * 0x10) + 8], list[(matrixIndex * 0x10) + 9], list[(matrixIndex * 0x10) + 10], list[(matrixIndex * 0x10) + 11], list[(matrixIndex * 0x10) + 12], list[(matrixIndex * 0x10) + 13], list[(matrixIndex * 0x10) + 14], list[(matrixIndex * 0x10) + 15]));
                    matrixIndex++;
                }
                return parsedMatrices;
            }
            return null;
        }

        /// <summary>
        /// Reads the "base64" and "encrypt" attributes and ignores "type", so every payload is
        /// treated as 4-byte floats.
        /// </summary>
        public static List<float> ReadSingleArray(XmlNode node)
        {
            bool isBase64 = false;
            bool isEncrypted = false;
            foreach (XmlAttribute attribute in node.Attributes)
            {
                switch (attribute.Name)
                {
                    case "base64":
                        isBase64 = attribute.Value == "true";
                        break;

                    case "encrypt":
                        isEncrypted = attribute.Value == "true";
                        break;
                }
            }
            if (isBase64)
            {
                byte[] src = Convert.FromBase64String(node.InnerText);
                if (isEncrypted)
                {
                    Decrypt(src);
                }
                // A trailing partial float is ignored. For example, 10 bytes give 2 values.
                int capacity = src.Length / 4;
                List<float> values = new List<float>(capacity);
                for (int i = 0; i < capacity; i++)
                {
                    values.Add(BitConverter.ToSingle(src, i * 4));
                }
                return values;
            }
            // In the text path, unparsable tokens vanish without a trace, so the output count can
            // be smaller than the token count.
            string[] tokens = node.InnerText.Split(new char[] { ' ' });
            List<float> list = new List<float>();
            int index = 0;
            int length = tokens.Length;
            while (index < length)
            {
                string token = tokens[index];
                float result = 0f;
                if (float.TryParse(token, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result))
                {
                    list.Add(result);
                }
                index++;
            }
            return list;
        }

        /// <summary>
        /// Uses the invariant culture, so "1.5" reads the same under a decimal comma locale.
        /// </summary>
        public static float ReadSingle(XmlNode node)
        {
            return float.Parse(node.InnerText, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Unlike the array readers, parsing here is strict. A double space yields an empty token
        /// and float.Parse throws FormatException, and fewer than three tokens throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static Vector3 ReadVector3(XmlNode node)
        {
            string[] tokens = node.InnerText.Split(new char[] { ' ' });
            Vector3 vector = new Vector3();
            vector.x = float.Parse(tokens[0], CultureInfo.InvariantCulture);
            vector.y = float.Parse(tokens[1], CultureInfo.InvariantCulture);
            vector.z = float.Parse(tokens[2], CultureInfo.InvariantCulture);
            return vector;
        }

        /// <summary>
        /// The out parameter is always assigned, even when the method returns null, because the
        /// attribute loop runs before the type check.
        /// </summary>
        public static List<Vector2> ReadVector2Array(XmlNode node, out IndexType indexType)
        {
            indexType = IndexType.Vertex;
            string typeName = null;
            bool isBase64 = false;
            bool isEncrypted = false;
            foreach (XmlAttribute attribute in node.Attributes)
            {
                switch (attribute.Name)
                {
                    case "type":
                        typeName = attribute.Value;
                        break;

                    case "base64":
                        isBase64 = attribute.Value == "true";
                        break;

                    case "encrypt":
                        isEncrypted = attribute.Value == "true";
                        break;

                    // Only "face" and "vertex" change indexType; any other value leaves the Vertex
                    // default or a value set by an earlier attribute.
                    case "indexType":
                        if (attribute.Value == "face")
                        {
                            indexType = IndexType.Face;
                        }
                        else if (attribute.Value == "vertex")
                        {
                            indexType = IndexType.Vertex;
                        }
                        break;
                }
            }
            // A missing or different type yields null rather than an empty list, so callers must
            // tell these cases apart.
            if (typeName != "Float2")
            {
                return null;
            }
            if (isBase64)
            {
                byte[] src = Convert.FromBase64String(node.InnerText);
                if (isEncrypted)
                {
                    Decrypt(src);
                }
                // Each Vector2 takes 8 bytes, so a 20-byte payload yields 2 vectors and drops the
                // last 4 bytes.
                int count = src.Length / 8;
                List<Vector2> vectors = new List<Vector2>(count);
                for (int i = 0; i < count; i++)
                {
                    // The offsets are (i*2)*4 for x and (i*2+1)*4 for y. For i = 3, that reads
                    // bytes 24 and 28.
                    vectors.Add(new Vector2(BitConverter.ToSingle(src, (i * 2) * 4), BitConverter.ToSingle(src, (1 + (i * 2)) * 4)));
                }
                return vectors;
            }
            string[] tokens = node.InnerText.Split(new char[] { ' ' });
            List<float> list = new List<float>();
            int index = 0;
            int length = tokens.Length;
            while (index < length)
            {
                string token = tokens[index];
                float result = 0f;
                if (float.TryParse(token, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result))
                {
                    list.Add(result);
                }
                index++;
            }
            List<Vector2> parsedVectors = new List<Vector2>();
            // An odd number of parsed floats leaves the last one unpaired and unused.
            int vectorCount = list.Count / 2;
            for (int j = 0; j < vectorCount; j++)
            {
                parsedVectors.Add(new Vector2(list[j * 2], list[(j * 2) + 1]));
            }
            return parsedVectors;
        }

        /// <summary>
        /// Mirrors ReadVector2Array with three components. It requires the type "Float3" and
        /// returns null for any other type, after indexType has already been set.
        /// </summary>
        public static List<Vector3> ReadVector3Array(XmlNode node, out IndexType indexType)
        {
            indexType = IndexType.Vertex;
            string typeName = null;
            bool isBase64 = false;
            bool isEncrypted = false;
            foreach (XmlAttribute attribute in node.Attributes)
            {
                switch (attribute.Name)
                {
                    case "type":
                        typeName = attribute.Value;
                        break;

                    case "base64":
                        isBase64 = attribute.Value == "true";
                        break;

                    case "encrypt":
                        isEncrypted = attribute.Value == "true";
                        break;

                    case "indexType":
                        if (attribute.Value == "face")
                        {
                            indexType = IndexType.Face;
                        }
                        else if (attribute.Value == "vertex")
                        {
                            indexType = IndexType.Vertex;
                        }
                        break;
                }
            }
            if (typeName != "Float3")
            {
                return null;
            }
            if (isBase64)
            {
                byte[] src = Convert.FromBase64String(node.InnerText);
                if (isEncrypted)
                {
                    Decrypt(src);
                }
                // Each Vector3 takes 12 bytes, so a 30-byte payload gives 2 vectors and ignores
                // the last 6 bytes.
                int count = src.Length / 12;
                List<Vector3> vectors = new List<Vector3>(count);
                for (int i = 0; i < count; i++)
                {
                    // For i = 2, the components come from byte offsets 24, 28 and 32.
                    vectors.Add(new Vector3(BitConverter.ToSingle(src, (i * 3) * 4), BitConverter.ToSingle(src, (1 + (i * 3)) * 4), BitConverter.ToSingle(src, (2 + (i * 3)) * 4)));
                }
                return vectors;
            }
            string[] tokens = node.InnerText.Split(new char[] { ' ' });
            List<float> list = new List<float>();
            int index = 0;
            int length = tokens.Length;
            while (index < length)
            {
                string token = tokens[index];
                float result = 0f;
                if (float.TryParse(token, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result))
                {
                    list.Add(result);
                }
                index++;
            }
            List<Vector3> parsedVectors = new List<Vector3>();
            // Parsed floats are grouped in threes. For example, 7 floats give 2 vectors, and the
            // seventh is discarded.
            int vectorCount = list.Count / 3;
            for (int j = 0; j < vectorCount; j++)
            {
                parsedVectors.Add(new Vector3(list[j * 3], list[(j * 3) + 1], list[(j * 3) + 2]));
            }
            return parsedVectors;
        }
    }
}
