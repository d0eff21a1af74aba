/*
 * Adds an AutoCAD command and a LISP function that create or open spreadsheet-like grids stored as
 * block references. Grid data, drawing and storage are handed to COM objects from the AlxdGrid
 * library. The command either places a new block with a jig or opens grids picked on screen. It
 * then runs a keyword loop or a ribbon mode. Ribbon mode draws row and column headers through a
 * DrawableOverrule and hooks PreTranslateMessage, so mouse messages become cell selections through
 * the shared alxdSpreadSheet and state fields. Most edits follow the order change,
 * RedrawBlockDefinition, WriteToDictionary, which keeps the block geometry and its stored data in
 * step.
 */
using System;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using System.Threading;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Input;
using AlxdGrid;

namespace GridEditor
{
	public partial class MyCommands
	{
		// Define message constants.
		#region MessageConstants
		// These are windows message constants...
		private const int MK_SHIFT = 0x0004;
		private const int MK_CONTROL = 0x0008;
		/// <summary>
		/// Windows message ids. The FIRST/LAST entries are range bounds that share values with real
		/// messages: WM_KEYFIRST equals WM_KEYDOWN, WM_MOUSEFIRST equals WM_MOUSEMOVE, and
		/// WM_MOUSELAST equals WM_MOUSEWHEEL.
		/// </summary>
		private const int WM_KEYFIRST = 0x0100;
		private const int WM_KEYDOWN = 0x0100;
		private const int WM_KEYUP = 0x0101;
		private const int WM_CHAR = 0x0102;
		private const int WM_DEADCHAR = 0x0103;
		private const int WM_SYSKEYDOWN = 0x0104;
		private const int WM_SYSKEYUP = 0x0105;
		private const int WM_KEYLAST = 0x0108;
		private const int WM_MOUSEFIRST = 0x0200;
		private const int WM_MOUSEMOVE = 0x0200;
		private const int WM_LBUTTONDOWN = 0x0201;
		private const int WM_LBUTTONUP = 0x0202;
		private const int WM_LBUTTONDBLCLK = 0x0203;
		private const int WM_RBUTTONDOWN = 0x0204;
		private const int WM_RBUTTONUP = 0x0205;
		private const int WM_RBUTTONDBLCLK = 0x0206;
		private const int WM_MBUTTONDOWN = 0x0207;
		private const int WM_MBUTTONUP = 0x0208;
		private const int WM_MBUTTONDBLCLK = 0x0209;
		private const int WM_MOUSEWHEEL = 0x020A;
		private const int WM_MOUSELAST = 0x020A;
		/// <summary>
		/// The scroll message ids are written in decimal; 276 and 277 are 0x114 and 0x115.
		/// </summary>
		private const int WM_HSCROLL = 276;
		private const int WM_VSCROLL = 277;
		#endregion MessageConstants

		/// <summary>
		/// Hit-test regions. MessageHandler casts the integer returned by CellFromDrawingPoint
		/// straight to this enum, so these values must match what that method returns. Only gpZero,
		/// gpCells and gpZero2 change the state here.
		/// </summary>
		public enum AlxdSpreadSheetPlace
		{
			gpZero = 0,
			gpTopRow = 1,
			gpLeftCol = 2,
			gpCells = 3,
			gpColSizing = 4,
			gpRowSizing = 5,
			gpSelectionBorder = 6,
			gpSelectionDot = 7,
			gpEmpty = 8,
			gpRightCol = 9,
			gpBottomRow = 10,
			gpZero2 = 11,
		}

		/// <summary>
		/// States of the mouse state machine in MessageHandler. The first ten values
		/// (gsReadySelectCell through gsReadySelection2Assist) are tested as one contiguous range,
		/// so inserting or reordering members changes which states count as "ready".
		/// </summary>
		public enum AlxdSpreadSheetState
		{
			gsReadySelectCell = 0,
			gsReadySelectCol = 1,
			gsReadySelectRow = 2,
			gsReadySizingCol = 3,
			gsReadySizingRow = 4,
			gsReadySelectionMove = 5,
			gsReadySelectionCopy = 6,
			gsReadySelectionExpand = 7,
			gsReadySelectionExpandInc = 8,
			gsReadySelection2Assist = 9,
			gsSelectCell = 10,
			gsSelectCol = 11,
			gsSelectRow = 12,
			gsSizingCol = 13,
			gsSizingRow = 14,
			gsSelectionMove = 15,
			gsSelectionCopy = 16,
			gsSelectionExpand = 17,
			gsSelectionExpandInc = 18,
			gsReadyAddSelection2Formula = 19,
			gsReadyChangeSelection2Formula = 20,
			gsSelectCell2Formula = 21,
			gsSelectCol2Formula = 22,
			gsSelectRow2Formula = 23,
			gsWaitFormulaSelect = 24,
			gsDrag = 25,
		}

