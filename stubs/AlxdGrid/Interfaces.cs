// Stand-in for the COM grid engine's interop types, which can't be had here: the interfaces as an
// interop assembly declares them, with only the members that the plug-ins call. Engine.cs
// implements them and Registration.cs serves them through COM.
using System.Runtime.InteropServices;

namespace AlxdGrid
{
    public enum AlxdJustify
    {
        TopLeft = 0,
        TopRight = 1,
        BottomLeft = 2,
        BottomRight = 3,
    }

    public enum AlxdSelectionType
    {
        Usually = 0,
    }

    [ComImport, Guid("D024E4D2-185F-48EF-B0D7-3A0B431CD941"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface AlxdApplication
    {
        AlxdEditor AlxdEditor { get; }
        AlxdStyleManager AlxdStyleManager { get; }
        AlxdStyleEditor AlxdStyleEditor { get; }
        AlxdSpreadSheetStyle CreateAlxdSpreadSheetStyle();
        bool IsATableBlockReference(long id);
        void Quit();
    }

    [ComImport, Guid("E05A4BC9-D35D-4853-BD48-5A22C4C4D57E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface AlxdEditor
    {
        AlxdSpreadSheets AlxdSpreadSheets { get; }
        void Open();
        void Close();
    }

    [ComImport, Guid("C5AB41BE-A16F-4301-9173-69B8FE764123"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface AlxdSpreadSheets
    {
        int Active { get; set; }
        int Count { get; }
        AlxdSpreadSheet this[int index] { get; }
        int Add();
        void Delete(int index);
        bool HasByRef(long id);
    }

    [ComImport, Guid("B0656C8E-29CC-4B6A-AE98-BE9DB2E3CD9C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface AlxdSpreadSheet
    {
        long BlockReferenceID { get; set; }
        int BlockReferenceID32 { get; set; }
        long BlockDefinitionID { get; }
        int BlockDefinitionID32 { get; }
        AlxdSpreadSheetStyle AlxdSpreadSheetStyle { get; }
        AlxdSpreadSheetSelections AlxdSpreadSheetSelections { get; }
        AlxdColumns AlxdColumns { get; }
        AlxdRows AlxdRows { get; }
        void CreateBlockDefinition();
        void RedrawBlockDefinition();
        void RedrawBlockDefinitionFull();
        void WriteToDictionary();
        void ReadFromDictionary();
        bool Recalculate();
        void AddColumns(int count);
        void InsertColumns();
        void DeleteColumns();
        void AddRows(int count);
        void InsertRows();
        void DeleteRows();
        void CellFromDrawingPoint(int x, int y, out int place, out int column, out int row);
    }

    [ComImport, Guid("1BD24EDF-7A38-41CB-8D3F-9285BC848242"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface AlxdSpreadSheetStyle
    {
        AlxdJustify Justify { get; set; }
        object this[int slot] { get; set; }
        void CopyFrom(AlxdSpreadSheetStyle source);
        bool LoadFrom(string name);
    }

    [ComImport, Guid("22A594BD-8FC5-43D3-B401-BC0E3B7F222B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface AlxdSpreadSheetSelections
    {
        int Count { get; }
        AlxdSpreadSheetSelection this[int index] { get; }
        AlxdSpreadSheetSelection CurrentCell { get; set; }
        AlxdSpreadSheetSelection LastSelectedCell { get; set; }
        AlxdSpreadSheetSelection CreateAlxdSpreadSheetSelection();
        void Add();
        void ClearToOne();
        void Redraw();
    }

    [ComImport, Guid("3CDCA196-7C6B-4D48-89A5-351BAECB17CE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface AlxdSpreadSheetSelection
    {
        AlxdSelectionType SelectionType { get; set; }
        int Left { get; }
        int Top { get; }
        int Right { get; }
        int Bottom { get; }
        void SetSelectionRect(int left, int top, int right, int bottom);
        void SetSelectionCell(int column, int row);
        void CopyFrom(AlxdSpreadSheetSelection source);
        bool Equal(AlxdSpreadSheetSelection other);
        void Update();
        void MakeFromDrawingPoint(double x, double y);
    }

    [ComImport, Guid("492B51F3-15B2-4578-ADF0-FF77F65AC51C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface AlxdColumns
    {
        int Count { get; }
        AlxdColumn this[int index] { get; }
    }

    [ComImport, Guid("B47FC792-7627-4DF1-AF2D-B1820CB711A5"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface AlxdColumn
    {
        double DrawingSize { get; }
        double Coord { get; }
    }

    [ComImport, Guid("AA533D74-D490-4947-8E65-5976B6405C4C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface AlxdRows
    {
        int Count { get; }
        AlxdRow this[int index] { get; }
    }

    [ComImport, Guid("157528D1-D7F7-42C1-901F-864D28E64D0C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface AlxdRow
    {
        double DrawingSize { get; }
        double Coord { get; }
    }

    [ComImport, Guid("C55D2744-5DE4-42F3-AB40-0ACA2A6C7715"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface AlxdStyleManager
    {
        void Show();
        int Select(ref string name);
    }

    [ComImport, Guid("3BB77E32-6961-40A0-AC19-8E2A1172FF74"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface AlxdStyleEditor
    {
        int Edit(AlxdSpreadSheetStyle style);
    }
}
