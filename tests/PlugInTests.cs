/*
 * Runs the host program in this process and checks what it prints. Run puts the typed script on
 * Console.In and a StringWriter on Console.Out, calls Host.Program.Main, and returns the whole
 * printout. Every test then searches that text with substrings or regular expressions. NewTable
 * places a table through the script form of alxdat and reads its handle from the printout. Sizes
 * collects the size reports for one handle, and EntitiesInModelSpace counts entities through a
 * read-only transaction. Tests compare counts taken before and after a run, and they work on
 * tables they create themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the host example in this process on typed input, as a user would, and reads what it
    /// prints. The drawing is shared by the tests, so each makes the tables it needs.
    /// </summary>
    public class PlugInTests
    {
        private static string Run(string input)
        {
            return Run(new StringReader(input));
        }

        /// <summary>
        /// Console.Out is put back in finally, so even when Main throws, later tests and the runner
        /// print to the real console again. Console.In stays on the given reader after the call.
        /// </summary>
        private static string Run(TextReader input)
        {
            TextWriter stdout = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetIn(input);
            Console.SetOut(output);
            try
            {
                Host.Program.Main();
            }
            finally
            {
                Console.SetOut(stdout);
            }
            return output.ToString();
        }

        /// <summary>
        /// A new table placed at the origin; its handle.
        /// </summary>
        private static string NewTable()
        {
            // Takes the first bracketed handle printed after "Table", which for a single script
            // call is the table it has just placed.
            return Regex.Match(Run("(alxdat '(0.0 0.0 0.0))"), @"Table \[(\w+)\]").Groups[1].Value;
        }

        private static int EntitiesInModelSpace()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // The transaction is disposed without Commit and only reads, so counting leaves the
            // drawing as it was.
            using (Transaction tr = doc.TransactionManager.StartTransaction())
                return ((BlockTableRecord) tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead)).Count();
        }

        private static List<string> Sizes(string output, string handle)
        {
            // Returns the sizes in printed order, so a test can check a whole sequence of edits.
            // For example, RibbonColumnsAndRowsOperations expects nine reports running from 3 x 3
            // to 6 x 6.
            return Regex.Matches(output, @"Table \[" + handle + @"\]: (\d+ x \d+)").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
        }

        /// <summary>
        /// A reader that samples the USERS5 system variable each time the host asks for a line.
        /// This shows what the variable held while a prompt was waiting, not only after the run.
        /// </summary>
        private class RecordingUsers5 : StringReader
        {
            internal readonly List<object> Seen = new List<object>();

            internal RecordingUsers5(string input) : base(input)
            {
            }

            public override string ReadLine()
            {
                // Sampled before the line is handed over, so each entry is the value at the moment
                // of that prompt.
                Seen.Add(Application.GetSystemVariable("USERS5"));
                return base.ReadLine();
            }
        }

        [Fact]
        public void LoadPrintsTheFourBanners()
        {
            string output = Run("");
            Assert.Contains("ATable Editor 8.0", output);
            Assert.Contains("GalteNix 2.0", output);
            Assert.Contains("ATable Style Manager 8.0", output);
            Assert.Contains("ATable Table2Grid 1.0", output);
            // Loaded with no drawing open, the plug-ins load without their banners.
            // The drawing program's own side closes drawings, so the test reaches the stand-in's field.
            FieldInfo active = typeof(DocumentCollection).GetField("<MdiActiveDocument>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // MdiActiveDocument offers no setter, so the active document is cleared through its
            // field. It is restored in finally because every later test needs this same drawing
            // open.
            active.SetValue(Application.DocumentManager, null);
            try
            {
                Assert.DoesNotContain("ATable Editor 8.0", Run(""));
            }
            finally
            {
                active.SetValue(Application.DocumentManager, doc);
            }
        }

        [Fact]
        public void AlxdatPlacesANewTableAndOpensTheEditor()
        {
            int before = EntitiesInModelSpace();
            // The typed session is the command, an insertion point, then x to leave the editor
            // that opens on the new table.
            string output = Run("ALXDAT\n10,20\nx\n");
            string handle = Regex.Match(output, @"Table \[(\w+)\]: 3 x 3").Groups[1].Value;
            Assert.Contains("Table editor opened on Table [" + handle + "].\nSelected A1", output);
            Assert.Contains("Table editor closed.", output);
            // Exactly one entity is added, however many tables earlier tests left in the drawing.
            Assert.Equal(before + 1, EntitiesInModelSpace());
        }

        [Fact]
        public void DragStylePropertiesAndJustifyChangeTheNewTable()
        {
            // The input runs in this order: load style Standard, try a style that does not exist,
            // answer the style prompt with an empty line (which cancels), set one property and end
            // with an empty line, justify top right, place at 0,0, and exit.
            string output = Run("ALXDAT\ns\nStandard\ns\nNope\ns\n\np\n0x26=12\n\nj\ntr\n0,0\nx\n");
            Assert.Contains("ATable style [Standard] loaded successfully.", output);
            Assert.Contains("Failed to load ATable style [Nope].", output);
            Assert.Contains("Cancelled.", output);
            Assert.Matches(@"Table \[\w+\]: 3 x 3, Justify=TopRight 0x20=20 0x21=8 0x26=12 ", output);
        }

        [Fact]
        public void DragEditRibbonAndRecalculatePickPlacedTables()
        {
            string handle = NewTable();
            Assert.Contains("Table editor opened on Table [" + handle + "]", Run("ALXDAT\ne\n" + handle + "\nx\n"));
            Assert.Contains("Text \"A\"", Run("ALXDAT\nr\n" + handle + "\nx\n"));
            // Recalculate prints the table's size twice and returns without opening the editor,
            // unlike e and r.
            string recalculated = Run("ALXDAT\nrecalculate\n" + handle + "\n");
            Assert.Equal(2, Sizes(recalculated, handle).Count);
            Assert.DoesNotContain("Table editor opened", recalculated);
        }

        [Fact]
        public void DragExitOrCancelKeepsNoTable()
        {
            int before = EntitiesInModelSpace();
            // Three sessions place nothing: x exits, *Cancel* cancels, and the last ALXDAT meets
            // the end of the input.
            Run("ALXDAT\nx\nALXDAT\n*Cancel*\nALXDAT\n");
            Assert.Equal(before, EntitiesInModelSpace());
        }

        [Fact]
        public void AlxdatOpensPreselectedTablesOnce()
        {
            string first = NewTable(), second = NewTable();
            // The pick set lists first twice, so its second appearance reports it as already
            // opened while second still opens.
            string output = Run("PICK " + first + " " + second + " " + first + "\nALXDAT\nx\n");
            Assert.Contains("ATable [" + first + "] already opened.", output);
            Assert.Contains("Table editor opened on Table [" + second + "]", output);
        }

        [Fact]
        public void EditorOptions()
        {
            string handle = NewTable();
            // z and p run transparent zoom and pan. o on the table being edited reports it already
            // opened, and i reports it already inserted.
            string output = Run("PICK " + handle + "\nALXDAT\nz\np\no\n" + handle + "\ni\nx\n");
            Assert.Contains("\n'Zoom ", output);
            Assert.Contains("\n'Pan ", output);
            Assert.Contains("ATable [" + handle + "] already opened.", output);
            Assert.Contains("ATable [" + handle + "] already inserted.", output);
            Assert.Contains("Table editor closed.", output);
        }

        [Fact]
        public void RibbonDrawsCentredHeadersAndRestoresUsers5()
        {
            string handle = NewTable();
            Application.SetSystemVariable("USERS5", "mine");
            RecordingUsers5 input = new RecordingUsers5("ALXDAT\nr\n" + handle + "\nx\n");
            string output = Run(input);
            // TextStyle measures each character TextSize wide, here 2.5. Header letters are
            // centred in 20-wide columns: A at 10 - 1.25 = 8.75, C at 50 - 1.25 = 48.75. Rows are
            // 8 high, so row 1 centres at -4 and its text sits at -4 - 1.25 = -5.25.
            Assert.Contains("Text \"A\" at 8.75,3.75", output);
            Assert.Contains("Text \"C\" at 48.75,3.75", output);
            Assert.Contains("Text \"1\" at -6.25,-5.25", output);
            Assert.Contains("Text \"3\" at -6.25,-21.25", output);
            // While the editor waited for input, USERS5 held ATABLEOPENED, and after the run the
            // value set before is back.
            Assert.Contains("ATABLEOPENED", input.Seen);
            Assert.Equal("mine", Application.GetSystemVariable("USERS5"));
        }

        [Fact]
        public void RibbonHeaderLettersGoOnPastZ()
        {
            string handle = NewTable();
            // Adding 24 columns to the default 3 gives 27. The ribbon is then reopened so the
            // headers are drawn again.
            string output = Run("ALXDAT\nr\n" + handle + "\nc\nma\n24\nx\nx\nALXDAT\nr\n" + handle + "\nx\n");
            // Column 26 spans 500..520, so Z sits at 510 - 1.25 = 508.75. Column 27 spans
            // 520..540, and the two-letter AA is 5 wide, so it sits at 530 - 2.5 = 527.5.
            Assert.Contains("Text \"Z\" at 508.75,3.75", output);
            Assert.Contains("Text \"AA\" at 527.5,3.75", output);
        }

        [Fact]
        public void RibbonStyleGroupSetsAndStoresSixSettings()
        {
            string handle = NewTable();
            // The first value 0 is rejected and 4 is taken. The last b is cancelled. Reopening
            // through the script by handle prints the settings stored in the table.
            string output = Run("ALXDAT\nr\n" + handle + "\ns\nds\n0\n4\nj\nbl\nb\noutside\nfc\non\ntf\nstretch\ntt\nmtext\nb\n*Cancel*\nx\nx\n"
                                + "(alxdat '(5 . \"" + handle + "\"))\nx\n");
            Assert.Contains("Value must be positive and nonzero.", output);
            // Only the text after the last script call is checked, so earlier printouts of the
            // same settings cannot satisfy it.
            string reopened = output.Substring(output.LastIndexOf("(alxdat", StringComparison.Ordinal));
            Assert.Contains("Justify=BottomLeft 0x20=20 0x21=8 0x26=4 0x28=2.5 0x30=Outside 0x31=On 0x32=Stretch 0x33=Mtext", reopened);
        }

        [Fact]
        public void RibbonColumnsAndRowsOperations()
        {
            string handle = NewTable();
            // Read from the sizes, the c group changes the first number and the r group the
            // second. a and i each add one, d removes one, and ma rejects abc before adding 2.
            string output = Run("ALXDAT\nr\n" + handle + "\nc\na\ni\nd\nma\nabc\n2\nx\nr\na\ni\nd\nma\n2\nx\nx\n");
            Assert.Contains("Requires an integer value.", output);
            Assert.Equal(new[] {"3 x 3", "4 x 3", "5 x 3", "4 x 3", "6 x 3", "6 x 4", "6 x 5", "6 x 4", "6 x 6"}, Sizes(output, handle));
        }

        [Fact]
        public void ScriptAlxdatCreatesOrOpensTables()
        {
            string created = Run("(alxdat '(40.0 50.0 0.0))\n");
            string handle = Regex.Match(created, @"Table \[(\w+)\]").Groups[1].Value;
            // The script form returns T and leaves the prompt at Command without opening the
            // editor.
            Assert.EndsWith("\nT\nCommand: \n", created);
            Assert.DoesNotContain("Table editor opened", created);
            // The table sits at 40,50 with 20-wide columns and 8-high rows. The point 65,40 falls
            // in column 60..80 and row 42..34, so cell B2 is selected.
            string opened = Run("(alxdat '(5 . \"" + handle + "\") '(65.0 40.0 0.0))\nx\n");
            Assert.Contains("Table editor opened on Table [" + handle + "].\nSelected B2", opened);
            Assert.EndsWith("\nT\nCommand: \n", opened);
            Assert.Contains("Table editor opened on Table [" + handle + "]", Run("(alxdat \"" + handle + "\")\nx\n"));
            // An entity name, as (handent) gives it, has no typed form at the host's prompt.
            ObjectId id = Application.DocumentManager.MdiActiveDocument.Database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
            // The editor opened by the direct call reads its x from Console.In, so the reader is
            // set here before the call.
            Console.SetIn(new StringReader("x\n"));
            Assert.True(new GridEditor.MyCommands().ADS_AlxdAt(new ResultBuffer(new TypedValue((int) LispDataType.ObjectId, id))));
        }

        [Fact]
        public void ScriptAlxdatWithAHandleThatIsNoTableGivesNil()
        {
            // Neither handle names a table, so each call prints nil.
            string output = Run("(alxdat '(5 . \"20\"))\n(alxdat '(5 . \"FFFFFF\"))\n");
            Assert.Equal(2, Regex.Matches(output, "\nnil\n").Count);
        }

        [Fact]
        public void SumAddsNumbers()
        {
            // 1 + 2 + 3.5 = 6.5.
            Assert.Contains("\n6.5\n", Run("(sum 1 2 3.5)\n"));
        }

        [Fact]
        public void SumReadsTextWithEitherSeparatorAndPoints()
        {
            // "1,5" is read as 1.5, so 1.5 + 2.5 = 4.0. A two-element list gives 3.0 and a
            // three-element list gives 6.0.
            string output = Run("(sum \"1,5\" \"2.5\")\n(sum '(1.0 2.0))\n(sum '(1.0 2.0 3.0))\n");
            Assert.Contains("\n4.0\n", output);
            Assert.Contains("\n3.0\n", output);
            Assert.Contains("\n6.0\n", output);
        }

        [Fact]
        public void SumproductMultipliesEntryByEntry()
        {
            // 1*3 + 2*4 = 11, and plain numbers multiply to 2*3 = 6.
            string output = Run("(sumproduct '(1 2) '(3 4))\n(sumproduct 2 3)\n");
            Assert.Contains("\n11.0\n", output);
            Assert.Contains("\n6.0\n", output);
        }

        [Fact]
        public void SumproductOfUnevenRowsIsInvalid()
        {
            // Lists of different lengths print the message and give 0.0.
            Assert.Contains("Ranges of values is invalid.\n0.0\n", Run("(sumproduct '(1 2) '(3 4 5))\n"));
        }

        [Fact]
        public void AlxdatsShowsTheStyles()
        {
            Assert.Contains("Styles: Standard", Run("ALXDATS\n"));
        }

        [Fact]
        public void Table2GridGivesItsMenuEntry()
        {
            string entry = "(\"Импорт из таблицы AutoCAD...\" \"Импорт таблицы AutoCAD в текущую таблицу ATable\" \"lorlatro:atInterfaceTable2Grid\")";
            // The entry is printed once by the script function and once by the typed command,
            // hence two matches.
            string output = Run("(c:atExchangeTable2Grid)\nATEXCHANGETABLE2GRID\n");
            Assert.Equal(2, Regex.Matches(output, Regex.Escape(entry)).Count);
        }
    }
}