		[DllImport("acad.exe", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?acedCoordFromPixelToWorld@@YAHHVCPoint@@QEAN@Z")]
		extern static private int acedCoordFromPixelToWorld(System.Drawing.Point pixel, out Point3d worldPt);
		
		/// <summary>
		/// The grid that ribbon mode works on. SRV_ShowRibbon assigns it before subscribing
		/// MessageHandler, and MessageHandler reads it on every message, so the handler must not be
		/// subscribed while this is unset.
		/// </summary>
		AlxdGrid.AlxdSpreadSheet alxdSpreadSheet;

		/// <summary>
		/// Returns the low 16 bits of a packed lParam, which is the client x for mouse messages.
		/// The result always falls in 0..65535 because the value is masked, not sign-extended. For
		/// example, 0x00C80064 gives 0x64 = 100.
		/// </summary>
		public static int LoWord(int dwValue)
		{
			return dwValue & 0xFFFF;
		}
		/// <summary>
		/// Shifts right by 16 and masks, giving the client y. For example, 0x00C80064 gives 0xC8 =
		/// 200, and the result is always in 0..65535.
		/// </summary>
		public static int HiWord(int dwValue)
		{
			return (dwValue >> 16) & 0xFFFF;
		}

		#region WndProcImitators
		/// <summary>
		/// Lives across calls, so a press, the following moves and the release are all handled as
		/// one gesture. It starts at gsReadySelectCell, the enum's zero value.
		/// </summary>
		private AlxdSpreadSheetState state;

		/// <summary>
		/// Runs for every message AutoCAD pre-translates while ribbon mode is subscribed. Wheel and
		/// scroll messages only schedule a redraw. Mouse messages are hit-tested against the grid,
		/// drive the state machine on a working copy of the last selection, and that copy is
		/// written back and redrawn only if it changed.
		/// </summary>
		private void MessageHandler(object sender, PreTranslateMessageEventArgs e)
		{
			int message = e.Message.message;
			// The view changes after these messages, so the selection overlay is redrawn 50 ms
			// later on a one-shot System.Threading.Timer (period 0). The callback therefore runs
			// on a thread-pool thread, not inside this handler.
			if (message == WM_MOUSEWHEEL || message == WM_HSCROLL || message == WM_VSCROLL)
			{
				// The timer variable is declared null first so the anonymous delegate can capture
				// it and dispose its own timer after the single callback.
				Timer t = null;
				t = new Timer(delegate(object temp)
				              {
				              	alxdSpreadSheet.AlxdSpreadSheetSelections.Redraw();
				              	t.Dispose();
				              }, null, 50, 0);
			}
			// This range covers mouse move and the left, right and middle button messages; the
			// wheel (0x020A) lies above WM_MBUTTONDBLCLK and is excluded.
			if ((message >= WM_MOUSEFIRST) && (message <= WM_MBUTTONDBLCLK))
			{
				Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
				Editor ed = doc.Editor;
				bool redraw = false;
				int x, row, column;
				// lParam is cast to int and split into x (low word) and y (high word). The place
				// code, column and row come back through out parameters.
				alxdSpreadSheet.CellFromDrawingPoint(LoWord((int) e.Message.lParam), HiWord((int) e.Message.lParam), out x, out column, out row);
				AlxdSpreadSheetPlace place = (AlxdSpreadSheetPlace) x;
				AlxdSpreadSheetSelections selections = alxdSpreadSheet.AlxdSpreadSheetSelections;
				// Edits go to this copy of the newest selection and are compared with the original
				// at the end. There must already be at least one selection, since the index is
				// Count - 1; SRV_ShowRibbon seeds selection 0 for this.
				AlxdSpreadSheetSelection selection = selections.CreateAlxdSpreadSheetSelection();
				selection.CopyFrom(selections[selections.Count - 1]);
				// In any ready state, a move or a left or right press over the cells or a corner
				// region resets to gsReadySelectCell. A middle press enters gsDrag wherever it
				// lands.
				if ((state >= AlxdSpreadSheetState.gsReadySelectCell) && (state <= AlxdSpreadSheetState.gsReadySelection2Assist))
				switch (message)
				{
					case WM_MOUSEMOVE:
					case WM_LBUTTONDOWN:
					case WM_RBUTTONDOWN:
						switch (place)
						{
							case AlxdSpreadSheetPlace.gpZero:
							case AlxdSpreadSheetPlace.gpCells:
							case AlxdSpreadSheetPlace.gpZero2:
								state = AlxdSpreadSheetState.gsReadySelectCell;
								break;
						}
						break;
					case WM_MBUTTONDOWN:
						state = AlxdSpreadSheetState.gsDrag;
						break;
				}
				// A left press on a cell starts a selection. With Ctrl held, a new selection is
				// added; otherwise the list collapses to one. Both branches set CurrentCell and
				// LastSelectedCell to the clicked cell, so clicking column 3, row 5 gives the
				// rectangle (3,5,3,5).
				if (state == AlxdSpreadSheetState.gsReadySelectCell)
				switch (message)
				{
					case WM_LBUTTONDOWN:
						if (place == AlxdSpreadSheetPlace.gpCells)
						{
							// Either Ctrl key counts. The state is read through the WPF Keyboard
							// class, not from the message's wParam flags.
							if ((Keyboard.GetKeyStates(Key.LeftCtrl).HasFlag(KeyStates.Down) || Keyboard.GetKeyStates(Key.RightCtrl).HasFlag(KeyStates.Down)))
							{
								// The newly added selection becomes the last one, which the final
								// comparison writes into. redraw is forced here, while the
								// non-Ctrl branch relies on that comparison alone.
								selections.Add();
								selections[selections.Count - 1].Update();
								selections.CurrentCell.SelectionType = AlxdSelectionType.Usually;
								selections.CurrentCell.SetSelectionRect(column, row, column, row);
								selections.CurrentCell.SetSelectionCell(column, row);
								selections.LastSelectedCell.CopyFrom(selections.CurrentCell);
								selection.SelectionType = AlxdSelectionType.Usually;
								selection.SetSelectionRect(selections.CurrentCell.Left, selections.CurrentCell.Top,
								                           selections.LastSelectedCell.Right, selections.LastSelectedCell.Bottom);
								state = AlxdSpreadSheetState.gsSelectCell;
								redraw = true;
							}
							else
							{
								selections.ClearToOne();
								selections.CurrentCell.SelectionType = AlxdSelectionType.Usually;
								selections.CurrentCell.SetSelectionRect(column, row, column, row);
								selections.CurrentCell.SetSelectionCell(column, row);
								selections.LastSelectedCell.CopyFrom(selections.CurrentCell);
								selection.SelectionType = AlxdSelectionType.Usually;
								selection.SetSelectionRect(selections.CurrentCell.Left, selections.CurrentCell.Top,
								                           selections.LastSelectedCell.Right, selections.LastSelectedCell.Bottom);
								state = AlxdSpreadSheetState.gsSelectCell;
							}
						}
						break;
				}
				// This switch sees the state as just updated, so the press that entered
				// gsSelectCell also passes through here. Only a move or a release acts in that
				// state.
				switch (state)
				{
					case AlxdSpreadSheetState.gsSelectCell:
						switch (message)
						{
							case WM_MOUSEMOVE:
								switch (place)
								{
									case AlxdSpreadSheetPlace.gpCells:
										// While the left button is held, LastSelectedCell follows
										// the mouse and CurrentCell stays the anchor. With the
										// anchor at (2,2) and the mouse over (5,4), the rectangle
										// becomes Left 2, Top 2, Right 5, Bottom 4. Moves outside
										// the cells leave it unchanged.
										selections.LastSelectedCell.SelectionType = AlxdSelectionType.Usually;
										selections.LastSelectedCell.SetSelectionRect(column, row, column, row);
										selections.LastSelectedCell.SetSelectionCell(column, row);
										selection.SetSelectionRect(selections.CurrentCell.Left, selections.CurrentCell.Top,
										                           selections.LastSelectedCell.Right, selections.LastSelectedCell.Bottom);
										break;
								}
								break;
							// Releasing the left button ends the gesture. The next press or move
							// goes through the ready-state checks above again.
							case WM_LBUTTONUP:
								state = AlxdSpreadSheetState.gsReadySelectCell;
								break;
						}
						break;
					case AlxdSpreadSheetState.gsDrag:
						switch (message)
						{
							// Releasing the middle button ends the pan and schedules the same
							// delayed overlay redraw used for wheel and scroll messages.
							case WM_MBUTTONUP:
								Timer t = null;
								t = new Timer(delegate(object temp)
								              {
								              	alxdSpreadSheet.AlxdSpreadSheetSelections.Redraw();
								              	t.Dispose();
								              }, null, 50, 0);
								state = AlxdSpreadSheetState.gsReadySelectCell;
								break;
						}
						break;
				}
				// The working copy is stored only when Equal reports a difference, so plain mouse
				// moves over unchanged cells cause no write and no redraw.
				int count = alxdSpreadSheet.AlxdSpreadSheetSelections.Count;
				if ((count > 0) && (!selection.Equal(selections[count - 1])))
				{
					selections[count - 1].CopyFrom(selection);
					redraw = true;
				}
				if (redraw)
				{
					alxdSpreadSheet.AlxdSpreadSheetSelections.Redraw();
				}
				// Releases the COM wrappers obtained for this one message; each later message
				// fetches the selections afresh from alxdSpreadSheet.
				Marshal.FinalReleaseComObject(selections);
				Marshal.FinalReleaseComObject(selection);
			}
		}
		#endregion WndProcImitators
		
		#region Operations with group commands
		/// <summary>
		/// Repeats the property prompt until eXit or Cancel; any other status, such as an empty
		/// reply, prompts again. Each sub-prompt saves its own change, and this method always
		/// returns true.
		/// </summary>
		private bool EditGroupStyle(Editor ed, AlxdSpreadSheet ssh)
		{
			bool finish = false;
			while (!finish)
			{
				PromptKeywordOptions pko = new PromptKeywordOptions("\nSelect property");
				pko.Keywords.Add("DefaultSize");
				pko.Keywords.Add("Justify");
				pko.Keywords.Add("Borders");
				pko.Keywords.Add("FillCell");
				pko.Keywords.Add("TextFit");
				pko.Keywords.Add("TextType");
				pko.Keywords.Add("eXit");
				PromptResult res = ed.GetKeywords(pko);
				if (res.Status == PromptStatus.OK)
				{
					switch (res.StringResult)
					{
						case "DefaultSize":
							EditorGroupStyleDefaultSize(ed, ssh);
							break;
						case "Justify":
							EditorGroupStyleJustify(ed, ssh);
							break;
						case "Borders":
							EditorGroupStyleBorders(ed, ssh);
							break;
						case "FillCell":
							EditorGroupStyleFillCell(ed, ssh);
							break;
						case "TextFit":
							EditorGroupStyleTextFit(ed, ssh);
							break;
						case "TextType":
							EditorGroupStyleTextType(ed, ssh);
							break;
						case "eXit":
							finish = true;
							break;
					}
				}
				else if (res.Status == PromptStatus.Cancel)
				{
					finish = true;
				}
			}
			return true;
		}
		/// <summary>
		/// Prompts for column operations until eXit or Cancel. Every structural change is followed
		/// by RedrawBlockDefinition and WriteToDictionary, so the block and its stored data stay in
		/// step. Always returns true.
		/// </summary>
		private bool EditGroupColumns(Editor ed, AlxdSpreadSheet ssh)
		{
			bool finish = false;
			while (!finish)
			{
				PromptKeywordOptions pko = new PromptKeywordOptions("\nSelect columns operation");
				pko.Keywords.Add("Add");
				pko.Keywords.Add("Insert");
				pko.Keywords.Add("Delete");
				pko.Keywords.Add("MultiAdd");
				pko.Keywords.Add("eXit");
				PromptResult res = ed.GetKeywords(pko);
				if (res.Status == PromptStatus.OK)
				{
					switch (res.StringResult)
					{
						case "Add":
							// Add appends exactly one column. MultiAdd passes a user-entered count
							// to the same AddColumns call.
							ssh.AddColumns(1);
							ssh.RedrawBlockDefinition();
							ssh.WriteToDictionary();
							break;
						case "Insert":
							ssh.InsertColumns();
							ssh.RedrawBlockDefinition();
							ssh.WriteToDictionary();
							break;
						case "Delete":
							ssh.DeleteColumns();
							ssh.RedrawBlockDefinition();
							ssh.WriteToDictionary();
							break;
						case "MultiAdd":
							EditGroupColumnsMultiAdd(ed, ssh);
							break;
						case "eXit":
							finish = true;
							break;
					}
				}
				else if (res.Status == PromptStatus.Cancel)
				{
					finish = true;
				}
			}
			return true;
		}
		/// <summary>
		/// Asks for one integer and prompts again only on statuses other than OK and Cancel. No
		/// range options are set, unlike the default-size prompt, so any value GetInteger accepts
		/// goes straight to AddColumns.
		/// </summary>
		private bool EditGroupColumnsMultiAdd(Editor ed, AlxdSpreadSheet ssh)
		{
			bool finish = false;
			while (!finish)
			{
				PromptIntegerResult res = ed.GetInteger("\nEnter the number of columns:");
				if (res.Status == PromptStatus.OK)
				{
					ssh.AddColumns(res.Value);
					ssh.RedrawBlockDefinition();
					ssh.WriteToDictionary();
					finish = true;
				}
				else if (res.Status == PromptStatus.Cancel)
				{
					finish = true;
				}
			}
			return true;
		}
		/// <summary>
		/// Row counterpart of EditGroupColumns, with the same prompt loop and the same
		/// redraw-then-write order after each change. Always returns true.
		/// </summary>
		private bool EditGroupRows(Editor ed, AlxdSpreadSheet ssh)
		{
			bool finish = false;
			while (!finish)
			{
				PromptKeywordOptions pko = new PromptKeywordOptions("\nSelect rows operation");
				pko.Keywords.Add("Add");
				pko.Keywords.Add("Insert");
				pko.Keywords.Add("Delete");
				pko.Keywords.Add("MultiAdd");
				pko.Keywords.Add("eXit");
				PromptResult res = ed.GetKeywords(pko);
				if (res.Status == PromptStatus.OK)
				{
					switch (res.StringResult)
					{
						case "Add":
							ssh.AddRows(1);
							ssh.RedrawBlockDefinition();
							ssh.WriteToDictionary();
							break;
						case "Insert":
							ssh.InsertRows();
							ssh.RedrawBlockDefinition();
							ssh.WriteToDictionary();
							break;
						case "Delete":
							ssh.DeleteRows();
							ssh.RedrawBlockDefinition();
							ssh.WriteToDictionary();
							break;
						case "MultiAdd":
							EditGroupRowsMultiAdd(ed, ssh);
							break;
						case "eXit":
							finish = true;
							break;
					}
				}
				else if (res.Status == PromptStatus.Cancel)
				{
					finish = true;
				}
			}
			return true;
		}
		/// <summary>
		/// Row counterpart of EditGroupColumnsMultiAdd; the entered count reaches AddRows without
		/// any range check here.
		/// </summary>
		private bool EditGroupRowsMultiAdd(Editor ed, AlxdSpreadSheet ssh)
		{
			bool finish = false;
			while (!finish)
			{
				PromptIntegerResult res = ed.GetInteger("\nEnter the number of rows:");
				if (res.Status == PromptStatus.OK)
				{
					ssh.AddRows(res.Value);
					ssh.RedrawBlockDefinition();
					ssh.WriteToDictionary();
					finish = true;
				}
				else if (res.Status == PromptStatus.Cancel)
				{
					finish = true;
				}
			}
			return true;
		}
		/// <summary>
		/// The options reject zero and negative input, so only a positive double ever reaches the
		/// style slot. Other statuses prompt again.
		/// </summary>
		private bool EditorGroupStyleDefaultSize(Editor ed, AlxdSpreadSheet ssh)
		{
			bool finish = false;
			PromptDoubleOptions opts = new PromptDoubleOptions("\nEnter the default size:");
			opts.AllowNegative = false;
			opts.AllowZero = false;
			while (!finish)
			{
				PromptDoubleResult res = ed.GetDouble(opts);
				if (res.Status == PromptStatus.OK)
				{
					// Slot 0x26 is the header box size that BlockReferenceOverrule draws.
					ssh.AlxdSpreadSheetStyle[0x26] = res.Value;
					ssh.RedrawBlockDefinition();
					ssh.WriteToDictionary();
					finish = true;
				}
				else if (res.Status == PromptStatus.Cancel)
				{
					finish = true;
				}
			}
			return true;
		}
		/// <summary>
		/// SRV_SelectGridJustify redraws but does not persist, so the write happens here. It also
		/// runs after a Cancel, which rewrites the unchanged style.
		/// </summary>
		private bool EditorGroupStyleJustify(Editor ed, AlxdSpreadSheet ssh)
		{
			SRV_SelectGridJustify(ssh);
			ssh.WriteToDictionary();
			return true;
		}
		/// <summary>
		/// Borders, FillCell, TextFit and TextType all share EditorGroupStyleSlot, each with its
		/// own prompt, keyword list and style slot.
		/// </summary>
		private bool EditorGroupStyleBorders(Editor ed, AlxdSpreadSheet ssh)
		{
			return EditorGroupStyleSlot(ed, ssh, "\nSelect borders [All/Outside/None]: ", "All Outside None", 0x30);
		}
		private bool EditorGroupStyleFillCell(Editor ed, AlxdSpreadSheet ssh)
		{
			return EditorGroupStyleSlot(ed, ssh, "\nSelect cell fill [On/Off]: ", "On Off", 0x31);
		}
		private bool EditorGroupStyleTextFit(Editor ed, AlxdSpreadSheet ssh)
		{
			return EditorGroupStyleSlot(ed, ssh, "\nSelect text fit [None/Shrink/Stretch]: ", "None Shrink Stretch", 0x32);
		}
		private bool EditorGroupStyleTextType(Editor ed, AlxdSpreadSheet ssh)
		{
			return EditorGroupStyleSlot(ed, ssh, "\nSelect text type [Text/Mtext]: ", "Text Mtext", 0x33);
		}
		/// <summary>
		/// Stores the chosen keyword in one style slot. Cancel leaves the style as it was.
		/// </summary>
		private bool EditorGroupStyleSlot(Editor ed, AlxdSpreadSheet ssh, string message, string keywords, int slot)
		{
			bool finish = false;
			// The two-argument constructor takes the global keyword names from the space-separated
			// list, and the bracketed part of the message shows them to the user.
			PromptKeywordOptions opts = new PromptKeywordOptions(message, keywords);
			while (!finish)
			{
				PromptResult res = ed.GetKeywords(opts);
				if (res.Status == PromptStatus.OK)
				{
					// The keyword's global name is stored as a string; for example, choosing
					// Shrink puts "Shrink" into slot 0x32. The default-size slot, by contrast,
					// holds a double.
					ssh.AlxdSpreadSheetStyle[slot] = res.StringResult;
					ssh.RedrawBlockDefinition();
					ssh.WriteToDictionary();
					finish = true;
				}
				else if (res.Status == PromptStatus.Cancel)
				{
					finish = true;
				}
			}
			return true;
		}
		#endregion Operations with group commands
		
		
		#region Services
		
		/// <summary>
		/// Maps the four keywords to AlxdJustify values and redraws the block definition, but does
		/// not write to the dictionary; callers persist the change. The parameter hides the field
		/// of the same name, so the field is not touched.
		/// </summary>
		private void SRV_SelectGridJustify(AlxdSpreadSheet alxdSpreadSheet)
		{
			Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
			Editor ed = doc.Editor;
			bool finish = false;
			PromptKeywordOptions opts = new PromptKeywordOptions("\nSelect justify [TLeft/TRight/BLeft/BRight]: ", "TLeft TRight BLeft BRight");
			while (!finish)
			{
				PromptResult res = ed.GetKeywords(opts);
				if (res.Status == PromptStatus.OK)
				{
					switch (res.StringResult)
					{
						case "TLeft":
							alxdSpreadSheet.AlxdSpreadSheetStyle.Justify = AlxdJustify.TopLeft;
							break;
						case "TRight":
							alxdSpreadSheet.AlxdSpreadSheetStyle.Justify = AlxdJustify.TopRight;
							break;
						case "BLeft":
							alxdSpreadSheet.AlxdSpreadSheetStyle.Justify = AlxdJustify.BottomLeft;
							break;
						case "BRight":
							alxdSpreadSheet.AlxdSpreadSheetStyle.Justify = AlxdJustify.BottomRight;
							break;
					}
					// The redraw runs after any OK reply, including one whose keyword matched no
					// case.
					alxdSpreadSheet.RedrawBlockDefinition();
					finish = true;
				}
				else if (res.Status == PromptStatus.Cancel)
				{
					finish = true;
				}
			}
		}

		/// <summary>
		/// Places the active grid in the drawing when it has no block reference yet. A block
		/// definition is created if none exists. A reference is then dragged with LorlatroJig and
		/// appended on OK, and its id is stored back on the grid. If a reference is already
		/// recorded, only a message is printed.
		/// </summary>
		private void SRV_InsertGridActive(AlxdApplication app)
		{
			AlxdSpreadSheets alxdSpreadSheets = app.AlxdEditor.AlxdSpreadSheets;
			Document acDoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
			Database acCurDb = acDoc.Database;
			Editor ed = acDoc.Editor;
			int activeIndex = alxdSpreadSheets.Active;
			AlxdGrid.AlxdSpreadSheet alxdSpreadSheet = alxdSpreadSheets[activeIndex];
			// The id field used depends on the OS bitness. A null id means no reference has been
			// recorded for this grid.
			ObjectId objId = new ObjectId(System.Environment.Is64BitOperatingSystem ? (IntPtr) alxdSpreadSheet.BlockReferenceID : (IntPtr) alxdSpreadSheet.BlockReferenceID32);
			if (objId.IsNull)
			{
				if (System.Environment.Is64BitOperatingSystem)
				{
					objId = new ObjectId((IntPtr) alxdSpreadSheet.BlockDefinitionID);
				}
				else
				{
					objId = new ObjectId((IntPtr) alxdSpreadSheet.BlockDefinitionID32);
				}
				// A definition is created only when none is recorded, so an existing definition is
				// reused.
				if (objId.IsNull)
				{
					alxdSpreadSheet.CreateBlockDefinition();
					alxdSpreadSheet.RedrawBlockDefinition();
				}
				using (Transaction acTrans = acDoc.TransactionManager.StartTransaction())
				{
					BlockReference acBlkRef;
					// Add our entity to the model space.
					if (System.Environment.Is64BitOperatingSystem)
					{
						// The definition id is read again because CreateBlockDefinition above may
						// have just set it.
						objId = new ObjectId((IntPtr) alxdSpreadSheet.BlockDefinitionID);
					}
					else
					{
						objId = new ObjectId((IntPtr) alxdSpreadSheet.BlockDefinitionID32);
					}
					acBlkRef = new BlockReference(new Point3d(0, 0, 0), objId);
					// AttUpdate is called before the first drag, so the preview already reflects
					// the grid.
					LorlatroJig jig = new LorlatroJig(acTrans, acBlkRef);
					jig.AttUpdate();
					bool finish = false;
					do
					{
						
						PromptResult dr = ed.Drag(jig);
						
						if (dr.Status == PromptStatus.OK)
						{
							// The reference goes into the current space, whether model or paper
							// space, that CurrentSpaceId points to.
							BlockTableRecord modelBlkTblRec = (BlockTableRecord) acTrans.GetObject(acCurDb.CurrentSpaceId, OpenMode.ForWrite);
							modelBlkTblRec.AppendEntity(jig.GetEntity());
							acTrans.AddNewlyCreatedDBObject(jig.GetEntity(), true);
							acDoc.TransactionManager.QueueForGraphicsFlush();
							acTrans.Commit();
							
							// The stored id makes later calls find this reference and report it as
							// already inserted instead of inserting it again.
							if (System.Environment.Is64BitOperatingSystem)
							{
								alxdSpreadSheet.BlockReferenceID = acBlkRef.ObjectId.OldIdPtr.ToInt64();
							}
							else
							{
								alxdSpreadSheet.BlockReferenceID32 = acBlkRef.ObjectId.OldIdPtr.ToInt32();
							}
							
							alxdSpreadSheet.RedrawBlockDefinition();
							alxdSpreadSheet.WriteToDictionary();
							
							// After the wrapper is released, the Active index is set again through
							// the collection.
							Marshal.FinalReleaseComObject(alxdSpreadSheet);
							alxdSpreadSheets.Active = activeIndex;
							finish = true;
						}
						else if (dr.Status == PromptStatus.Cancel)
						{
							// Cancel disposes the reference that was never appended; the
							// transaction then ends without Commit, so nothing is added.
							acBlkRef.Dispose();
							finish = true;
						}
					} while (!finish);
				}
			}
			else
			{
				// The handle is printed so the user can tell which reference already holds this
				// grid.
				ed.WriteMessage("\nATable [" + objId.Handle.ToString() + "] already inserted.");
			}
		}


		/// <summary>
		/// Lets the user pick block references, repeating the prompt until OK or Cancel. Each pick
		/// that the COM application recognises as a grid and that is not already open is added,
		/// bound to its id, loaded from the dictionary, redrawn and made active. Returns true if at
		/// least one grid was opened.
		/// </summary>
		private bool SRV_SelectGridOnScreen(AlxdApplication app, bool multiselect = true)
		{
			AlxdSpreadSheets alxdSpreadSheets = app.AlxdEditor.AlxdSpreadSheets;
			Document acDoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
			Editor ed = acDoc.Editor;
			// DxfCode.Start is group code 0, the entity type name, so only INSERT entities (block
			// references) can be selected.
			TypedValue[] values = {new TypedValue((int) DxfCode.Start, "INSERT")};
			SelectionFilter filter = new SelectionFilter(values);
			PromptSelectionResult psr;
			bool result = false;
			do
			{
				psr = ed.GetSelection(filter);
			}
			while ((psr.Status != PromptStatus.OK) && (psr.Status != PromptStatus.Cancel));
			if (psr.Status != PromptStatus.OK)
			{
				ed.WriteMessage("\nNothing selected.");
			}
			else
			{
				SelectionSet ss = psr.Value;
				foreach (SelectedObject entry in ss)
				{
					// The recognition and open checks always receive the 64-bit id, even though
					// the id stored on the grid is chosen by bitness.
					if (app.IsATableBlockReference(entry.ObjectId.OldIdPtr.ToInt64()))
					{
						if (alxdSpreadSheets.HasByRef(entry.ObjectId.OldIdPtr.ToInt64()))
						{
							ed.WriteMessage("\nATable [" + entry.ObjectId.Handle + "] already opened.");
						}
						else
						{
							int newIndex = alxdSpreadSheets.Add();
							AlxdGrid.AlxdSpreadSheet alxdSpreadSheet = alxdSpreadSheets[newIndex];
							if (System.Environment.Is64BitOperatingSystem)
							{
								alxdSpreadSheet.BlockReferenceID = entry.ObjectId.OldIdPtr.ToInt64();
							}
							else
							{
								alxdSpreadSheet.BlockReferenceID32 = entry.ObjectId.OldIdPtr.ToInt32();
							}
							alxdSpreadSheet.ReadFromDictionary();
							alxdSpreadSheet.RedrawBlockDefinition();
							Marshal.FinalReleaseComObject(alxdSpreadSheet);
							alxdSpreadSheets.Active = newIndex;
							result = true;
							// With multiselect false, the loop stops after the first grid actually
							// opened; picks that were skipped do not count.
							if (!multiselect) break;
						}
					}
				}
				ss.Dispose();
			}
			return result;
		}
		
		/// <summary>
		/// Redraws the active grid's selections, then offers Zoom, Pan, Open and Insert until eXit
		/// or Cancel. Zoom and Pan are queued as transparent commands, marked by the leading
		/// apostrophe, rather than run inline.
		/// </summary>
		private void SRV_ShowEditorWndProc(AlxdApplication app)
		{
			int activeIndex = app.AlxdEditor.AlxdSpreadSheets.Active;
			app.AlxdEditor.AlxdSpreadSheets[activeIndex].AlxdSpreadSheetSelections.Redraw();
			
			Document acDoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
			Editor ed = acDoc.Editor;
			bool exit = false;

			PromptKeywordOptions pko = new PromptKeywordOptions("\nSelect option [Zoom/Pan/Open/Insert/eXit]: ", "Zoom Pan Open Insert eXit");
			while (!exit)
			{
				PromptResult res = ed.GetKeywords(pko);
				if (res.Status == PromptStatus.OK)
				{
					switch (res.StringResult)
					{
						case "Zoom":
							// The three flags activate the document, wrap up an inactive document
							// and echo the command. The command runs after the current prompt is
							// answered, not inside this call.
							acDoc.SendStringToExecute("'Zoom ", true, true, true);
							break;
						case "Pan":
							acDoc.SendStringToExecute("'Pan ", true, true, true);
							break;
						case "Open":
							SRV_SelectGridOnScreen(app);
							break;
						case "Insert":
							SRV_InsertGridActive(app);
							break;
						case "eXit":
							exit = true;
							break;
					}
				}
				else if (res.Status == PromptStatus.Cancel)
				{
					exit = true;
				}
			}
		}


		/// <summary>
		/// Ribbon mode on grid index 0. It installs a header-drawing overrule filtered to that
		/// grid's reference, subscribes MessageHandler for mouse selection, and loops over
		/// operation groups. Afterwards it undoes these steps in reverse order and restores USERS5.
		/// </summary>
		private void SRV_ShowRibbon(AlxdApplication app)
		{
			Document acDoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
			Editor ed = acDoc.Editor;
			// The implied selection is cleared so objects picked before ribbon mode are not handed
			// to later prompts.
			ed.SetImpliedSelection(new ObjectId[0]);
		
			// USERS5 is an AutoCAD user string system variable. Its value is saved here, set to a
			// marker while ribbon mode runs, and restored on the last line.
			string users5 = Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("USERS5").ToString();
			Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("USERS5", "ATABLEOPENED");
			
			AlxdSpreadSheets alxdSpreadSheets = app.AlxdEditor.AlxdSpreadSheets;
			// Index 0 is used rather than the Active index. Assigning the field is what makes this
			// grid visible to MessageHandler.
			alxdSpreadSheet = alxdSpreadSheets[0];
			ObjectId objId = new ObjectId(System.Environment.Is64BitOperatingSystem ? (IntPtr) alxdSpreadSheet.BlockReferenceID : (IntPtr) alxdSpreadSheet.BlockReferenceID32);
			BlockReferenceOverrule overrule = new BlockReferenceOverrule(alxdSpreadSheet);
			// The id filter limits the overrule to this single reference. It is set before
			// AddOverrule so no other block reference gets the headers.
			overrule.SetIdFilter(new ObjectId[] {objId});
			try
			{
				Overrule.AddOverrule(RXClass.GetClass(typeof (BlockReference)), overrule, false);
			}
			catch (System.Exception ex)
			{
				ed.WriteMessage("\nEnable DrawableOverrule is failed with message: " + ex.Message);
			}
			// Overruling is the global switch, and Regen makes the overrule draw at once. A failed
			// AddOverrule only prints a message and the mode carries on.
			Overrule.Overruling = true;
			acDoc.Editor.Regen();
			
			// MessageHandler is subscribed only after the field is set and selection 0 is seeded,
			// since it reads the newest selection on every mouse message.
			Autodesk.AutoCAD.ApplicationServices.Application.PreTranslateMessage += MessageHandler;
			// Seeds the first selection as the single cell (0,0), which gives MessageHandler a
			// selection to copy.
			alxdSpreadSheet.AlxdSpreadSheetSelections[0].SetSelectionRect(0, 0, 0, 0);
			alxdSpreadSheet.AlxdSpreadSheetSelections.Redraw();
			
			bool exit = false;
			// Only Style, Columns, Rows and eXit trigger an action in this loop.
			while (!exit)
			{
				PromptKeywordOptions pko = new PromptKeywordOptions("\nSelect operation group");
				pko.Keywords.Add("Table");
				pko.Keywords.Add("Style");
				pko.Keywords.Add("Columns");
				pko.Keywords.Add("Rows");
				pko.Keywords.Add("CElls");
				pko.Keywords.Add("VerBorders");
				pko.Keywords.Add("HorBorders");
				pko.Keywords.Add("eXit");
				PromptResult res = ed.GetKeywords(pko);
				if (res.Status == PromptStatus.OK)
				{
					switch (res.StringResult)
					{
						case "Style":
							EditGroupStyle(ed, alxdSpreadSheet);
							break;
						case "Columns":
							EditGroupColumns(ed, alxdSpreadSheet);
							break;
						case "Rows":
							EditGroupRows(ed, alxdSpreadSheet);
							break;
						case "eXit":
							exit = true;
							break;
					}
				}
				else if (res.Status == PromptStatus.Cancel)
				{
					exit = true;
				}
			}
			// The handler is unsubscribed before the overrule is removed, so no message arrives
			// while the grid is being torn down.
			Autodesk.AutoCAD.ApplicationServices.Application.PreTranslateMessage -= MessageHandler;
			Overrule.Overruling = false;
			try
			{
				Overrule.RemoveOverrule(RXClass.GetClass(typeof (BlockReference)), overrule);
			}
			catch (System.Exception ex)
			{
				ed.WriteMessage("\nDisable DrawableOverrule is failed with message: " + ex.Message);
			}
		
			overrule.Dispose();
			overrule = null;
			acDoc.Editor.Regen();
			// Releases the grid's wrapper; the field still refers to it until ribbon mode sets it
			// again.
			Marshal.FinalReleaseComObject(alxdSpreadSheet);
			Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("USERS5", users5);
		}
		#endregion Services
		
		

		#region Command AlxdAt
		/// <summary>
		/// Entry command. With a pick set, it opens every recognised grid block not already open.
		/// Without one, it creates a grid definition, adds a temporary erased reference and drags
		/// it with keyword options. Depending on the outcome it then shows the editor loop or
		/// ribbon mode, and finally quits the COM application.
		/// </summary>
		[CommandMethod("AlxdGrid", "alxdat", "alxdat", CommandFlags.UsePickSet | CommandFlags.Redraw)]
		public void AlxdAt()
		{
			Document acDoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
			Database acCurDb = acDoc.Database;
			Editor ed = acDoc.Editor;
			// A new COM application instance is created from its CLSID for each run of the command
			// and quit at the end.
			var app = (AlxdApplication) Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("0da62dc9-b4c4-495b-a819-fd451c346a1f")));

			AlxdEditor alxdEditor = app.AlxdEditor;
			AlxdSpreadSheets alxdSpreadSheets = alxdEditor.AlxdSpreadSheets;
			AlxdGrid.AlxdSpreadSheet alxdSpreadSheet = null;
			// UsePickSet on the command lets SelectImplied return objects selected before the
			// command started.
			PromptSelectionResult psr = ed.SelectImplied();
			bool showEditor = false;
			bool showRibbon = false;
			if (psr.Status == PromptStatus.OK)
			{
				ObjectIdCollection selectedObjects = new ObjectIdCollection(psr.Value.GetObjectIds());
				// The pick set is cleared at once so it does not carry over to prompts later in
				// the command.
				ed.SetImpliedSelection(new ObjectId[0]);
				using (Transaction acTrans = acDoc.TransactionManager.StartTransaction())
				{
					try
					{
						foreach (ObjectId objId in selectedObjects)
						{
							// Every picked object is cast to Entity. A cast or COM failure inside
							// the loop goes to the catch, which aborts the transaction and stops
							// the remaining picks.
							Entity ent = (Entity) acTrans.GetObject(objId, OpenMode.ForRead);
							if (ent is BlockReference)
							{
								if (app.IsATableBlockReference(ent.ObjectId.OldIdPtr.ToInt64()))
								{
									if (alxdSpreadSheets.HasByRef(ent.ObjectId.OldIdPtr.ToInt64()))
									{
										ed.WriteMessage("\nATable [" + ent.ObjectId.Handle.ToString() + "] already opened.");
									}
									else
									{
										// Each newly opened grid becomes Active in turn, so after
										// the loop the last one opened is active.
										int newIndex = alxdSpreadSheets.Add();
										alxdSpreadSheet = alxdSpreadSheets[newIndex];
										if (System.Environment.Is64BitOperatingSystem)
										{
											alxdSpreadSheet.BlockReferenceID = ent.ObjectId.OldIdPtr.ToInt64();
										}
										else
										{
											alxdSpreadSheet.BlockReferenceID32 = ent.ObjectId.OldIdPtr.ToInt32();
										}
										alxdSpreadSheet.ReadFromDictionary();
										alxdSpreadSheet.RedrawBlockDefinition();
										Marshal.FinalReleaseComObject(alxdSpreadSheet);
										alxdSpreadSheets.Active = newIndex;
										showEditor = true;
									}
								}
							}
							ent.Dispose();
						}
						acTrans.Commit();
					}
					catch
					{
						acTrans.Abort();
					}
				}
			}
			else
			{
//				Get RefPoint for creating ATable
				int newIndex = alxdSpreadSheets.Add();
				// New-grid path: the definition is created and drawn before any reference exists,
				// so the jig has geometry to drag.
				alxdSpreadSheet = alxdEditor.AlxdSpreadSheets[newIndex];
				alxdSpreadSheet.CreateBlockDefinition();
				alxdSpreadSheet.RedrawBlockDefinition();
				using (Transaction acTrans = acDoc.TransactionManager.StartTransaction())
				{
					bool finish = false;
					ObjectId objId;
					if (System.Environment.Is64BitOperatingSystem)
					{
						objId = new ObjectId((IntPtr) alxdSpreadSheet.BlockDefinitionID);
					}
					else
					{
						objId = new ObjectId((IntPtr) alxdSpreadSheet.BlockDefinitionID32);
					}
					
					BlockReference acBlkRef = new BlockReference(new Point3d(0, 0, 0), objId);
					// Add our entity to the model space.
					BlockTableRecord modelBlkTblRec = (BlockTableRecord) acTrans.GetObject(acCurDb.CurrentSpaceId, OpenMode.ForWrite);
					
					// The reference is transformed by the current UCS, so it starts aligned with
					// the user's coordinate system.
					Matrix3d mtx = ed.CurrentUserCoordinateSystem;
					acBlkRef.TransformBy(mtx);
					
					modelBlkTblRec.AppendEntity(acBlkRef);
					acTrans.AddNewlyCreatedDBObject(acBlkRef, true);
					// The reference is appended and then erased, so it already has an ObjectId
					// that the Style keyword can store while staying invisible. On OK,
					// Erase(false) brings it back.
					acBlkRef.Erase();
					LorlatroJig jig = new LorlatroJig(acTrans, acBlkRef);
					jig.AttUpdate();
					do
					{
						
						PromptResult dr = ed.Drag(jig);
						// Keyword results come from the options LorlatroJig offers. The cases
						// handled here are Style, Properties, Justify, Edit, Ribbon, Recalculate
						// and eXit.
						if (dr.Status == PromptStatus.Keyword)
						{
							switch (dr.StringResult)
							{
								case "Style":
									string styleName = "";
									AlxdStyleManager styleManager = app.AlxdStyleManager;
									try
									{
										// Select writes the chosen name into styleName by
										// reference and returns 0 on cancel.
										int retCode = styleManager.Select(ref styleName);
										if (retCode == 0)
										{
											ed.WriteMessage("\nCancelled.");
										}
										else
										{
											// The style is loaded into a separate object first, so
											// a failed load leaves the grid's own style unchanged.
											// The nested finally blocks release both wrappers even
											// if loading throws.
											AlxdGrid.AlxdSpreadSheetStyle alxdSpreadSheetStyle = app.CreateAlxdSpreadSheetStyle();
											try
											{
												if (alxdSpreadSheetStyle.LoadFrom(styleName))
												{
													alxdSpreadSheet.AlxdSpreadSheetStyle.CopyFrom(alxdSpreadSheetStyle);
													// The temporary reference's id is stored before the
													// full redraw, so the redraw can reach the
													// reference.
													if (System.Environment.Is64BitOperatingSystem)
													{
														alxdSpreadSheet.BlockReferenceID = acBlkRef.ObjectId.OldIdPtr.ToInt64();
													}
													else
													{
														alxdSpreadSheet.BlockReferenceID32 = acBlkRef.ObjectId.OldIdPtr.ToInt32();
													}
													alxdSpreadSheet.RedrawBlockDefinitionFull();
													// AttUpdate refreshes the jig's preview after the
													// style change.
													jig.AttUpdate();
													ed.WriteMessage("\nATable style [" + styleName + "] loaded successfully.");
												}
												else
												{
													ed.WriteMessage("\nFailed to load ATable style [" + styleName + "].");
												}
											}
											finally
											{
												Marshal.FinalReleaseComObject(alxdSpreadSheetStyle);
											}
										}
									}
									finally
									{
										Marshal.FinalReleaseComObject(styleManager);
									}
									break;
								case "Properties":
									// The style is edited on a copy and copied back only when Edit
									// returns nonzero, so cancelling the dialog leaves the grid
									// untouched.
									AlxdGrid.AlxdSpreadSheetStyle alxdSpreadSheetStyleApl = app.CreateAlxdSpreadSheetStyle();
									try
									{
										alxdSpreadSheetStyleApl.CopyFrom(alxdSpreadSheet.AlxdSpreadSheetStyle);
										AlxdStyleEditor styleEditor = app.AlxdStyleEditor;
										try
										{
											// A return value of 0 from Edit means the dialog was
											// cancelled.
											if (styleEditor.Edit(alxdSpreadSheetStyleApl) == 0)
											{
												ed.WriteMessage("\nCancelled.");
											}
											else
											{
												alxdSpreadSheet.AlxdSpreadSheetStyle.CopyFrom(alxdSpreadSheetStyleApl);
												alxdSpreadSheet.RedrawBlockDefinitionFull();
											}
										}
										finally
										{
											Marshal.FinalReleaseComObject(styleEditor);
										}
									}
									finally
									{
										Marshal.FinalReleaseComObject(alxdSpreadSheetStyleApl);
									}
									break;
								case "Justify":
									SRV_SelectGridJustify(alxdSpreadSheet);
									break;
								case "Edit":
									// Edit, Ribbon and Recalculate drop the grid at index 0 before
									// picking existing grids on screen. The commit keeps the
									// temporary reference erased.
									alxdSpreadSheets.Delete(0);
									showEditor = SRV_SelectGridOnScreen(app);
									finish = true;
									acTrans.Commit();
									break;
								case "Ribbon":
									alxdSpreadSheets.Delete(0);
									// Ribbon mode allows a single pick, since SRV_ShowRibbon works
									// on index 0 only.
									showRibbon = SRV_SelectGridOnScreen(app, false);
									finish = true;
									acTrans.Commit();
									break;
								case "Recalculate":
									alxdSpreadSheets.Delete(0);
									// Recalculate formulas for grid selected on screen
									if (SRV_SelectGridOnScreen(app))
									{
										// Every open grid is recalculated, and only those whose
										// Recalculate returns true are redrawn.
										for (int i = 0; i < alxdSpreadSheets.Count; i++)
										{
											alxdSpreadSheet = alxdSpreadSheets[i];
											if (alxdSpreadSheet.Recalculate())
											{
												alxdSpreadSheet.RedrawBlockDefinition();
											}
										}
									}
									finish = true;
									acTrans.Commit();
									break;
								case "eXit":
									// eXit aborts the transaction, which rolls back the appended
									// temporary reference.
									acTrans.Abort();
									finish = true;
									break;
							}
						}
						else if (dr.Status == PromptStatus.OK)
						{
							// OK un-erases the dragged reference and commits. The stored id is
							// then written, the grid is recalculated, fully redrawn and saved, and
							// it becomes active for the editor loop.
							acBlkRef.Erase(false);
							acDoc.TransactionManager.QueueForGraphicsFlush();
							acTrans.Commit();
							
							if (System.Environment.Is64BitOperatingSystem)
							{
								alxdSpreadSheet.BlockReferenceID = acBlkRef.ObjectId.OldIdPtr.ToInt64();
							}
							else
							{
								alxdSpreadSheet.BlockReferenceID32 = acBlkRef.ObjectId.OldIdPtr.ToInt32();
							}
							
							// Recalculate runs before the full redraw, so the first drawing shows
							// computed values.
							alxdSpreadSheet.Recalculate();
							alxdSpreadSheet.RedrawBlockDefinitionFull();
							alxdSpreadSheet.WriteToDictionary();
							
							alxdEditor.AlxdSpreadSheets.Active = newIndex;
							showEditor = true;
							finish = true;
						}
						else if (dr.Status == PromptStatus.Cancel)
						{
							// Cancel aborts and rolls back the temporary reference. showEditor
							// stays false, so the command only quits the application.
							acTrans.Abort();
							finish = true;
						}
					} while (!finish);
				}
			}
			// Open and Close bracket the keyword loop, so the editor is open only while
			// SRV_ShowEditorWndProc runs.
			if (showEditor)
			{
				alxdEditor.Open();
				SRV_ShowEditorWndProc(app);
				alxdEditor.Close();
			}
			if (showRibbon)
			{
				SRV_ShowRibbon(app);
			}
			// Quit and the final release run on every path through the command.
			app.Quit();
			Marshal.FinalReleaseComObject(app);
		}
		#endregion Command AlxdAt
		
