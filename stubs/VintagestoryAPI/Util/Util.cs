// Stand-in of the engine's API (not the engine): wildcard matching of asset codes, protobuf serialization helpers and
// array extensions, as the mod calls them.
using System;
using System.IO;
using System.Text.RegularExpressions;
using Vintagestory.API.Common;

namespace Vintagestory.API.Util
{
    public static class WildcardUtil
    {
        /// <summary>Domains must be equal; in the path each '*' stands for any run of characters (also none).</summary>
        public static bool Match(AssetLocation pattern, AssetLocation code)
            => pattern != null && code != null && pattern.Domain == code.Domain && Match(pattern.Path, code.Path);

        public static bool Match(string pattern, string text)
        {
            if (pattern == null || text == null) return false;
            if (!pattern.Contains('*')) return pattern == text;
            return Regex.IsMatch(text, "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.Singleline);
        }
    }

    public static class SerializerUtil
    {
        public static byte[] Serialize<T>(T value)
        {
            using var ms = new MemoryStream();
            ProtoBuf.Serializer.Serialize(ms, value);
            return ms.ToArray();
        }

        public static T Deserialize<T>(byte[] data)
        {
            using var ms = new MemoryStream(data);
            return ProtoBuf.Serializer.Deserialize<T>(ms);
        }
    }

    public static class ArrayExtensions
    {
        /// <summary>A new array: the elements of array (null counts as empty) followed by value.</summary>
        public static T[] Append<T>(this T[] array, T value)
        {
            array ??= Array.Empty<T>();
            var res = new T[array.Length + 1];
            array.CopyTo(res, 0);
            res[array.Length] = value;
            return res;
        }

        /// <summary>A new array: the elements of array followed by those of values (null counts as empty).</summary>
        public static T[] Append<T>(this T[] array, T[] values)
        {
            array ??= Array.Empty<T>();
            values ??= Array.Empty<T>();
            var res = new T[array.Length + values.Length];
            array.CopyTo(res, 0);
            values.CopyTo(res, array.Length);
            return res;
        }
    }
}
