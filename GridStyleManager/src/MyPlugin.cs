/*
 * When AutoCAD loads the plugin, it prints a startup banner to the active drawing's command line;
 * unloading the plugin does nothing.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;

namespace GridStyleManager
{
    public class MyPlugin : IExtensionApplication
    {
        void IExtensionApplication.Initialize()
        {
            // Null-conditional access skips the banner when no document is open at load time.
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Editor;
            ed?.WriteMessage("\nATable Style Manager 8.0 Copyright 2001 - 2012 Example Software");
        }

        void IExtensionApplication.Terminate()
        {
        }
    }

}
