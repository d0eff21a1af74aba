// Stand-in for the COM grid engine, a whole product that can't be had here: a plain sheet of
// columns and rows with a style and cell selections, drawn as lines into its block definition and
// stored in the extended data of its block reference. It has no formulas and no window: what the
// drawing shows is printed on the command line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using static AlxdGrid.Registration;

namespace AlxdGrid
{
    internal static class Drawing
    {
        internal static Document Document
        {
            get { return Application.DocumentManager.MdiActiveDocument; }
        }

        internal static void Write(string message)
        {
            Document.Editor.WriteMessage(message);
        }

        internal static ObjectId Id(long id)
        {
            return new ObjectId(new IntPtr(id));
        }

        /// <summary>
        /// The stored sheet of a table's block reference, or null when id names none.
        /// </summary>
        internal static string Stored(long id, out ObjectId blockDefinition)
        {
            blockDefinition = new ObjectId();
            if (!Id(id).IsValid) return null;
            using (Transaction tr = Document.TransactionManager.StartTransaction())
            {
                BlockReference reference = tr.GetObject(Id(id), OpenMode.ForRead) as BlockReference;
                if (reference == null || reference.XData == null) return null;
                blockDefinition = reference.BlockTableRecord;
                return reference.XData.AsArray()[1].Value as string;
            }
        }
    }

    internal class GridApplication : AlxdApplication
    {
        private readonly SheetEditor _editor = new SheetEditor();

        public AlxdEditor AlxdEditor
        {
            get { return Wrap<AlxdEditor>(_editor); }
        }

        public AlxdStyleManager AlxdStyleManager
        {
            get { return Wrap<AlxdStyleManager>(new StyleManager()); }
        }

        public AlxdStyleEditor AlxdStyleEditor
        {
            get { return Wrap<AlxdStyleEditor>(new StyleEditor()); }
        }

        public AlxdSpreadSheetStyle CreateAlxdSpreadSheetStyle()
        {
            return Wrap<AlxdSpreadSheetStyle>(new SheetStyle());
        }

        public bool IsATableBlockReference(long id)
        {
            ObjectId blockDefinition;
            return Drawing.Stored(id, out blockDefinition) != null;
        }

        public void Quit()
        {
            _editor.Sheets.List.Clear();
        }
    }

    internal class SheetEditor : AlxdEditor
    {
        internal readonly SpreadSheets Sheets = new SpreadSheets();

        public AlxdSpreadSheets AlxdSpreadSheets
        {
            get { return Wrap<AlxdSpreadSheets>(Sheets); }
        }

        public void Open()
        {
            Drawing.Write("\nTable editor opened on " + Sheets.List[Sheets.Active].Title + ".");
        }

        public void Close()
        {
            Drawing.Write("\nTable editor closed.");
        }
    }

    internal class SpreadSheets : AlxdSpreadSheets
    {
        internal readonly List<SpreadSheet> List = new List<SpreadSheet>();

        public int Active { get; set; }

        public int Count
        {
            get { return List.Count; }
        }

        public AlxdSpreadSheet this[int index]
        {
            get { return Wrap<AlxdSpreadSheet>(List[index]); }
        }

        public int Add()
        {
            List.Add(new SpreadSheet());
            return List.Count - 1;
        }

        public void Delete(int index)
        {
            List.RemoveAt(index);
        }

        /// <summary>
        /// True when the table of that block reference is already open here.
        /// </summary>
        public bool HasByRef(long id)
        {
            return List.Exists(sheet => sheet.BlockReferenceID == id);
        }
    }

    internal class SpreadSheet : AlxdSpreadSheet
    {
        private const int ColumnWidthSlot = 0x20, RowHeightSlot = 0x21;
        private readonly SheetStyle _style = new SheetStyle();
        private readonly Bands _columns, _rows;
        private readonly Selections _selections;

