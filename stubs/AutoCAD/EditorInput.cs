// Stand-in for the drawing program's command line (Autodesk.AutoCAD.EditorInput), which can't be
// had here. Messages go to standard output; every prompt writes its message and reads one line of
// standard input, echoing it when input is redirected, so that a run reads as a transcript. A line
// "*Cancel*", or the end of input, cancels the prompt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// Each prompt is answered from one typed line, so a jig takes one sample and a selection is a
    /// line of typed handles; options and filters count only as far as the code below reads them.
    /// </summary>
    public enum PromptStatus
    {
        None = 5000,
        OK = 5100,
        Error = -5001,
        Cancel = -5002,
        Keyword = -5005,
    }

    public enum SamplerStatus
    {
        OK = 0,
        NoChange = 1,
    }

    [Flags]
    public enum UserInputControls
    {
        NoZeroResponseAccepted = 2,
        NoNegativeResponseAccepted = 4,
        Accept3dCoordinates = 128,
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult = "")
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, string keyword = "", Point3d value = new Point3d()) : base(status, keyword)
        {
            Value = value;
        }

        public Point3d Value { get; }
    }

    public class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, int value = 0) : base(status)
        {
            Value = value;
        }

        public int Value { get; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value = 0) : base(status)
        {
            Value = value;
        }

        public double Value { get; }
    }

    public class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value = null) : base(status)
        {
            Value = value;
        }

        public SelectionSet Value { get; }
    }

    public class KeywordCollection : List<string>
    {
    }

    /// <summary>
    /// Keywords are given by their global names. The displayed message gets them appended as
    /// [A/B/C] when it holds no list of its own.
    /// </summary>
    public abstract class PromptOptions
    {
        protected PromptOptions(string message)
        {
            Message = message;
        }

        internal string Message { get; private set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();

        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            Keywords.Clear();
            Keywords.AddRange(globalKeywords.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries));
        }

        internal string Display
        {
            get
            {
                if (Keywords.Count == 0 || Message.Contains("[")) return Message;
                return Message.TrimEnd(' ', ':') + " [" + string.Join("/", Keywords) + "]: ";
            }
        }

        /// <summary>
        /// The keyword whose full name, or else whose capital letters, the input is, in any case.
        /// </summary>
        internal string Match(string input)
        {
            return Keywords.FirstOrDefault(k => string.Equals(k, input, StringComparison.OrdinalIgnoreCase))
                   ?? Keywords.FirstOrDefault(k => string.Equals(new string(k.Where(char.IsUpper).ToArray()), input, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message)
        {
        }

        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords)
        {
            SetMessageAndKeywords(messageAndKeywords, globalKeywords);
        }
    }

    public class PromptDoubleOptions : PromptOptions
    {
        public PromptDoubleOptions(string message) : base(message)
        {
        }

        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
    }

    public class JigPromptPointOptions : PromptOptions
    {
        public JigPromptPointOptions() : base("")
        {
        }

        /// <summary>
        /// Never read, so the point prompt ignores these controls, which AutoCAD applies to the
        /// input.
        /// </summary>
        public UserInputControls UserInputControls { get; set; }
    }

    public class SelectionFilter
    {
        public SelectionFilter(TypedValue[] value)
        {
            Values = value;
        }

        internal TypedValue[] Values { get; }
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId id)
        {
            ObjectId = id;
        }

        public ObjectId ObjectId { get; }
    }

    public class SelectionSet : List<SelectedObject>, IDisposable
    {
        internal SelectionSet(IEnumerable<ObjectId> ids) : base(ids.Select(id => new SelectedObject(id)))
        {
        }

        public ObjectId[] GetObjectIds()
        {
            return this.Select(s => s.ObjectId).ToArray();
        }

        public void Dispose()
        {
        }
    }

    public class JigPrompts
    {
        private readonly Editor _editor;

        internal JigPrompts(Editor editor)
        {
            _editor = editor;
        }

        internal PromptResult Result { get; private set; }

        /// <summary>
        /// Reads a point x,y[,z] or a keyword, asking again on anything else.
        /// </summary>
        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            PromptPointResult result;
            do
            {
                string input = _editor.Read(options.Display);
                string keyword = input == null ? null : options.Match(input);
                double[] xyz = input == null ? null : Editor.Numbers(input.Split(','));
                if (input == null)
                    result = new PromptPointResult(PromptStatus.Cancel);
                else if (keyword != null)
                    result = new PromptPointResult(PromptStatus.Keyword, keyword);
                else if (xyz != null && (xyz.Length == 2 || xyz.Length == 3))
                    result = new PromptPointResult(PromptStatus.OK, "", new Point3d(xyz[0], xyz[1], xyz.Length == 3 ? xyz[2] : 0));
                else
                {
                    _editor.WriteMessage("\nPoint or option keyword required.");
                    result = null;
                }
            } while (result == null);
            return (PromptPointResult) (Result = result);
        }
    }

    public abstract class Jig
    {
        protected abstract SamplerStatus Sampler(JigPrompts prompts);
        protected abstract bool Update();

        /// <summary>
        /// One sample: the input read, then the entity updated to it.
        /// </summary>
        internal PromptResult Drag(Editor editor)
        {
            JigPrompts prompts = new JigPrompts(editor);
            // One sample only, where AutoCAD keeps calling Sampler and Update as the cursor moves
            // until a point or keyword is entered.
            if (Sampler(prompts) == SamplerStatus.OK) Update();
            return prompts.Result;
        }
    }

    public abstract class EntityJig : Jig
    {
        protected EntityJig(Entity entity)
        {
            Entity = entity;
        }

        protected Entity Entity { get; }
    }

    public class Editor
    {
        private readonly Database _database;
        private ObjectId[] _implied = new ObjectId[0];

        internal Editor(Database database)
        {
            _database = database;
        }

        public Matrix3d CurrentUserCoordinateSystem
        {
            // Always the identity matrix, where AutoCAD gives the user coordinate system currently
            // in force.
            get { return Matrix3d.Identity; }
        }

        public void WriteMessage(string message)
        {
            Console.Write(message);
        }

        /// <summary>
        /// Writes the prompt and reads a line; null when the prompt is cancelled.
        /// </summary>
        internal string Read(string prompt)
        {
            Console.Write(prompt.EndsWith(" ") ? prompt : prompt + " ");
            string line = Console.ReadLine();
            if (line != null && Console.IsInputRedirected) Console.Write(line);
            return line == null || line.Trim() == "*Cancel*" ? null : line.Trim();
        }

        /// <summary>
        /// The numbers in parts, or null when one is no number.
        /// </summary>
        internal static double[] Numbers(string[] parts)
        {
            double[] values = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return null;
            return values;
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            string input = Read(options.Display);
            if (input == null) return new PromptResult(PromptStatus.Cancel);
            if (input == "") return new PromptResult(PromptStatus.None);
            string keyword = options.Match(input);
            if (keyword != null) return new PromptResult(PromptStatus.OK, keyword);
            WriteMessage("\nInvalid option keyword.");
            // Returns Error after an unknown keyword, where AutoCAD reports it and asks again.
            return new PromptResult(PromptStatus.Error);
        }

        public PromptResult GetString(string message)
        {
            // Takes the whole line, spaces included, where AutoCAD's GetString ends the input at a
            // space by default.
            string input = Read(message);
            return input == null ? new PromptResult(PromptStatus.Cancel) : new PromptResult(PromptStatus.OK, input);
        }

        /// <summary>
        /// Asks again until the input is an integer.
        /// </summary>
        public PromptIntegerResult GetInteger(string message)
        {
            while (true)
            {
                string input = Read(message);
                if (input == null) return new PromptIntegerResult(PromptStatus.Cancel);
                int value;
                if (int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return new PromptIntegerResult(PromptStatus.OK, value);
                WriteMessage("\nRequires an integer value.");
            }
        }

        /// <summary>
        /// Asks again until the input is a number that the options allow.
        /// </summary>
        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            while (true)
            {
                string input = Read(options.Display);
                if (input == null) return new PromptDoubleResult(PromptStatus.Cancel);
                double[] value = Numbers(new[] {input});
                if (value == null)
                    WriteMessage("\nRequires numeric value.");
                else if ((value[0] < 0 && !options.AllowNegative) || (value[0] == 0 && !options.AllowZero))
                    WriteMessage("\nValue must be positive and nonzero.");
                else
                    return new PromptDoubleResult(PromptStatus.OK, value[0]);
            }
        }

        /// <summary>
        /// Reads a line of handles. The filter's DXF group 0, when it has one, keeps only entities
        /// of that type; nothing left is an error.
        /// </summary>
        public PromptSelectionResult GetSelection(SelectionFilter filter)
        {
            string input = Read("\nSelect objects:");
            if (input == null) return new PromptSelectionResult(PromptStatus.Cancel);
            // Only DXF group 0 of the filter is used; AutoCAD applies every group in the filter.
            string type = filter.Values.Where(v => v.TypeCode == (int) DxfCode.Start).Select(v => v.Value.ToString()).FirstOrDefault();
            List<ObjectId> ids = new List<ObjectId>();
            foreach (string word in input.Split(new[] {' ', ','}, StringSplitOptions.RemoveEmptyEntries))
            {
                long handle;
                if (!long.TryParse(word, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out handle)) continue;
                Entity entity = _database.ModelSpace.Entities.FirstOrDefault(e => e.ObjectId.OldIdPtr.ToInt64() == handle && !e.IsErased);
                if (entity != null && (type == null || string.Equals(entity.DxfName, type, StringComparison.OrdinalIgnoreCase)))
                    ids.Add(entity.ObjectId);
            }
            WriteMessage("\n" + ids.Count + " found");
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        /// <summary>
        /// The pickfirst set, which the host sets.
        /// </summary>
        public PromptSelectionResult SelectImplied()
        {
            return _implied.Length == 0 ? new PromptSelectionResult(PromptStatus.Error) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(_implied));
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            _implied = selectedObjects;
        }

        public PromptResult Drag(Jig jig)
        {
            return jig.Drag(this);
        }

        /// <summary>
        /// Draws every model-space entity that is not erased through each added overrule that
        /// applies to it, while Overruling is on.
        /// </summary>
        public void Regen()
        {
            foreach (Entity entity in _database.ModelSpace.Entities.Where(e => !e.IsErased).ToList())
                foreach (KeyValuePair<RXClass, Overrule> pair in Overrule.Added.ToList())
                    if (Overrule.Overruling && pair.Value is DrawableOverrule && pair.Value.Applies(pair.Key, entity))
                        ((DrawableOverrule) pair.Value).WorldDraw(entity, new WorldDraw());
        }
    }
}