		/// <summary>
		/// Draws lettered column headers along the top edge and numbered row headers along the left
		/// edge of the filtered block reference, in block-local coordinates. The block itself is
		/// still drawn by the base call. Box size and text height are read again from the grid
		/// style on each draw.
		/// </summary>
		public class BlockReferenceOverrule : DrawableOverrule
		{
			AlxdGrid.AlxdSpreadSheet _ssh;
			private double _defaultSize;
			private double _textHeight;
			
			
			/// <summary>
			/// Converts a 1-based number to column letters in bijective base 26, where 1 is "A", 26
			/// is "Z" and 27 is "AA". Tracing 28: 27 DivRem 26 gives 1, remainder 1, so "B"; then 0
			/// DivRem 26 gives remainder 0, so "A", giving "AB". Zero or a negative number gives
			/// "".
			/// </summary>
			private string NumToString(long value)
			{
		        string stringValue = "";
		        while (value > 0)
		        {
		            value--;
		            long remainder;
		            value = Math.DivRem(value, 26, out remainder);
		            stringValue = Convert.ToChar(remainder + 65) + stringValue;
		        }
		
		        return stringValue;
			}
			
			/// <summary>
			/// Column header box, starting at the column's Coord on y = 0 and rising by
			/// _defaultSize, with the column's drawing width. The label is NumToString(index + 1),
			/// so index 0 shows "A".
			/// </summary>
			private bool DrawHorBox(int index, Vector3d normal, WorldDraw wd)
			{
				double boxWidth = _ssh.AlxdColumns[index].DrawingSize;
				double boxHeight = _defaultSize;
				string text = NumToString(index + 1);
				Point3d position = new Point3d(_ssh.AlxdColumns[index].Coord, 0, 0);
				Point3dCollection collection = new Point3dCollection();
				collection.Add(new Point3d(position.X, position.Y, position.Z));
				collection.Add(new Point3d(position.X, position.Y + boxHeight, position.Z));
				collection.Add(new Point3d(position.X + boxWidth, position.Y + boxHeight, position.Z));
				collection.Add(new Point3d(position.X + boxWidth, position.Y, position.Z));
				// A throwaway TextStyle with the header text height is used only to measure the
				// label, and it is disposed before drawing.
				TextStyle textStyle = new TextStyle();
				textStyle.TextSize = _textHeight;
				Extents2d extents = textStyle.ExtentsBox(text, false, true, wd);
				textStyle.Dispose();
				// Centres the label: with Coord 10, width 20 and a measured text width of 4, x =
				// 10 + 10 - 2 = 18. y is centred the same way using the measured height.
				Point3d textPos = new Point3d(position.X + boxWidth / 2 - (extents.MaxPoint.X - extents.MinPoint.X) / 2, position.Y + boxHeight / 2 - (extents.MaxPoint.Y - extents.MinPoint.Y) / 2, position.Z);
				// Four points draw three segments without closing, so the edge on y = 0, where the
				// grid itself starts, is not drawn.
				wd.Geometry.Polyline(collection, normal, IntPtr.Zero);
				wd.Geometry.Text(textPos, normal, Vector3d.XAxis, _textHeight, 1, 0, text);
				return true;
			}
			/// <summary>
			/// Row header box, extending left of x = 0 by _defaultSize and down from the row's
			/// Coord by the row's drawing height. The label is the 1-based row number.
			/// </summary>
			private bool DrawVerBox(int index, Vector3d normal, WorldDraw wd)
			{
				double boxWidth = _defaultSize;
				double boxHeight = _ssh.AlxdRows[index].DrawingSize;
				string text = (index + 1).ToString();
				Point3d position = new Point3d(0, _ssh.AlxdRows[index].Coord, 0);
				Point3dCollection collection = new Point3dCollection();
				collection.Add(new Point3d(position.X, position.Y, position.Z));
				// x decreases and y decreases from the start point, so the box lies to the left of
				// and below the row's Coord. The open side is the one on x = 0.
				collection.Add(new Point3d(position.X - boxWidth, position.Y, position.Z));
				collection.Add(new Point3d(position.X - boxWidth, position.Y - boxHeight, position.Z));
				collection.Add(new Point3d(position.X, position.Y - boxHeight, position.Z));
				TextStyle textStyle = new TextStyle();
				textStyle.TextSize = _textHeight;
				Extents2d extents = textStyle.ExtentsBox(text, false, true, wd);
				textStyle.Dispose();
				// With _defaultSize 8 and a text width of 2, x = 0 - 4 - 1 = -5, which centres the
				// label in the box left of the grid.
				Point3d textPos = new Point3d(position.X - boxWidth / 2 - (extents.MaxPoint.X - extents.MinPoint.X) / 2, position.Y - boxHeight / 2 - (extents.MaxPoint.Y - extents.MinPoint.Y) / 2, position.Z);
				wd.Geometry.Polyline(collection, normal, IntPtr.Zero);
				wd.Geometry.Text(textPos, normal, Vector3d.XAxis, _textHeight, 1, 0, text);
				return true;
			}
			