        /// <summary>
        /// A new sheet has the Standard style and three columns and rows.
        /// </summary>
        internal SpreadSheet()
        {
            _style.LoadFrom("Standard");
            _columns = new Bands(() => _style.Justify == AlxdJustify.TopRight || _style.Justify == AlxdJustify.BottomRight ? -_columns.Length : 0, 1);
            _rows = new Bands(() => _style.Justify == AlxdJustify.BottomLeft || _style.Justify == AlxdJustify.BottomRight ? _rows.Length : 0, -1);
            _selections = new Selections(this);
            AddColumns(3);
            AddRows(3);
        }

        public long BlockReferenceID { get; set; }
        public long BlockDefinitionID { get; private set; }

        public int BlockReferenceID32
        {
            get { return (int) BlockReferenceID; }
            set { BlockReferenceID = value; }
        }

        public int BlockDefinitionID32
        {
            get { return (int) BlockDefinitionID; }
        }

        public AlxdSpreadSheetStyle AlxdSpreadSheetStyle
        {
            get { return Wrap<AlxdSpreadSheetStyle>(_style); }
        }

        public AlxdSpreadSheetSelections AlxdSpreadSheetSelections
        {
            get { return Wrap<AlxdSpreadSheetSelections>(_selections); }
        }

        public AlxdColumns AlxdColumns
        {
            get { return Wrap<AlxdColumns>(_columns); }
        }

        public AlxdRows AlxdRows
        {
            get { return Wrap<AlxdRows>(_rows); }
        }

        internal string Title
        {
            get { return BlockReferenceID == 0 ? "Table" : "Table [" + Drawing.Id(BlockReferenceID).Handle + "]"; }
        }

        public void CreateBlockDefinition()
        {
            using (Transaction tr = Drawing.Document.TransactionManager.StartTransaction())
            {
                BlockTable table = (BlockTable) tr.GetObject(Drawing.Document.Database.BlockTableId, OpenMode.ForWrite);
                BlockTableRecord block = new BlockTableRecord();
                BlockDefinitionID = table.Add(block).OldIdPtr.ToInt64();
                tr.AddNewlyCreatedDBObject(block, true);
                tr.Commit();
            }
        }

        /// <summary>
        /// Replaces the block's entities with the grid's lines and prints what it now shows.
        /// </summary>
        public void RedrawBlockDefinition()
        {
            using (Transaction tr = Drawing.Document.TransactionManager.StartTransaction())
            {
                BlockTableRecord block = (BlockTableRecord) tr.GetObject(Drawing.Id(BlockDefinitionID), OpenMode.ForWrite);
                foreach (ObjectId id in block)
                    tr.GetObject(id, OpenMode.ForWrite).Erase();
                double left = _columns.Origin(), top = _rows.Origin();
                foreach (double x in _columns.Edges())
                    Append(tr, block, new Line(new Point3d(x, top, 0), new Point3d(x, top - _rows.Length, 0)));
                foreach (double y in _rows.Edges())
                    Append(tr, block, new Line(new Point3d(left, y, 0), new Point3d(left + _columns.Length, y, 0)));
                tr.Commit();
            }
            Drawing.Write("\n" + Title + ": " + _columns.List.Count + " x " + _rows.List.Count + ", " + string.Join(" ", _style.Lines()));
        }

        private static void Append(Transaction tr, BlockTableRecord block, Line line)
        {
            block.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
        }

        public void RedrawBlockDefinitionFull()
        {
            RedrawBlockDefinition();
        }

        public void WriteToDictionary()
        {
            using (Transaction tr = Drawing.Document.TransactionManager.StartTransaction())
            {
                BlockReference reference = (BlockReference) tr.GetObject(Drawing.Id(BlockReferenceID), OpenMode.ForWrite);
                string text = "Columns=" + string.Join(",", _columns.List.Select(b => b.Size.ToString(CultureInfo.InvariantCulture)))
                              + "\nRows=" + string.Join(",", _rows.List.Select(b => b.Size.ToString(CultureInfo.InvariantCulture)))
                              + "\n" + string.Join("\n", _style.Lines());
                // Extended data: the application's name (group 1001), then its text (group 1000).
                reference.XData = new ResultBuffer(new TypedValue(1001, "ALXDGRID"), new TypedValue(1000, text));
                tr.Commit();
            }
        }

