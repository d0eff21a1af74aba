// The start: a short host that does the drawing program's part. It loads the four plug-ins built
// beside it, makes the grid engine's stand-in creatable, runs the load banners, then reads standard
// input a line at a time: a command, "PICK handle ..." for the pickfirst set, or a script call
// "(name arg ...)".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Host
{
    public static class Program
    {
        /// <summary>
        /// Each NAME here is loaded as NAME.dll from the program's folder, in this order. Each
        /// assembly's Initialize runs while its types are scanned, before the next assembly is
        /// loaded, so the load banners follow this order.
        /// </summary>
        private static readonly string[] PlugIns = {"GridEditor", "GalteNix", "GridStyleManager", "Table2Grid"};
        /// <summary>
        /// Keyed by the attribute's global name and matched without regard to case. A later plug-in
        /// that registers the same name replaces the earlier entry.
        /// </summary>
        private static readonly Dictionary<string, MethodInfo> Commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Script functions go here. One whose name starts with "c:" can also be run as a bare
        /// command word through Execute.
        /// </summary>
        private static readonly Dictionary<string, MethodInfo> Functions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        // One instance of each class, as the drawing program keeps one per document.
        private static readonly Dictionary<Type, object> Instances = new Dictionary<Type, object>();

        public static void Main()
        {
            // Registration runs before any plug-in assembly is loaded, so every Initialize below
            // runs after it.
            AlxdGrid.Registration.Register();
            Instances.Clear();
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string name in PlugIns)
            foreach (Type type in Assembly.LoadFrom(Path.Combine(folder, name + ".dll")).GetTypes())
            {
                // The instance made here is used only for Initialize and is not put in Instances,
                // so a command in the same class later gets a separate instance from Call.
                if (typeof(IExtensionApplication).IsAssignableFrom(type))
                    ((IExtensionApplication) Activator.CreateInstance(type)).Initialize();
                // GetMethods returns only public methods, so a command or function on a non-public
                // method is never registered.
                foreach (MethodInfo method in type.GetMethods())
                {
                    CommandMethodAttribute command = method.GetCustomAttribute<CommandMethodAttribute>();
                    LispFunctionAttribute function = method.GetCustomAttribute<LispFunctionAttribute>();
                    if (command != null) Commands[command.GlobalName] = method;
                    if (function != null) Functions[function.GlobalName] = method;
                }
            }
            // The loop ends only at the end of input, when ReadLine returns null.
            while (true)
            {
                Console.Write("\nCommand: ");
                string line = Console.ReadLine();
                if (line == null) break;
                // With redirected input the line is echoed after the prompt, so the output reads
                // like a typed session.
                if (Console.IsInputRedirected) Console.Write(line);
                try
                {
                    Execute(line.Trim());
                }
                catch (System.Exception e)
                {
                    // Any failure in a command, argument or handle is printed this way, and the
                    // next line is still read.
                    Console.Write("\n; error: " + e.Message);
                }
            }
            Console.WriteLine();
            // Mono prints an assertion when COM wrappers are still left for its own shutdown.
            Instances.Clear();
            // Clearing only drops the references. Collecting and then waiting for finalizers
            // releases those objects before the runtime shuts down.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        private static void Execute(string line)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            // Null separators split on any whitespace, and empty entries are dropped, so a blank
            // line gives no words and returns at once.
            string[] words = line.Split((char[]) null, StringSplitOptions.RemoveEmptyEntries);
            MethodInfo method;
            if (words.Length == 0) return;
            if (line.StartsWith("("))
            {
                // A token is a quoted string with its quotes, "(" or "'(", ")", or a run without
                // spaces, parentheses or apostrophes. For example, (f 1 "a b" '(2.0 3.0)) gives (,
                // f, 1, "a b", '(, 2.0, 3.0, ), ). A "." standing alone becomes its own token.
                List<string> tokens = Regex.Matches(line, "\"[^\"]*\"|'?\\(|\\)|[^\\s()']+").Cast<Match>().Select(m => m.Value).ToList();
                List<TypedValue> args = new List<TypedValue>();
                // Arguments start after "(" and the name and run to the call's closing ")", with
                // Parse moving the index forward. Without that ")" the index runs past the list,
                // and the exception is printed by Main.
                for (int at = 2; tokens[at] != ")";)
                    Parse(tokens, ref at, args);
                if (!Functions.TryGetValue(tokens[1], out method)) throw new System.Exception("no function definition: " + tokens[1]);
                // A call with no arguments passes null rather than an empty buffer.
                Console.Write("\n" + Show(Call(method, args.Count == 0 ? null : new ResultBuffer(args.ToArray()))));
            }
            else if (words[0].Equals("PICK", StringComparison.OrdinalIgnoreCase))
            {
                // Each word is read as a hexadecimal handle. Handles with no object give a null id
                // and are dropped without a message, while a word that is not hexadecimal throws.
                ed.SetImpliedSelection(words.Skip(1).Select(h => db.GetObjectId(false, new Handle(Convert.ToInt64(h, 16)), 0)).Where(id => !id.IsNull).ToArray());
            }
            else if (Commands.TryGetValue(words[0], out method))
            {
                // A command without UsePickSet gets an empty pickfirst set, so an earlier PICK
                // only reaches commands that declare it.
                if (!method.GetCustomAttribute<CommandMethodAttribute>().Flags.HasFlag(CommandFlags.UsePickSet))
                    ed.SetImpliedSelection(new ObjectId[0]);
                Call(method, null);
            }
            else if (Functions.TryGetValue("c:" + words[0], out method))
                Console.Write("\n" + Show(Call(method, null)));
            else
                Console.Write("\nUnknown command \"" + words[0].ToUpperInvariant() + "\".");
        }

        /// <summary>
        /// Calls through a compiled delegate: Mono warns on standard output when a reflection call
        /// as long as a command uses many handles.
        /// </summary>
        private static object Call(MethodInfo method, ResultBuffer args)
        {
            // One instance per declaring class is created on first use and reused afterwards, so
            // its fields last from one call to the next.
            if (!Instances.ContainsKey(method.DeclaringType)) Instances[method.DeclaringType] = Activator.CreateInstance(method.DeclaringType);
            ParameterExpression parameter = Expression.Parameter(typeof(ResultBuffer));
            // Every declared parameter receives the same buffer, so a method with no parameters is
            // called with none.
            Expression call = Expression.Call(Expression.Constant(Instances[method.DeclaringType]), method, method.GetParameters().Select(p => parameter));
            // A void method yields null, and any other result is boxed to object, so both fit one
            // delegate type.
            Expression result = method.ReturnType == typeof(void) ? Expression.Block(call, Expression.Constant(null)) : (Expression) Expression.Convert(call, typeof(object));
            // The delegate is compiled again on every call and is not kept.
            return Expression.Lambda<Func<ResultBuffer, object>>(result, parameter).Compile()(args);
        }

        /// <summary>
        /// One argument from tokens[at]: a number, "text", or a quoted list, which is a point when
        /// it holds two or three reals and a dotted pair '(code . value) when it has a dot.
        /// </summary>
        private static void Parse(List<string> tokens, ref int at, List<TypedValue> into)
        {
            string token = tokens[at++];
            if (token != "(" && token != "'(")
            {
                into.Add(Atom(token));
                return;
            }
            // A dotted pair is "(" code . value ")". For example, '(8 . "0") becomes TypedValue(8,
            // "0"), and at += 4 steps past the code, the dot, the value and the ")". Only the
            // value's Value is kept, not its type code.
            if (tokens[at + 1] == ".")
            {
                into.Add(new TypedValue(int.Parse(tokens[at]), Atom(tokens[at + 2]).Value));
                at += 4;
                return;
            }
            List<TypedValue> items = new List<TypedValue>();
            while (tokens[at] != ")")
                Parse(tokens, ref at, items);
            // This skips the list's own ")".
            at++;
            // All holds on an empty list, but its empty array matches neither point size, so '()
            // becomes a ListBegin/ListEnd pair. Integers become Int16 in Atom, so '(1 2) stays a
            // list, while '(1.0 2.0) becomes a Point2d.
            double[] xyz = items.All(i => i.TypeCode == (int) LispDataType.Double) ? items.Select(i => (double) i.Value).ToArray() : new double[0];
            if (xyz.Length == 2)
                into.Add(new TypedValue((int) LispDataType.Point2d, new Point2d(xyz[0], xyz[1])));
            else if (xyz.Length == 3)
                into.Add(new TypedValue((int) LispDataType.Point3d, new Point3d(xyz[0], xyz[1], xyz[2])));
            else
            {
                into.Add(new TypedValue((int) LispDataType.ListBegin, null));
                into.AddRange(items);
                into.Add(new TypedValue((int) LispDataType.ListEnd, null));
            }
        }

        private static TypedValue Atom(string token)
        {
            int integer;
            double real;
            // The regex keeps exactly one pair of quotes around text with none inside, so Trim
            // removes just that pair.
            if (token.StartsWith("\"")) return new TypedValue((int) LispDataType.Text, token.Trim('"'));
            // Values in short range become Int16 and larger ones Int32: 40000 gives Int32. A value
            // beyond int range fails here and becomes a Double below, so 3000000000 gives a
            // Double.
            if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out integer))
                return integer >= short.MinValue && integer <= short.MaxValue ? new TypedValue((int) LispDataType.Int16, (short) integer) : new TypedValue((int) LispDataType.Int32, integer);
            // The invariant culture makes "1.5" read the same in any locale. A bare symbol fails
            // both parses and throws.
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out real)) return new TypedValue((int) LispDataType.Double, real);
            throw new System.Exception("bad argument: " + token);
        }

        /// <summary>
        /// A result as the script language shows it.
        /// </summary>
        private static string Show(object result)
        {
            // Null and false both show as nil, as the script language has no separate false.
            if (result == null || false.Equals(result)) return "nil";
            if (true.Equals(result)) return "T";
            // The format shows at least one decimal and at most six, so 2 gives "2.0" and
            // 1.23456789 gives "1.234568".
            if (result is double) return ((double) result).ToString("0.0#####", CultureInfo.InvariantCulture);
            if (result is string) return "\"" + result + "\"";
            // A buffer shows as a parenthesized list, with each value shown by this same method.
            if (result is ResultBuffer) return "(" + string.Join(" ", ((ResultBuffer) result).AsArray().Select(v => Show(v.Value))) + ")";
            return Convert.ToString(result, CultureInfo.InvariantCulture);
        }
    }
}