			/// <summary>
			/// The sizes are read at once, so the overrule is ready to draw as soon as it is
			/// registered.
			/// </summary>
			public BlockReferenceOverrule(AlxdGrid.AlxdSpreadSheet value)
			{
				_ssh = value;
				UpdateParamsBySSH();
			}
			/// <summary>
			/// Slot 0x28 is unboxed as a double and used as the header text height. A slot holding
			/// another type makes the cast throw.
			/// </summary>
			public bool UpdateParamsBySSH()
			{
				_defaultSize = (double) _ssh.AlxdSpreadSheetStyle[0x26];
				_textHeight = (double) _ssh.AlxdSpreadSheetStyle[0x28];
				return true;
			}
			/// <summary>
			/// Draws only for a BlockReference that has Bounds. It saves the fill and colour
			/// traits, draws unfilled boxes in colour index 1 (red) under the block's transform,
			/// then pops the transform and restores the traits.
			/// </summary>
			public override bool WorldDraw(Drawable drawable, WorldDraw wd)
			{
				Entity ent = drawable as Entity;
				if (ent != null)
				{
					BlockReference bl = ent as BlockReference;
					if (bl != null)
					{
						// Style values are read again on every draw, so a changed box size or text
						// height shows after the next regen.
						UpdateParamsBySSH();
						Vector3d normal = bl.Normal;
						Matrix3d mtx = bl.BlockTransform;
						Extents3d? extents = bl.Bounds;
						if (extents.HasValue)
						{
							Point3d maxPoint = extents.Value.MaxPoint;
							Point3d minPoint = extents.Value.MinPoint;

							Point3dCollection collection = new Point3dCollection();
							collection.Add(new Point3d(minPoint.X, minPoint.Y, minPoint.Z));
							collection.Add(new Point3d(maxPoint.X, maxPoint.Y, maxPoint.Z));

							// The traits are saved and restored afterwards, so the forced fill and
							// colour do not affect the block's own graphics.
							FillType fillType = wd.SubEntityTraits.FillType;
							short color = wd.SubEntityTraits.Color;

							wd.SubEntityTraits.FillType = FillType.FillNever;
							wd.SubEntityTraits.Color = 1;
							// Pushing BlockTransform lets the header boxes use block-local
							// coordinates and follow the reference's position, rotation and scale.
							wd.Geometry.PushModelTransform(mtx);
							
							int colCount = _ssh.AlxdColumns.Count;
							for (int i = 0; i < colCount; i++)
							{
								DrawHorBox(i, normal, wd);
							}

							int rowCount = _ssh.AlxdRows.Count;
							for (int j = 0; j < rowCount; j++)
							{
								DrawVerBox(j, normal, wd);
							}
							
							wd.Geometry.PopModelTransform();
							wd.SubEntityTraits.FillType = fillType;
							wd.SubEntityTraits.Color = color;
						}
					}
				}
				// Returning the base result means the block's normal graphics are drawn as well as
				// the headers.
				return base.WorldDraw(drawable, wd);
			}

		}

		