        public void ReadFromDictionary()
        {
            ObjectId blockDefinition;
            foreach (string line in Drawing.Stored(BlockReferenceID, out blockDefinition).Split('\n'))
            {
                string[] parts = line.Split('=');
                if (parts[0] == "Columns" || parts[0] == "Rows")
                {
                    Bands bands = parts[0] == "Columns" ? _columns : _rows;
                    bands.List.Clear();
                    foreach (string size in parts[1].Split(','))
                        bands.Insert(bands.List.Count, 1, double.Parse(size, CultureInfo.InvariantCulture));
                }
                else _style.Set(line);
            }
            BlockDefinitionID = blockDefinition.OldIdPtr.ToInt64();
        }

        /// <summary>
        /// There are no formulas, so there is nothing to compute: the caller just redraws.
        /// </summary>
        public bool Recalculate()
        {
            return true;
        }

        public void AddColumns(int count)
        {
            _columns.Insert(_columns.List.Count, count, Convert.ToDouble(_style[ColumnWidthSlot]));
        }

        public void AddRows(int count)
        {
            _rows.Insert(_rows.List.Count, count, Convert.ToDouble(_style[RowHeightSlot]));
        }

        public void InsertColumns()
        {
            _columns.Insert(Math.Min(_selections.Live.Left, _columns.List.Count), 1, Convert.ToDouble(_style[ColumnWidthSlot]));
        }

        public void InsertRows()
        {
            _rows.Insert(Math.Min(_selections.Live.Top, _rows.List.Count), 1, Convert.ToDouble(_style[RowHeightSlot]));
        }

        public void DeleteColumns()
        {
            _columns.Delete(_selections.Live.Left, _selections.Live.Right);
        }

        public void DeleteRows()
        {
            _rows.Delete(_selections.Live.Top, _selections.Live.Bottom);
        }

        /// <summary>
        /// The stand-in has no view, so the pixel is taken as a point of the block definition.
        /// The place is 3 over the cells and 8 elsewhere.
        /// </summary>
        public void CellFromDrawingPoint(int x, int y, out int place, out int column, out int row)
        {
            place = CellAt(x, y, out column, out row) ? 3 : 8;
        }

        internal bool CellAt(double x, double y, out int column, out int row)
        {
            column = _columns.IndexAt(x);
            row = _rows.IndexAt(y);
            return column >= 0 && row >= 0;
        }
    }

    internal class Band : AlxdColumn, AlxdRow
    {
        private readonly Bands _owner;

        internal Band(Bands owner, double size)
        {
            _owner = owner;
            Size = size;
        }

        internal double Size { get; }

        public double DrawingSize
        {
            get { return Size; }
        }

        /// <summary>
        /// A column's left X, or a row's top Y, in the block definition.
        /// </summary>
        public double Coord
        {
            get { return _owner.Origin() + _owner.Direction * _owner.List.TakeWhile(b => b != this).Sum(b => b.Size); }
        }
    }

    /// <summary>
    /// The columns, which run right from their origin, or the rows, which run down from theirs.
    /// </summary>
    internal class Bands : AlxdColumns, AlxdRows
    {
        internal readonly List<Band> List = new List<Band>();
        internal readonly Func<double> Origin;
        internal readonly int Direction;

        internal Bands(Func<double> origin, int direction)
        {
            Origin = origin;
            Direction = direction;
        }

        public int Count
        {
            get { return List.Count; }
        }

        AlxdColumn AlxdColumns.this[int index]
        {
            get { return Wrap<AlxdColumn>(List[index]); }
        }

        AlxdRow AlxdRows.this[int index]
        {
            get { return Wrap<AlxdRow>(List[index]); }
        }

        internal double Length
        {
            get { return List.Sum(b => b.Size); }
        }

        /// <summary>
        /// Where the lines between the bands, and at both ends, go.
        /// </summary>
        internal IEnumerable<double> Edges()
        {
            double edge = Origin();
            yield return edge;
            foreach (Band band in List)
                yield return edge += Direction * band.Size;
        }

        internal void Insert(int index, int count, double size)
        {
            for (int i = 0; i < count; i++)
                List.Insert(index, new Band(this, size));
        }

