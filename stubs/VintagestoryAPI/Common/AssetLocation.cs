// Stand-in of the engine's API (not the engine): asset locations, "domain:path" codes where a code without a
// domain belongs to "game".
using System;

namespace Vintagestory.API.Common
{
    public class AssetLocation : IEquatable<AssetLocation>
    {
        public string Domain { get; set; }
        public string Path { get; set; }

        public AssetLocation(string code)
        {
            int i = code?.IndexOf(':') ?? -1;
            Domain = i > 0 ? code.Substring(0, i) : "game";
            Path = i >= 0 ? code.Substring(i + 1) : code;
        }

        public AssetLocation(string domain, string path)
        {
            Domain = string.IsNullOrEmpty(domain) ? "game" : domain;
            Path = path;
        }

        public override string ToString() => Domain + ":" + Path;
        public bool Equals(AssetLocation other) => other is not null && other.Domain == Domain && other.Path == Path;
        public override bool Equals(object obj) => Equals(obj as AssetLocation);
        public override int GetHashCode() => HashCode.Combine(Domain, Path);
        public static bool operator ==(AssetLocation a, AssetLocation b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(AssetLocation a, AssetLocation b) => !(a == b);
    }
}
