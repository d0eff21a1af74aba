using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;

namespace Table2Grid
{
	public class MyCommands
    {
        /// <summary>
        /// The c: prefix makes the function callable as a command by name.
        /// </summary>
        [LispFunction("c:atExchangeTable2Grid", "c:atExchangeTable2Grid")]
        public ResultBuffer CallFunction(ResultBuffer args)
        {
            // Each value goes to the LISP caller as a text string; the order caption, description,
            // handler name is the order the caller reads them.
            return new ResultBuffer(
               new TypedValue((int) LispDataType.Text, "Импорт из таблицы AutoCAD..."),
               new TypedValue((int) LispDataType.Text, "Импорт таблицы AutoCAD в текущую таблицу ATable"),
               new TypedValue((int) LispDataType.Text, "lorlatro:atInterfaceTable2Grid")
            );
        }
    }
}
