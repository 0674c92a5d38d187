// Stand-in of the engine's API (not the engine): attribute trees (typed key/value stores with a binary form of this
// stand-in's own), the synced tree the host copies from server to client, and a JSON wrapper over Newtonsoft.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    public interface ITreeAttribute
    {
        object this[string key] { get; }
        string[] Keys { get; }
        bool HasAttribute(string key);
        void RemoveAttribute(string key);

        int GetInt(string key, int defaultValue = 0);
        long GetLong(string key, long defaultValue = 0);
        float GetFloat(string key, float defaultValue = 0);
        double GetDouble(string key, double defaultValue = 0);
        bool GetBool(string key, bool defaultValue = false);
        string GetString(string key, string defaultValue = null);
        ItemStack GetItemstack(string key, ItemStack defaultValue = null);
        ITreeAttribute GetTreeAttribute(string key);
        ITreeAttribute GetOrAddTreeAttribute(string key);

        void SetInt(string key, int value);
        void SetLong(string key, long value);
        void SetFloat(string key, float value);
        void SetDouble(string key, double value);
        void SetBool(string key, bool value);
        void SetString(string key, string value);
        void SetItemstack(string key, ItemStack value);

        ITreeAttribute Clone();
        byte[] ToBytes();
        void ToBytes(BinaryWriter writer);
        void FromBytes(byte[] data);
        void FromBytes(BinaryReader reader);
    }

    /// <summary>
    /// Values are int, long, float, double, bool, string, ItemStack (stored as a clone) or a subtree. Setting
    /// null removes the key. Numeric getters convert between the numeric kinds; a missing or other-typed value gives
    /// the default.
    /// </summary>
    public class TreeAttribute : ITreeAttribute
    {
        protected readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>
        /// The indexer here gives the raw stored value (an int, a string, a subtree), unlike the
        /// game, where it gives the wrapping attribute object.
        /// </summary>
        public object this[string key] => values.TryGetValue(key, out var v) ? v : null;

        public string[] Keys { get { var k = new string[values.Count]; values.Keys.CopyTo(k, 0); return k; } }
        public bool HasAttribute(string key) => values.ContainsKey(key);
        public void RemoveAttribute(string key) { if (values.Remove(key)) Changed(key); }

        /// <summary>Called after every change of a key; SyncedTreeAttribute marks it dirty.</summary>
        protected virtual void Changed(string key) { }

        void Put(string key, object value)
        {
            if (value == null) values.Remove(key); else values[key] = value;
            Changed(key);
        }

        bool Num(string key, out object v) => values.TryGetValue(key, out v) && v is int or long or float or double;

        /// <summary>
        /// Any stored number converts here, so a float 2.7 read with GetInt gives 3 and 2.5 gives
        /// 2, since Convert rounds to even. The game's GetInt gives the default for a value stored
        /// as another type, and only its GetAsInt-style getters convert.
        /// </summary>
        public int GetInt(string key, int defaultValue = 0) => Num(key, out var v) ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : defaultValue;
        public long GetLong(string key, long defaultValue = 0) => Num(key, out var v) ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : defaultValue;
        public float GetFloat(string key, float defaultValue = 0) => Num(key, out var v) ? Convert.ToSingle(v, CultureInfo.InvariantCulture) : defaultValue;
        public double GetDouble(string key, double defaultValue = 0) => Num(key, out var v) ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : defaultValue;
        public bool GetBool(string key, bool defaultValue = false) => values.TryGetValue(key, out var v) && v is bool b ? b : defaultValue;
        public string GetString(string key, string defaultValue = null) => values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public ItemStack GetItemstack(string key, ItemStack defaultValue = null) => values.TryGetValue(key, out var v) && v is ItemStack s ? s : defaultValue;
        public ITreeAttribute GetTreeAttribute(string key) => values.TryGetValue(key, out var v) ? v as ITreeAttribute : null;

        public ITreeAttribute GetOrAddTreeAttribute(string key)
        {
            var tree = GetTreeAttribute(key);
            if (tree == null) Put(key, tree = new TreeAttribute());
            return tree;
        }

        public void SetInt(string key, int value) => Put(key, value);
        public void SetLong(string key, long value) => Put(key, value);
        public void SetFloat(string key, float value) => Put(key, value);
        public void SetDouble(string key, double value) => Put(key, value);
        public void SetBool(string key, bool value) => Put(key, value);
        public void SetString(string key, string value) => Put(key, value);
        public void SetItemstack(string key, ItemStack value) => Put(key, value?.Clone());

        protected static object CloneValue(object v) => v switch
        {
            ItemStack st => st.Clone(),
            ITreeAttribute t => t.Clone(),
            _ => v
        };

        public ITreeAttribute Clone()
        {
            var copy = new TreeAttribute();
            foreach (var kv in values) copy.values[kv.Key] = CloneValue(kv.Value);
            return copy;
        }

        // Binary form: entry count, then per entry the key, a type tag and the value.
        public byte[] ToBytes()
        {
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms)) ToBytes(w);
            return ms.ToArray();
        }

        public void ToBytes(BinaryWriter writer)
        {
            writer.Write(values.Count);
            foreach (var kv in values) { writer.Write(kv.Key); WriteValue(writer, kv.Value); }
        }

        public void FromBytes(byte[] data)
        {
            using var r = new BinaryReader(new MemoryStream(data));
            FromBytes(r);
        }

        public void FromBytes(BinaryReader reader)
        {
            values.Clear();
            int n = reader.ReadInt32();
            for (int i = 0; i < n; i++) { string key = reader.ReadString(); values[key] = ReadValue(reader); }
        }

        static void WriteValue(BinaryWriter w, object v)
        {
            switch (v)
            {
                case int x: w.Write((byte)1); w.Write(x); break;
                case long x: w.Write((byte)2); w.Write(x); break;
                case float x: w.Write((byte)3); w.Write(x); break;
                case double x: w.Write((byte)4); w.Write(x); break;
                case bool x: w.Write((byte)5); w.Write(x); break;
                case string x: w.Write((byte)6); w.Write(x); break;
                case ItemStack x: w.Write((byte)8); x.ToBytes(w); break;
                case ITreeAttribute x: w.Write((byte)9); x.ToBytes(w); break;
                default: throw new InvalidOperationException("Cannot store a " + v.GetType().Name + " in a tree attribute");
            }
        }

        static object ReadValue(BinaryReader r)
        {
            byte tag = r.ReadByte();
            switch (tag)
            {
                case 1: return r.ReadInt32();
                case 2: return r.ReadInt64();
                case 3: return r.ReadSingle();
                case 4: return r.ReadDouble();
                case 5: return r.ReadBoolean();
                case 6: return r.ReadString();
                case 8: return ItemStack.FromBytes(r);
                case 9: var t = new TreeAttribute(); t.FromBytes(r); return t;
                default: throw new InvalidDataException("Unknown tree attribute tag " + tag);
            }
        }

        protected static bool SameValue(object a, object b)
        {
            if (a == null || b == null) return a == b;
            using var ma = new MemoryStream();
            using var mb = new MemoryStream();
            using (var wa = new BinaryWriter(ma)) WriteValue(wa, a);
            using (var wb = new BinaryWriter(mb)) WriteValue(wb, b);
            return ma.ToArray().AsSpan().SequenceEqual(mb.ToArray());
        }
    }

    /// <summary>
    /// A tree whose changes are watched: every setter and removal calls the listeners of that key. The host applies
    /// server values to a client copy with SyncFrom.
    /// </summary>
    public class SyncedTreeAttribute : TreeAttribute
    {
        readonly Dictionary<string, List<Action>> listeners = new Dictionary<string, List<Action>>();

        public void RegisterModifiedListener(string path, Action listener)
        {
            if (!listeners.TryGetValue(path, out var list)) listeners[path] = list = new List<Action>();
            list.Add(listener);
        }

        /// <summary>Calls the listeners of that path; every setter and removal does it too.</summary>
        public void MarkPathDirty(string path)
        {
            if (listeners.TryGetValue(path, out var list)) foreach (var l in list.ToArray()) l();
        }

        protected override void Changed(string key) => MarkPathDirty(key);

        /// <summary>Makes this tree equal to src (values copied), calling the listeners of every key that changed.</summary>
        public void SyncFrom(TreeAttribute src)
        {
            var changed = new List<string>();
            foreach (var key in src.Keys)
            {
                object v = src[key];
                if (values.TryGetValue(key, out var mine) && SameValue(mine, v)) continue;
                values[key] = CloneValue(v);
                changed.Add(key);
            }
            foreach (var key in Keys)
                if (!src.HasAttribute(key)) { values.Remove(key); changed.Add(key); }
            foreach (var key in changed) MarkPathDirty(key);
        }
    }

    /// <summary>A read-only view of a JSON token; indexing a missing key gives a JsonObject wrapping null.</summary>
    public class JsonObject
    {
        public JToken Token;

        public JsonObject(JToken token) { Token = token; }

        public JsonObject this[string key] => new JsonObject((Token as JObject)?.GetValue(key, StringComparison.OrdinalIgnoreCase));
        public bool Exists => Token != null && Token.Type != JTokenType.Null && Token.Type != JTokenType.Undefined;

        /// <summary>Fills the public fields and properties of T (names matched ignoring case); missing gives default(T).</summary>
        public T AsObject<T>() => Exists ? Token.ToObject<T>() : default;

        public string AsString(string defaultValue = null) => Token is JValue v && v.Value != null ? Convert.ToString(v.Value, CultureInfo.InvariantCulture) : defaultValue;

        public float AsFloat(float defaultValue = 0)
        {
            if (Token is not JValue || !Exists) return defaultValue;
            try { return Token.ToObject<float>(); } catch (Exception) { return defaultValue; }
        }
    }
}
