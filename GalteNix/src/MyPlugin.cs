/*
 * Registers as an AutoCAD extension application and prints a banner line to the active document's
 * command line when loaded. Unloading does nothing.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
 
namespace GalteNix
{
  public class MyPlugin : IExtensionApplication
  {
    void IExtensionApplication.Initialize()
    {
      Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
      // When no document is active, the null-conditional operators skip the message.
      Autodesk.AutoCAD.EditorInput.Editor ed = doc?.Editor;
      ed?.WriteMessage("\nGalteNix 2.0 Copyright 2012 Sample Author");
    }
 
    void IExtensionApplication.Terminate()
    {
 
    }
  }
}
