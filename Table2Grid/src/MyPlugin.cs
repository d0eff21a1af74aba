/*
 * On load, writes a one-line banner to the active drawing's command line; unloading does nothing.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;

namespace Table2Grid
{
    public class MyPlugin : IExtensionApplication
    {
        #region IExtensionApplication Members

        void IExtensionApplication.Initialize()
        {
            Document d = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            // The active document may be null if no drawing is open at load time, so the
            // null-conditional calls skip the message instead of throwing.
            Editor e = d?.Editor;
            e?.WriteMessage("\nATable Table2Grid 1.0 Copyright 2012 Sample Author");
        }

        void IExtensionApplication.Terminate()
        {
        }
		
		#endregion
    }
}
