using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace SydeZa
{
    /// <summary>
    /// An XML-like tree kept in binary: an 8-character ASCII header, then the root node. A node is
    /// its name, its attributes (name and value strings), its typed value and its children, all
    /// little-endian; strings are an int32 byte count (-1 for null) and UTF-8 bytes.
    /// </summary>
    public class XmlTreeBinary
    {
        public class Attribute
        {
            public string Name { get; private set; }
            public string Value { get; private set; }

            public Attribute(string name, string value)
            {
                Name = name;
                Value = value;
            }
        }

        public class AttributeList : List<Attribute>
        {
            /// <summary>The attribute of that name, or null.</summary>
            public Attribute this[string name]
            {
                // Find returns the first match when names repeat.
                get { return Find(a => a.Name == name); }
            }
        }

        public class Node
        {
            public string Name { get; private set; }
            public object Value { get; set; }
            public List<Node> ChildNodes = new List<Node>();
            public AttributeList Attributes = new AttributeList();

            public Node(string name)
            {
                Name = name;
            }

            public Node AddChild(string name)
            {
                Node child = new Node(name);
                ChildNodes.Add(child);
                return child;
            }

            public Node AddChild(string name, object value)
            {
                Node child = AddChild(name);
                child.Value = value;
                return child;
            }

            public void AddAttribute(string name, string value)
            {
                Attributes.Add(new Attribute(name, value));
            }

            public Node Clone()
            {
                Node n = new Node(Name);
                // Array values get a new array whose elements are shared. Attributes are shared
                // too, having no public setters.
                n.Value = Value is Array ? ((Array)Value).Clone() : Value;
                n.Attributes.AddRange(Attributes);
                foreach (Node c in ChildNodes)
                {
                    n.ChildNodes.Add(c.Clone());
                }
                return n;
            }
        }

        // A value's type is stored as its index in this table plus one; 0 is no value.
        static readonly Type[] valueTypes =
        {
            typeof(byte), typeof(ushort), typeof(int), typeof(uint), typeof(float), typeof(string),
            typeof(byte[]), typeof(int[]), typeof(float[]), typeof(string[]), typeof(bool[]),
            typeof(Float2[]), typeof(Float3), typeof(Float3[]), typeof(Quat), typeof(Quat[]),
            typeof(Matrix44), typeof(Matrix44[]), typeof(Vector3), typeof(Vector3[]),
        };

        public Node Root { get; set; }

        /// <summary>
        /// Reads a tree written with the same header. Returns false, with Root left as it was,
        /// when the stream does not start with that header. The flag is always false.
        /// </summary>
        public bool ReadBin(Stream s, string header, out bool flag)
        {
            flag = false;
            byte[] head = new byte[8];
            // Stream.Read may return fewer than 8 bytes, which is then treated as a wrong header.
            // The header must be 8 ASCII characters, since WriteBin writes it unchecked.
            if (s.Read(head, 0, 8) != 8 || Encoding.ASCII.GetString(head) != header)
            {
                return false;
            }
            // Not disposed, so s stays open; the path overload closes it.
            BinaryReader r = new BinaryReader(s);
            // Root is assigned only when the whole tree reads, so a throw leaves the old Root.
            Root = ReadNode(r);
            return true;
        }

        public bool ReadBin(string path, string header, out bool flag)
        {
            using (FileStream s = File.OpenRead(path))
            {
                return ReadBin(s, header, out flag);
            }
        }

        public void WriteBin(string path, string header)
        {
            // File.Create replaces an existing file, and disposing the writer closes it.
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes(header));
                WriteNode(w, Root);
            }
        }

        /// <summary>
        /// Recursion depth follows tree depth.
        /// </summary>
        static Node ReadNode(BinaryReader r)
        {
            Node n = new Node(ReadString(r));
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string name = ReadString(r);
                // The name is read before the value, the order WriteNode writes them.
                n.AddAttribute(name, ReadString(r));
            }
            n.Value = ReadValue(r);
            count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                n.ChildNodes.Add(ReadNode(r));
            }
            return n;
        }

        static void WriteNode(BinaryWriter w, Node n)
        {
            WriteString(w, n.Name);
            // The field order here is the format (name, attributes, value, children), and ReadNode
            // must match it.
            w.Write(n.Attributes.Count);
            foreach (Attribute a in n.Attributes)
            {
                WriteString(w, a.Name);
                WriteString(w, a.Value);
            }
            WriteValue(w, n.Value);
            w.Write(n.ChildNodes.Count);
            foreach (Node c in n.ChildNodes)
            {
                WriteNode(w, c);
            }
        }

        static object ReadValue(BinaryReader r)
        {
            int type = r.ReadByte();
            if (type == 0)
            {
                return null;
            }
            // A type byte past the table throws IndexOutOfRangeException.
            Type t = valueTypes[type - 1];
            if (t == typeof(byte[]))
            {
                // byte[] is read in one call, and its length prefix matches the other arrays.
                return r.ReadBytes(r.ReadInt32());
            }
            if (!t.IsArray)
            {
                return ReadItem(r, t);
            }
            Array a = Array.CreateInstance(t.GetElementType(), r.ReadInt32());
            for (int i = 0; i < a.Length; i++)
            {
                a.SetValue(ReadItem(r, t.GetElementType()), i);
            }
            return a;
        }

        static void WriteValue(BinaryWriter w, object value)
        {
            if (value == null)
            {
                w.Write((byte)0);
                return;
            }
            // Types must match exactly: a List<int>, long, bool or Float2 on its own is not in the
            // table and throws. The table's order is the file format, so entries can only be
            // appended, at most 255.
            int type = Array.IndexOf(valueTypes, value.GetType());
            if (type < 0)
            {
                throw new NotSupportedException("XmlTreeBinary value of type " + value.GetType());
            }
            // float[] is entry 8, written as 9.
            w.Write((byte)(type + 1));
            if (value is byte[])
            {
                w.Write(((byte[])value).Length);
                w.Write((byte[])value);
            }
            else if (value is Array)
            {
                w.Write(((Array)value).Length);
                foreach (object o in (Array)value)
                {
                    WriteItem(w, o);
                }
            }
            else
            {
                WriteItem(w, value);
            }
        }

        static object ReadItem(BinaryReader r, Type t)
        {
            if (t == typeof(byte)) return r.ReadByte();
            if (t == typeof(ushort)) return r.ReadUInt16();
            if (t == typeof(int)) return r.ReadInt32();
            if (t == typeof(uint)) return r.ReadUInt32();
            if (t == typeof(float)) return r.ReadSingle();
            if (t == typeof(string)) return ReadString(r);
            if (t == typeof(bool)) return r.ReadBoolean();
            if (t == typeof(Float2)) return new Float2(r.ReadSingle(), r.ReadSingle());
            if (t == typeof(Float3)) return new Float3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (t == typeof(Quat)) return new Quat(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            // Vector3 and Float3 share a layout; only the type byte tells them apart.
            if (t == typeof(Vector3)) return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            // Only Matrix44 reaches here: sixteen floats, M11 to M44 in row order, as WriteItem
            // writes them.
            return new Matrix44(
                r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
                r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
                r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
                r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        static void WriteItem(BinaryWriter w, object o)
        {
            // The field order must match ReadItem; bool is written as one byte.
            if (o is byte) w.Write((byte)o);
            else if (o is ushort) w.Write((ushort)o);
            else if (o is int) w.Write((int)o);
            else if (o is uint) w.Write((uint)o);
            else if (o is float) w.Write((float)o);
            else if (o is bool) w.Write((bool)o);
            else if (o is Float2) WriteFloats(w, ((Float2)o).X, ((Float2)o).Y);
            else if (o is Float3) WriteFloats(w, ((Float3)o).X, ((Float3)o).Y, ((Float3)o).Z);
            else if (o is Quat) WriteFloats(w, ((Quat)o).X, ((Quat)o).Y, ((Quat)o).Z, ((Quat)o).W);
            else if (o is Vector3) WriteFloats(w, ((Vector3)o).x, ((Vector3)o).y, ((Vector3)o).z);
            else if (o is Matrix44)
            {
                Matrix44 m = (Matrix44)o;
                WriteFloats(w, m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24,
                    m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44);
            }
            else WriteString(w, (string)o);
        }

        static void WriteFloats(BinaryWriter w, params float[] values)
        {
            foreach (float f in values)
            {
                w.Write(f);
            }
        }

        static string ReadString(BinaryReader r)
        {
            int length = r.ReadInt32();
            // -1 gives null, so null and empty strings round-trip apart.
            return length < 0 ? null : Encoding.UTF8.GetString(r.ReadBytes(length));
        }

        static void WriteString(BinaryWriter w, string s)
        {
            if (s == null)
            {
                w.Write(-1);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            w.Write(bytes.Length);
            w.Write(bytes);
        }
    }
}
