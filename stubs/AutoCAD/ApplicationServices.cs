// Stand-in for the drawing program's application objects (Autodesk.AutoCAD.ApplicationServices),
// which can't be had here: one open document from the start, system variables kept in memory, and
// a message hook that nothing raises, since there is no window.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        private static readonly Dictionary<string, object> SystemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) {{"USERS5", ""}};

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static event PreTranslateMessageEventHandler PreTranslateMessage;

        public static object GetSystemVariable(string name)
        {
            return SystemVariables[name];
        }

        public static void SetSystemVariable(string name, object value)
        {
            SystemVariables[name] = value;
        }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; } = new Document();
    }

    public class Document
    {
        internal Document()
        {
            Database = new Database();
            Editor = new Editor(Database);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public TransactionManager TransactionManager { get; } = new TransactionManager();

        /// <summary>
        /// Writes the string to the command line.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            Editor.WriteMessage("\n" + command);
        }
    }

    /// <summary>
    /// A window message, as the drawing program hands it to the hook.
    /// </summary>
    public struct MSG
    {
        public int message;
        public IntPtr lParam;
    }

    public class PreTranslateMessageEventArgs : EventArgs
    {
        public MSG Message { get; }
    }

    public delegate void PreTranslateMessageEventHandler(object sender, PreTranslateMessageEventArgs e);
}