        internal void Delete(int first, int last)
        {
            if (first < List.Count) List.RemoveRange(first, Math.Min(last, List.Count - 1) - first + 1);
        }

        /// <summary>
        /// The band that the coordinate falls in, or -1.
        /// </summary>
        internal int IndexAt(double coord)
        {
            double distance = (coord - Origin()) * Direction;
            for (int i = 0; i < List.Count; i++)
            {
                if (distance >= 0 && distance < List[i].Size) return i;
                distance -= List[i].Size;
            }
            return -1;
        }
    }

    internal class SheetStyle : AlxdSpreadSheetStyle
    {
        private readonly SortedDictionary<int, object> _slots = new SortedDictionary<int, object>();

        public AlxdJustify Justify { get; set; }

        public object this[int slot]
        {
            get
            {
                object value;
                return _slots.TryGetValue(slot, out value) ? value : null;
            }
            set { _slots[slot] = value; }
        }

        public void CopyFrom(AlxdSpreadSheetStyle source)
        {
            SheetStyle style = Unwrap<SheetStyle>(source);
            Justify = style.Justify;
            _slots.Clear();
            foreach (KeyValuePair<int, object> slot in style._slots)
                _slots[slot.Key] = slot.Value;
        }

        /// <summary>
        /// Reads the named style's file; false when there is none.
        /// </summary>
        public bool LoadFrom(string name)
        {
            string path = Path.Combine(StyleManager.Folder, name + ".style");
            if (name == "" || !File.Exists(path)) return false;
            foreach (string line in File.ReadAllLines(path))
                Set(line);
            return true;
        }

        /// <summary>
        /// Takes a line Justify=NAME or 0xSLOT=VALUE, where a value that is a number is kept as
        /// a double; false for any other line.
        /// </summary>
        internal bool Set(string line)
        {
            string[] parts = line.Split(new[] {'='}, 2);
            AlxdJustify justify;
            int slot;
            double number;
            if (parts.Length != 2) return false;
            if (parts[0] == "Justify" && Enum.TryParse(parts[1], out justify))
                Justify = justify;
            else if (parts[0].StartsWith("0x") && int.TryParse(parts[0].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out slot))
                _slots[slot] = double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? (object) number : parts[1];
            else
                return false;
            return true;
        }

        internal IEnumerable<string> Lines()
        {
            return new[] {"Justify=" + Justify}.Concat(_slots.Select(s => "0x" + s.Key.ToString("X2") + "=" + Convert.ToString(s.Value, CultureInfo.InvariantCulture)));
        }
    }

    internal class Selections : AlxdSpreadSheetSelections
    {
        private readonly SpreadSheet _sheet;
        private readonly List<Selection> _list = new List<Selection>();
        private Selection _current, _last;

        internal Selections(SpreadSheet sheet)
        {
            _sheet = sheet;
            _list.Add(_current = _last = new Selection(sheet));
        }

        /// <summary>
        /// The last selection of the list, which the mouse changes.
        /// </summary>
        internal Selection Live
        {
            get { return _list[_list.Count - 1]; }
        }

        public int Count
        {
            get { return _list.Count; }
        }

        public AlxdSpreadSheetSelection this[int index]
        {
            get { return Wrap<AlxdSpreadSheetSelection>(_list[index]); }
        }

        public AlxdSpreadSheetSelection CurrentCell
        {
            get { return Wrap<AlxdSpreadSheetSelection>(_current); }
            set { _current = Unwrap<Selection>(value); }
        }

        public AlxdSpreadSheetSelection LastSelectedCell
        {
            get { return Wrap<AlxdSpreadSheetSelection>(_last); }
            set { _last = Unwrap<Selection>(value); }
        }

        public AlxdSpreadSheetSelection CreateAlxdSpreadSheetSelection()
        {
            return Wrap<AlxdSpreadSheetSelection>(new Selection(_sheet));
        }

        public void Add()
        {
            _list.Add(new Selection(_sheet));
        }

        public void ClearToOne()
        {
            _list.RemoveRange(1, _list.Count - 1);
        }