		#region Executor to .NET code
		/// <summary>
		/// LISP entry. Arguments can give an entity (ObjectId or hex handle text) and/or a point;
		/// for each kind, the last value seen wins. An id of a recognised grid opens it, refreshes
		/// and saves it, optionally selects the cell under the point, and runs the editor loop.
		/// Otherwise, a point creates a new grid there. Returns true on success, false for nil
		/// arguments.
		/// </summary>
		[Autodesk.AutoCAD.Runtime.LispFunction("alxdat", "alxdat")]
		public bool ADS_AlxdAt(ResultBuffer args)
		{			
			bool res = false;
			if (args != null)
			{
//				Checking arguments
				Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
				Database db = doc.Database;
				ObjectId objectId = new ObjectId();
				Point3d point = new Point3d();
				bool _isObjectId = false;
				bool _isPoint = false;
				bool _edit = false;
				// Each value is handled by its type code only; values with other type codes are
				// ignored.
				TypedValue[] values = args.AsArray();
				foreach (TypedValue value in values)
				{
					switch (value.TypeCode)
					{
						// DXF and LISP type codes are paired, so an entity or point is accepted
						// whichever way the caller encodes it.
						case (short) DxfCode.FirstEntityId:
						case (short) LispDataType.ObjectId:
							objectId = (ObjectId) value.Value;
							_isObjectId = true;
							break;
						case (short) DxfCode.Handle:
						case (short) LispDataType.Text:
							// Any text argument is read as a hexadecimal handle; for example,
							// "1F4" gives 500.
							Int64 adr = Convert.ToInt64(value.Value.ToString(), 16);
							Handle hand = new Handle(adr);
							// createIfNotFound is false, so no new id is made for an unknown
							// handle.
							objectId = db.GetObjectId(false, hand, 0);
							_isObjectId = true;
							break;
						case (short) DxfCode.XCoordinate:
						case (short) LispDataType.Point3d:
							point = (Point3d) value.Value;
							_isPoint = true;
							break;
					}
				}
				// The COM application and a new grid slot are only created when at least one
				// usable argument was found.
				if (_isObjectId || _isPoint)
				{
					AlxdApplication app = (AlxdApplication) Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("0da62dc9-b4c4-495b-a819-fd451c346a1f")));
					AlxdEditor editor = app.AlxdEditor;
					AlxdSpreadSheets alxdSpreadSheets = editor.AlxdSpreadSheets;
					// The grid slot is added before anyone knows whether the id is a grid or
					// whether a new grid will be created.
					int newIndex = alxdSpreadSheets.Add();
					AlxdGrid.AlxdSpreadSheet alxdSpreadSheet = alxdSpreadSheets[newIndex];
					// Edit exist grid
					if (_isObjectId)
					{
						// Recognition takes the 64-bit id whatever the OS bitness, as elsewhere in
						// this class.
						if (app.IsATableBlockReference(objectId.OldIdPtr.ToInt64()))
						{
							if (System.Environment.Is64BitOperatingSystem)
							{
								alxdSpreadSheet.BlockReferenceID = objectId.OldIdPtr.ToInt64();
							}
							else
							{
								alxdSpreadSheet.BlockReferenceID32 = objectId.OldIdPtr.ToInt32();
							}
							alxdSpreadSheet.ReadFromDictionary();
							alxdSpreadSheet.Recalculate();
							alxdSpreadSheet.RedrawBlockDefinition();
							alxdSpreadSheet.WriteToDictionary();
							alxdSpreadSheets.Active = newIndex;
							if (_isPoint)
							{
								ObjectId objId = new ObjectId(System.Environment.Is64BitOperatingSystem
								                              ? (IntPtr) alxdSpreadSheet.BlockDefinitionID
								                              : (IntPtr) alxdSpreadSheet.BlockDefinitionID32);
								using (Transaction tr = doc.TransactionManager.StartTransaction())
								{
									try
									{
										BlockTableRecord blkTblRec = (BlockTableRecord) tr.GetObject(objId, OpenMode.ForRead);
										Point3d origin = blkTblRec.Origin;
										
										BlockReference acBlkRef = (BlockReference) tr.GetObject(objectId, OpenMode.ForRead);
										Matrix3d mtx = acBlkRef.BlockTransform;
										tr.Commit();
										// Maps the world point into block space with the inverse
										// BlockTransform, then shifts it by the definition origin.
										// For a reference inserted unrotated and unscaled at
										// (100,50) with origin (0,0), the world point (112,47)
										// becomes (12,-3).
										Point3d tgPoint = point.TransformBy(mtx.Inverse());
										tgPoint += origin.GetAsVector();

										AlxdSpreadSheetSelections selections = alxdSpreadSheet.AlxdSpreadSheetSelections;
										// The cell under that point becomes selection 0, and it is
										// also set as both the anchor and the moving corner of the
										// selection.
										selections[0].MakeFromDrawingPoint(tgPoint.X, tgPoint.Y);
										selections.CurrentCell = selections[0];
										selections.LastSelectedCell = selections[0];
									}
									catch
									{
										tr.Abort();
									}
								}
								// Clearing the flag stops the create-new branch below from running
								// for an existing grid.
								_isPoint = false;
							}
							_edit = true;
							res = true;
						}
					}
					// Create new grid
					if (_isPoint)
					{
						// Create-new branch. It runs for a point alone, and also when an id was
						// given but not recognised and a point was given too.
						alxdSpreadSheet.CreateBlockDefinition();
						alxdSpreadSheet.RedrawBlockDefinition();
						
						using (Transaction acTrans = doc.TransactionManager.StartTransaction())
						{
							try
							{
								ObjectId objId;
								if (System.Environment.Is64BitOperatingSystem)
								{
									objId = new ObjectId((IntPtr) alxdSpreadSheet.BlockDefinitionID);
								}
								else
								{
									objId = new ObjectId((IntPtr) alxdSpreadSheet.BlockDefinitionID32);
								}
								
								// The reference is inserted directly at the given point, with no
								// UCS transform and no jig, and is appended to the current space.
								BlockReference acBlkRef = new BlockReference(point, objId);
								// Add our entity to the model space.
								BlockTableRecord modelBlkTblRec = (BlockTableRecord) acTrans.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
								
								modelBlkTblRec.AppendEntity(acBlkRef);
								acTrans.AddNewlyCreatedDBObject(acBlkRef, true);
								doc.TransactionManager.QueueForGraphicsFlush();
								acTrans.Commit();
							
								if (System.Environment.Is64BitOperatingSystem)
								{
									alxdSpreadSheet.BlockReferenceID = acBlkRef.ObjectId.OldIdPtr.ToInt64();
								}
								else
								{
									alxdSpreadSheet.BlockReferenceID32 = acBlkRef.ObjectId.OldIdPtr.ToInt32();
								}
								
								alxdSpreadSheet.Recalculate();
								alxdSpreadSheet.RedrawBlockDefinition();
								alxdSpreadSheet.WriteToDictionary();
								editor.AlxdSpreadSheets.Active = newIndex;
								res = true;
							}
							catch
							{
								acTrans.Abort();
							}
						}
					}
					
					// Start to edit
					if (_edit)
					{
						// The editor loop runs only for an existing grid. A newly created grid
						// returns true without opening the editor.
						editor.Open();
						SRV_ShowEditorWndProc(app);
						editor.Close();
					}
					app.Quit();
					Marshal.FinalReleaseComObject(app);
				}
			}
			return res;
		}
		#endregion Executor to .NET code
	}
}
