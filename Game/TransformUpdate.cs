/*
 * Decodes a movement record whose first byte flags which fields follow: each axis as a 16-bit
 * value in hundredths, a 32-bit float, or carried over from the last position, then an optional
 * packed rotation and an optional extra byte. Any flagged field cut short makes the whole read
 * return null.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace Zenmelio.Game;

public static class TransformUpdate
{
    public static (Vector3 Position, bool Flying, bool Walking, double? Yaw, bool Child)?
        Read(ReadOnlySpan<byte> data, Vector3 last)
    {
        if (data.Length < 1)
            return null;

        var at = 1;
        var flags = data[0];
        // Flying and walking depend only on which X and Z encodings are flagged, not on the
        // values.
        var flying = (flags & (X2 | X4)) != 0;
        var walking = (flags & (Z2 | Z4)) != 0;

        if (!Axis(data, ref at, flags, X2, X4, last.X, out var x)
            || !Axis(data, ref at, flags, Y2, Y4, last.Y, out var y)
            || !Axis(data, ref at, flags, Z2, Z4, last.Z, out var z))
            return null;

        double? yaw = null;

        if ((flags & Rotation) != 0)
        {
            if (data.Length < at + 4)
                return null;

            yaw = Yaw(BinaryPrimitives.ReadUInt32LittleEndian(data[at..]));
            at += 4;
        }

        var child = false;

        // A missing extra byte leaves child false rather than failing.
        if ((flags & Extended) != 0 && data.Length > at)
            child = (data[at] & ChildFlag) != 0;

        return (new Vector3(x, y, z), flying, walking, yaw, child);
    }

    private static bool Axis(ReadOnlySpan<byte> data, ref int at, byte flags, byte small, byte full, float last, out float value)
    {
        value = last;

        if ((flags & small) != 0)
        {
            if (data.Length < at + 2)
                return false;

            // Example: a stored 1234 gives 12.34; if both flags are set, the 2-byte form wins.
            value = BinaryPrimitives.ReadInt16LittleEndian(data[at..]) / 100f;
            at += 2;
        }
        else if ((flags & full) != 0)
        {
            if (data.Length < at + 4)
                return false;

            value = BinaryPrimitives.ReadSingleLittleEndian(data[at..]);
            at += 4;
        }

        return true;
    }

    /// <summary>
    /// Unpacks a quaternion stored as three signed 10-bit parts plus a 2-bit index naming the
    /// dropped component, which is rebuilt from unit length, and returns the heading in degrees
    /// between -180 and 180.
    /// </summary>
    public static double Yaw(uint packed)
    {
        double Small(int shift)
        {
            var value = (int)packed >>> shift & 0x3FF;

            // Maps 0..1023 to -512..511, e.g. 1000 becomes -24.
            if (value > 511)
                value -= 1024;

            return value * 0.0013837701807693987;
        }

        var missing = (int)packed >>> 30;
        var i = Small(20);
        var j = Small(10);
        var k = Small(0);
        // Clamped at zero so rounding cannot make the square root NaN.
        var missingPart = Math.Sqrt(Math.Max(0, 1.0 - i * i - j * j - k * k));
        var q = new double[4];
        var n = 0;
        var part = new[] { i, j, k };

        // The stored parts fill the other slots in x, y, z, w order.
        for (var at = 0; at < 4; at++)
            q[at] = at == missing ? missingPart : part[n++];

        var (x, y, z, w) = (q[0], q[1], q[2], q[3]);

        return Math.Atan2(2 * (w * y + x * z), 1 - 2 * (x * x + y * y)) * 180.0 / Math.PI;
    }

    private const byte X2 = 0x01, X4 = 0x02, Y2 = 0x04, Y4 = 0x08,
                       Z2 = 0x10, Z4 = 0x20, Rotation = 0x40, Extended = 0x80;

    private const byte ChildFlag = 0x40;
}