        public void Redraw()
        {
            Drawing.Write("\nSelected " + string.Join(", ", _list.Select(s => s.Name)));
        }
    }

    internal class Selection : AlxdSpreadSheetSelection
    {
        private readonly SpreadSheet _sheet;
        private int _column, _row;

        internal Selection(SpreadSheet sheet)
        {
            _sheet = sheet;
        }

        public AlxdSelectionType SelectionType { get; set; }
        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Right { get; private set; }
        public int Bottom { get; private set; }

        /// <summary>
        /// The range as cell names, such as B2:C3.
        /// </summary>
        internal string Name
        {
            get { return Cell(Left, Top) + (Left == Right && Top == Bottom ? "" : ":" + Cell(Right, Bottom)); }
        }

        private static string Cell(int column, int row)
        {
            string letters = "";
            for (int n = column + 1; n > 0; n = (n - 1) / 26)
                letters = (char) ('A' + (n - 1) % 26) + letters;
            return letters + (row + 1);
        }

        public void SetSelectionRect(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public void SetSelectionCell(int column, int row)
        {
            _column = column;
            _row = row;
        }

        public void CopyFrom(AlxdSpreadSheetSelection source)
        {
            Selection selection = Unwrap<Selection>(source);
            SelectionType = selection.SelectionType;
            SetSelectionRect(selection.Left, selection.Top, selection.Right, selection.Bottom);
            SetSelectionCell(selection._column, selection._row);
        }

        public bool Equal(AlxdSpreadSheetSelection other)
        {
            Selection selection = Unwrap<Selection>(other);
            return SelectionType == selection.SelectionType && Name == selection.Name && _column == selection._column && _row == selection._row;
        }

        /// <summary>
        /// Puts the corners in order: left above right, top above bottom.
        /// </summary>
        public void Update()
        {
            SetSelectionRect(Math.Min(Left, Right), Math.Min(Top, Bottom), Math.Max(Left, Right), Math.Max(Top, Bottom));
        }

        /// <summary>
        /// Selects the cell at that point of the block definition; a point off the cells changes
        /// nothing.
        /// </summary>
        public void MakeFromDrawingPoint(double x, double y)
        {
            int column, row;
            if (!_sheet.CellAt(x, y, out column, out row)) return;
            SetSelectionRect(column, row, column, row);
            SetSelectionCell(column, row);
        }
    }

    internal class StyleManager : AlxdStyleManager
    {
        /// <summary>
        /// The named styles: files NAME.style beside the engine.
        /// </summary>
        internal static string Folder
        {
            get { return Path.Combine(Path.GetDirectoryName(new Uri(typeof(StyleManager).Assembly.CodeBase).LocalPath), "styles"); }
        }

        private static string Names
        {
            get { return string.Join(", ", Directory.GetFiles(Folder, "*.style").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n)); }
        }

        public void Show()
        {
            Drawing.Write("\nStyles: " + Names);
        }

        /// <summary>
        /// Reads a style name; 0 when it is empty or cancelled.
        /// </summary>
        public int Select(ref string name)
        {
            PromptResult res = Drawing.Document.Editor.GetString("\nEnter style name (" + Names + "):");
            if (res.Status != PromptStatus.OK || res.StringResult == "") return 0;
            name = res.StringResult;
            return 1;
        }
    }

    internal class StyleEditor : AlxdStyleEditor
    {
        /// <summary>
        /// Shows the style, then takes slot=value lines until an empty one (1), or a cancel (0).
        /// </summary>
        public int Edit(AlxdSpreadSheetStyle style)
        {
            SheetStyle edited = Unwrap<SheetStyle>(style);
            Drawing.Write("\nStyle: " + string.Join(" ", edited.Lines()));
            while (true)
            {
                PromptResult res = Drawing.Document.Editor.GetString("\nEnter slot=value, or nothing to finish:");
                if (res.Status != PromptStatus.OK) return 0;
                if (res.StringResult == "") return 1;
                if (!edited.Set(res.StringResult)) Drawing.Write("\nExpected Justify=NAME or 0xSLOT=VALUE.");
            }
        }
    }
}
