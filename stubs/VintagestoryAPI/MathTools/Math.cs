// Stand-in of the engine's API (not the engine): vectors, block positions, facings, boxes, colours and the math helpers
// the mod calls. Written from the mod's call sites.
using System;
using System.Globalization;

namespace Vintagestory.API.MathTools
{
    public class Vec3d
    {
        public double X, Y, Z;

        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public Vec3d Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
        public Vec3d Add(Vec3d v) => Add(v.X, v.Y, v.Z);
        public Vec3d AddCopy(double x, double y, double z) => new Vec3d(X + x, Y + y, Z + z);
        public Vec3d SubCopy(Vec3d v) => new Vec3d(X - v.X, Y - v.Y, Z - v.Z);
        public Vec3d Mul(double f) { X *= f; Y *= f; Z *= f; return this; }
        public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);

        public Vec3d Normalize()
        {
            double len = Length();
            if (len > 0) { X /= len; Y /= len; Z /= len; }
            return this;
        }

        public double SquareDistanceTo(Vec3d v) => (X - v.X) * (X - v.X) + (Y - v.Y) * (Y - v.Y) + (Z - v.Z) * (Z - v.Z);
        public Vec3d Clone() => new Vec3d(X, Y, Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "x={0}, y={1}, z={2}", X, Y, Z);
    }

    public class Vec3f
    {
        public float X, Y, Z;

        public Vec3f() { }
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public class Vec3i
    {
        public int X, Y, Z;

        public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }
    }

    public class Vec4f
    {
        public float X, Y, Z, W;

        public Vec4f(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    }

    public class BlockPos
    {
        public int X, Y, Z;
        public int dimension;

        public BlockPos(int dim) { dimension = dim; }
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
        public BlockPos(int x, int y, int z, int dim) { X = x; Y = y; Z = z; dimension = dim; }

        public BlockPos Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }
        public BlockPos Copy() => new BlockPos(X, Y, Z, dimension);
        public BlockPos AddCopy(int dx, int dy, int dz) => new BlockPos(X + dx, Y + dy, Z + dz, dimension);
        public BlockPos AddCopy(BlockFacing facing) => AddCopy(facing.Normali.X, facing.Normali.Y, facing.Normali.Z);
        public BlockPos DownCopy() => AddCopy(0, -1, 0);
        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);

        public override bool Equals(object obj) => obj is BlockPos p && p.X == X && p.Y == Y && p.Z == Z && p.dimension == dimension;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
        public override string ToString() => X + ", " + Y + ", " + Z + (dimension != 0 ? " (dim " + dimension + ")" : "");
    }

    /// <summary>The six faces; Index runs NORTH, EAST, SOUTH, WEST, UP, DOWN = 0..5. North is -Z, east +X.</summary>
    public class BlockFacing
    {
        public static readonly BlockFacing NORTH = new BlockFacing(0, "north", 0, 0, -1);
        public static readonly BlockFacing EAST = new BlockFacing(1, "east", 1, 0, 0);
        public static readonly BlockFacing SOUTH = new BlockFacing(2, "south", 0, 0, 1);
        public static readonly BlockFacing WEST = new BlockFacing(3, "west", -1, 0, 0);
        public static readonly BlockFacing UP = new BlockFacing(4, "up", 0, 1, 0);
        public static readonly BlockFacing DOWN = new BlockFacing(5, "down", 0, -1, 0);
        public static readonly BlockFacing[] ALLFACES = { NORTH, EAST, SOUTH, WEST, UP, DOWN };

        public int Index { get; }
        public string Code { get; }
        public Vec3i Normali { get; }
        public Vec3f Normalf { get; }

        BlockFacing(int index, string code, int x, int y, int z)
        {
            Index = index; Code = code; Normali = new Vec3i(x, y, z); Normalf = new Vec3f(x, y, z);
        }

        bool IsHorizontal => Index < 4;
        /// <summary>Clockwise seen from above (north to east); vertical faces return themselves.</summary>
        public BlockFacing GetCW() => IsHorizontal ? ALLFACES[(Index + 1) % 4] : this;

        public static BlockFacing FromCode(string code)
        {
            foreach (var f in ALLFACES) if (string.Equals(f.Code, code, StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }

        public override string ToString() => Code;
    }

    public class Cuboidf
    {
        public float X1, Y1, Z1, X2, Y2, Z2;

        public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }

        public Cuboidd ToDouble() => new Cuboidd(X1, Y1, Z1, X2, Y2, Z2);
    }

    public class Cuboidd
    {
        public double X1, Y1, Z1, X2, Y2, Z2;

        public Cuboidd(double x1, double y1, double z1, double x2, double y2, double z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }

        /// <summary>Moves this box by (x, y, z) and returns it.</summary>
        public Cuboidd Translate(double x, double y, double z) { X1 += x; Y1 += y; Z1 += z; X2 += x; Y2 += y; Z2 += z; return this; }

        /// <summary>Distance from the point to the nearest point of the box; 0 inside or on it.</summary>
        public double ShortestDistanceFrom(double x, double y, double z)
        {
            double dx = Math.Max(0, Math.Max(X1 - x, x - X2)), dy = Math.Max(0, Math.Max(Y1 - y, y - Y2)), dz = Math.Max(0, Math.Max(Z1 - z, z - Z2));
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public static class GameMath
    {
        public const float PI = (float)Math.PI;
        public const float TWOPI = (float)(2 * Math.PI);
        public const float DEG2RAD = (float)(Math.PI / 180);
        public const float RAD2DEG = (float)(180 / Math.PI);

        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;

        /// <summary>Remainder in [0, n) for a positive n, also for negative k.</summary>
        public static float Mod(float k, float n) { float r = k % n; if (r < 0) r += n; return r >= n ? 0 : r; }
        public static double Mod(double k, double n) { double r = k % n; if (r < 0) r += n; return r >= n ? 0 : r; }

        /// <summary>Signed shortest turn from angle a to angle b, in [-PI, PI).</summary>
        public static float AngleRadDistance(float a, float b) => Mod(b - a + PI, TWOPI) - PI;
    }

    /// <summary>Colours are packed as ints: alpha in bits 24-31, red 16-23, green 8-15, blue 0-7.</summary>
    public static class ColorUtil
    {
        public static int ToRgba(int a, int r, int g, int b) => (a & 255) << 24 | (r & 255) << 16 | (g & 255) << 8 | (b & 255);
        public static int ColorFromRgba(int r, int g, int b, int a) => ToRgba(a, r, g, b);
        public static int ColorR(int color) => (color >> 16) & 255;
        public static int ColorG(int color) => (color >> 8) & 255;
        public static int ColorB(int color) => color & 255;
    }

    /// <summary>A 4x4 matrix stored column-major in Values; starts as the identity.</summary>
    public class Matrixf
    {
        public float[] Values = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public Matrixf Identity()
        {
            for (int i = 0; i < 16; i++) Values[i] = i % 5 == 0 ? 1 : 0;
            return this;
        }

        /// <summary>Multiplies this matrix by a translation on the right.</summary>
        public Matrixf Translate(double x, double y, double z)
        {
            for (int i = 0; i < 4; i++) Values[12 + i] += Values[i] * (float)x + Values[4 + i] * (float)y + Values[8 + i] * (float)z;
            return this;
        }
    }

    /// <summary>
    /// Only LINEAR is declared in this stub, while the engine's EnumTransformFunction also holds
    /// other curves.
    /// </summary>
    public enum EnumTransformFunction { LINEAR }

    /// <summary>How a particle value changes over its life: LINEAR adds Factor per unit of life.</summary>
    public class EvolvingNatFloat
    {
        public EnumTransformFunction Transform;
        public float Factor;

        public static EvolvingNatFloat create(EnumTransformFunction transform, float factor) => new EvolvingNatFloat { Transform = transform, Factor = factor };
    }
}
