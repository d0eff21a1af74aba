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
            // Type code 5005 marks each value as a text string for the LISP caller; the order
            // caption, description, handler name is the order the caller reads them.
            ResultBuffer result = new ResultBuffer(
               new TypedValue(5005, "Импорт из таблицы AutoCAD..."),
               new TypedValue(5005, "Импорт таблицы AutoCAD в текущую таблицу ATable"),
               new TypedValue(5005, "lorlatro:atInterfaceTable2Grid")
            );
			
            return result;
        }
    }
}
