// Stand-in for the drawing program's runtime types (Autodesk.AutoCAD.Runtime), which can't be had
// here: plug-in entry points, command attributes, script data types and overrules.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        UsePickSet = 2,
        Redraw = 4,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        /// <summary>
        /// Only the global name and flags are kept. The public attribute also exposes groupName and
        /// localizedNameId as GroupName and LocalizedNameId.
        /// </summary>
        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags)
        {
            GlobalName = globalName;
            Flags = flags;
        }

        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class LispFunctionAttribute : Attribute
    {
        /// <summary>
        /// localizedNameId is dropped here; the public attribute keeps it as LocalizedNameId.
        /// </summary>
        public LispFunctionAttribute(string globalName, string localizedNameId)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    public enum LispDataType
    {
        Double = 5001,
        Point2d = 5002,
        Int16 = 5003,
        Angle = 5004,
        Text = 5005,
        ObjectId = 5006,
        SelectionSet = 5007,
        Orientation = 5008,
        Point3d = 5009,
        Int32 = 5010,
        ListBegin = 5016,
        ListEnd = 5017,
    }

    public sealed class RXClass
    {
        private RXClass(Type type)
        {
            Type = type;
        }

        internal Type Type { get; }

        public static RXClass GetClass(Type type)
        {
            return new RXClass(type);
        }
    }

    /// <summary>
    /// Added overrules take part in Editor.Regen while Overruling is on.
    /// </summary>
    public abstract class Overrule : IDisposable
    {
        internal static readonly List<KeyValuePair<RXClass, Overrule>> Added = new List<KeyValuePair<RXClass, Overrule>>();
        private ObjectId[] _idFilter;

        public static bool Overruling { get; set; }

        public static void AddOverrule(RXClass targetClass, Overrule overrule, bool addAtHead)
        {
            Added.Insert(addAtHead ? 0 : Added.Count, new KeyValuePair<RXClass, Overrule>(targetClass, overrule));
        }

        public static void RemoveOverrule(RXClass targetClass, Overrule overrule)
        {
            Added.RemoveAll(pair => pair.Value == overrule && pair.Key.Type == targetClass.Type);
        }

        public void SetIdFilter(ObjectId[] ids)
        {
            _idFilter = ids;
        }

        /// <summary>
        /// True when this overrule, added for targetClass, applies to obj.
        /// </summary>
        internal bool Applies(RXClass targetClass, DBObject obj)
        {
            return targetClass.Type.IsInstanceOfType(obj) && (_idFilter == null || _idFilter.Any(id => id.OldIdPtr == obj.ObjectId.OldIdPtr));
        }

        public void Dispose()
        {
        }
    }
}
