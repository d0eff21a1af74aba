// Stand-in for the drawing program's geometry types (Autodesk.AutoCAD.Geometry), which can't be
// had here: only the members that the plug-ins and stubs/AlxdGrid call, doing the real math.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public struct Vector3d
    {
        public static readonly Vector3d XAxis = new Vector3d(1, 0, 0);

        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Vector3d GetAsVector()
        {
            return new Vector3d(X, Y, Z);
        }

        public Point3d TransformBy(Matrix3d matrix)
        {
            return new Point3d(matrix.Row(0, X, Y, Z), matrix.Row(1, X, Y, Z), matrix.Row(2, X, Y, Z));
        }

        public static Point3d operator +(Point3d point, Vector3d vector)
        {
            return new Point3d(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);
        }

        public static bool operator ==(Point3d a, Point3d b)
        {
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        }

        public static bool operator !=(Point3d a, Point3d b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Point3d && (Point3d) obj == this;
        }

        public override int GetHashCode()
        {
            return X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
        }
    }

    /// <summary>
    /// A 4x4 matrix in rows; the default value is the identity.
    /// </summary>
    public struct Matrix3d
    {
        private readonly double[] _cells;

        private Matrix3d(double[] cells)
        {
            _cells = cells;
        }

        public static Matrix3d Identity
        {
            get { return new Matrix3d(); }
        }

        public static Matrix3d Displacement(Vector3d vector)
        {
            return new Matrix3d(new double[] {1, 0, 0, vector.X, 0, 1, 0, vector.Y, 0, 0, 1, vector.Z, 0, 0, 0, 1});
        }

        private double At(int row, int column)
        {
            return _cells == null ? (row == column ? 1 : 0) : _cells[row * 4 + column];
        }

        internal double Row(int row, double x, double y, double z)
        {
            return At(row, 0) * x + At(row, 1) * y + At(row, 2) * z + At(row, 3);
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] cells = new double[16];
            for (int i = 0; i < 16; i++)
                for (int k = 0; k < 4; k++)
                    cells[i] += a.At(i / 4, k) * b.At(k, i % 4);
            return new Matrix3d(cells);
        }

        /// <summary>
        /// Gauss-Jordan elimination with partial pivoting.
        /// </summary>
        public Matrix3d Inverse()
        {
            double[] a = new double[16], inverse = new double[16];
            for (int i = 0; i < 16; i++)
            {
                a[i] = At(i / 4, i % 4);
                inverse[i] = i / 4 == i % 4 ? 1 : 0;
            }
            for (int c = 0; c < 4; c++)
            {
                int pivot = c;
                for (int r = c + 1; r < 4; r++)
                    if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[pivot * 4 + c])) pivot = r;
                for (int k = 0; k < 4; k++)
                {
                    double t = a[c * 4 + k]; a[c * 4 + k] = a[pivot * 4 + k]; a[pivot * 4 + k] = t;
                    t = inverse[c * 4 + k]; inverse[c * 4 + k] = inverse[pivot * 4 + k]; inverse[pivot * 4 + k] = t;
                }
                double d = a[c * 4 + c];
                for (int k = 0; k < 4; k++)
                {
                    a[c * 4 + k] /= d;
                    inverse[c * 4 + k] /= d;
                }
                for (int r = 0; r < 4; r++)
                {
                    double f = a[r * 4 + c];
                    if (r == c || f == 0) continue;
                    for (int k = 0; k < 4; k++)
                    {
                        a[r * 4 + k] -= f * a[c * 4 + k];
                        inverse[r * 4 + k] -= f * inverse[c * 4 + k];
                    }
                }
            }
            return new Matrix3d(inverse);
        }
    }

    public struct Extents2d
    {
        public Extents2d(Point2d min, Point2d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }

        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }

        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }

        internal Extents3d Add(Extents3d other)
        {
            return new Extents3d(
                new Point3d(Math.Min(MinPoint.X, other.MinPoint.X), Math.Min(MinPoint.Y, other.MinPoint.Y), Math.Min(MinPoint.Z, other.MinPoint.Z)),
                new Point3d(Math.Max(MaxPoint.X, other.MaxPoint.X), Math.Max(MaxPoint.Y, other.MaxPoint.Y), Math.Max(MaxPoint.Z, other.MaxPoint.Z)));
        }
    }

    /// <summary>
    /// A plain List&lt;Point3d&gt; here; the public Point3dCollection is a disposable wrapper class
    /// implementing IList, not a generic List.
    /// </summary>
    public class Point3dCollection : List<Point3d>
    {
    }
}
