/*
 * Defines an AutoCAD command that creates a COM object from a fixed class ID, opens its style
 * manager, then quits that object.
 */
using System;

using System.Runtime.InteropServices;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AlxdGrid;

namespace GridStyleManager
{
    public class MyCommands
    {
        [CommandMethod("AlxdGrid","alxdats","alxdats",CommandFlags.Modal)]
        public void MyCommand()
        {

            Type t = System.Type.GetTypeFromCLSID(new Guid("0DA62DC9-B4C4-495B-A819-FD451C346A1F"));
            AlxdApplication alxdApp = (AlxdApplication)Activator.CreateInstance(t);
            alxdApp.AlxdStyleManager.Show();
            // Quit is called after Show returns, so each run of the command shuts down the COM
            // instance it created.
            alxdApp.Quit();


        }
    }
}
