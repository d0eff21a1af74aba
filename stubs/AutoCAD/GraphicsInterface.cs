// Stand-in for the drawing program's graphics types (Autodesk.AutoCAD.GraphicsInterface and
// Autodesk.AutoCAD.Colors), which can't be had here. Nothing is rendered: a text drawn during a
// regen is printed with its position in the drawing.
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public abstract class Drawable
    {
    }

    public enum FillType
    {
        FillNever = 2,
    }

    public class SubEntityTraits
    {
        public FillType FillType { get; set; }
        public short Color { get; set; }
    }

    public class WorldGeometry
    {
        private readonly Stack<Matrix3d> _transforms = new Stack<Matrix3d>();

        public bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarker)
        {
            return true;
        }

        /// <summary>
        /// Prints the text and where the pushed model transforms place it.
        /// </summary>
        public bool Text(Point3d position, Vector3d normal, Vector3d direction, double height, double width, double oblique, string message)
        {
            if (_transforms.Count > 0) position = position.TransformBy(_transforms.Peek());
            Console.Write(string.Format(CultureInfo.InvariantCulture, "\nText \"{0}\" at {1:0.###},{2:0.###}", message, position.X, position.Y));
            return true;
        }

        public bool PushModelTransform(Matrix3d matrix)
        {
            _transforms.Push(_transforms.Count > 0 ? _transforms.Peek() * matrix : matrix);
            return true;
        }

        public bool PopModelTransform()
        {
            _transforms.Pop();
            return true;
        }
    }

    public class WorldDraw
    {
        public WorldGeometry Geometry { get; } = new WorldGeometry();
        public SubEntityTraits SubEntityTraits { get; } = new SubEntityTraits();
    }

    /// <summary>
    /// Every character is measured TextSize wide and high.
    /// </summary>
    public class TextStyle : IDisposable
    {
        public double TextSize { get; set; }

        public void Dispose()
        {
        }

        public Extents2d ExtentsBox(string text, bool bigFontIsPresent, bool textExtents, WorldDraw worldDraw)
        {
            return new Extents2d(new Point2d(0, 0), new Point2d(text.Length * TextSize, TextSize));
        }
    }

    public abstract class DrawableOverrule : Runtime.Overrule
    {
        /// <summary>
        /// The entity's own drawing, which shows nothing here.
        /// </summary>
        public virtual bool WorldDraw(Drawable drawable, WorldDraw wd)
        {
            return true;
        }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    /// <summary>
    /// The plug-ins import this namespace but use none of its members.
    /// </summary>
    public sealed class Color
    {
    }
}
