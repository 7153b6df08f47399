// Stand-in for the scanner card's client library: a point or vector in the scanner's frame [mm].
using System;
using System.Globalization;

namespace RAYLASE.SPICE3
{
    public struct Point3D
    {
        public double X;
        public double Y;
        public double Z;

        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Point3D Zero => new(0, 0, 0);

        public double Magnitude => Math.Sqrt(X * X + Y * Y + Z * Z);

        public Point3D Normalize() => this * (1.0 / Magnitude);

        public bool Equals(Point3D other, double tolerance) => (this - other).Magnitude <= tolerance;

        public static Point3D operator +(Point3D a, Point3D b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3D operator -(Point3D a, Point3D b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3D operator -(Point3D a) => new(-a.X, -a.Y, -a.Z);
        public static Point3D operator *(Point3D a, double factor) => new(a.X * factor, a.Y * factor, a.Z * factor);
        public static Point3D operator *(double factor, Point3D a) => a * factor;

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", X, Y, Z);
    }
}
