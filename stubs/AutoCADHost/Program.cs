// The stand-in for AutoCAD's command line: a console host that does AutoCAD's part in loading a
// plug-in and running its commands, and no more.
//
//   mono AutoCADHost.exe path/to/TalroRa.AutoCAD.dll < input.txt
//
// It loads the plug-in, creates the class named by [assembly: ExtensionApplication] and calls
// Initialize, then reads command names from standard input (one a line) and runs the method
// carrying [CommandMethod("NAME")] in the class named by [assembly: CommandClass]. The commands'
// prompts read the following lines of the same input. At the end of input it calls Terminate and
// prints the drawing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

namespace AutoCADHost
{
    internal static class Program
    {
        private static string _pluginDirectory;

        private static int Main(string[] args)
        {
            if (args.Length != 1 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("Usage: AutoCADHost <path of TalroRa.AutoCAD.dll>  (commands and answers on standard input)");
                return 2;
            }

            string pluginPath = Path.GetFullPath(args[0]);
            _pluginDirectory = Path.GetDirectoryName(pluginPath);

            // One copy of the stand-in: the plug-in's reference to "AutoCAD" binds to the one the
            // host already has; its other references load from the plug-in's folder.
            var hostApi = typeof(Database).Assembly;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                var name = new AssemblyName(e.Name);
                if (name.Name == hostApi.GetName().Name) return hostApi;
                var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
                if (loaded != null) return loaded;
                string candidate = Path.Combine(_pluginDirectory, name.Name + ".dll");
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            };

            ComponentManager.Ribbon = new RibbonControl();
            var document = Application.DocumentManager.MdiActiveDocument;
            Console.WriteLine("AutoCAD stand-in: " + document.Name);

            Assembly plugin;
            try
            {
                plugin = Assembly.LoadFrom(pluginPath);
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("Cannot load " + pluginPath + ": " + ex.Message);
                return 1;
            }

            Console.WriteLine("Loaded " + plugin.GetName().Name);
            IExtensionApplication application = InitializeExtension(plugin);
            var commands = FindCommands(plugin);
            var instances = new Dictionary<Type, object>();

            while (true)
            {
                Console.Write(Environment.NewLine + "Command: ");
                string line = CommandLine.ReadCommand();
                if (line == null) break;
                // AutoCAD gives these prefixes meanings of their own (the underscore for the
                // global name, the dot for the built-in command, the apostrophe for transparent
                // use); here they are only stripped, so "_NAME", ".NAME" and "'NAME" all run NAME.
                string name = line.Trim().TrimStart('_', '.', '\'');
                if (name.Length == 0) continue;
                if (!commands.TryGetValue(name, out var command))
                {
                    Console.WriteLine("Unknown command \"" + name.ToUpperInvariant() + "\".");
                    continue;
                }

                try
                {
                    object target = null;
                    if (!command.Method.IsStatic)
                    {
                        // One instance of the command class for the session.
                        if (!instances.TryGetValue(command.Class, out target))
                        {
                            // AutoCAD creates such an instance for each document; this host has a
                            // single document, so that comes to one instance per session.
                            target = Activator.CreateInstance(command.Class);
                            instances[command.Class] = target;
                        }
                    }

                    command.Method.Invoke(target, null);
                }
                catch (System.Exception ex)
                {
                    Report("command " + name.ToUpperInvariant(), ex);
                }
            }

            if (application != null)
            {
                try
                {
                    application.Terminate();
                }
                catch (System.Exception ex)
                {
                    Report("Terminate", ex);
                }
            }

            Console.WriteLine();
            PrintDrawing(document.Database);
            return 0;
        }

        private static IExtensionApplication InitializeExtension(Assembly plugin)
        {
            Type type = null;
            try
            {
                var attribute = plugin.GetCustomAttributes(typeof(ExtensionApplicationAttribute), false)
                    .Cast<ExtensionApplicationAttribute>().FirstOrDefault();
                type = attribute?.Type ?? LoadableTypes(plugin).FirstOrDefault(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract);
                if (type == null) return null;
                var application = (IExtensionApplication)Activator.CreateInstance(type);
                application.Initialize();
                return application;
            }
            catch (System.Exception ex)
            {
                Report("Initialize of " + (type?.FullName ?? plugin.GetName().Name), ex);
                return null;
            }
        }

        /// <summary>The CommandMethod names of the CommandClass types (of all types when none is named).</summary>
        private static Dictionary<string, (Type Class, MethodInfo Method)> FindCommands(Assembly plugin)
        {
            var commands = new Dictionary<string, (Type Class, MethodInfo Method)>(StringComparer.OrdinalIgnoreCase);
            var classes = plugin.GetCustomAttributes(typeof(CommandClassAttribute), false)
                .Cast<CommandClassAttribute>().Select(a => a.Type).ToList();
            if (classes.Count == 0) classes = LoadableTypes(plugin).ToList();
            foreach (var type in classes)
            {
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    MethodInfo[] methods;
                    try
                    {
                        methods = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                    }
                    catch (System.Exception)
                    {
                        continue;
                    }

                    foreach (var method in methods)
                    {
                        foreach (CommandMethodAttribute attribute in method.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                        {
                            if (!commands.ContainsKey(attribute.GlobalName))
                            {
                                commands[attribute.GlobalName] = (type, method);
                            }
                        }
                    }
                }
            }

            return commands;
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }

        private static void Report(string where, System.Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            Console.WriteLine();
            Console.WriteLine("Exception in " + where + ": " + ex.GetType().FullName + ": " + ex.Message);
            Console.WriteLine(ex.StackTrace);
        }

        // ---- the drawing at the end ----

        private static void PrintDrawing(Database database)
        {
            Console.WriteLine("Drawing " + Application.DocumentManager.MdiActiveDocument.Name + ", model space:");
            var blockTable = (BlockTable)Open(database.BlockTableId);
            var modelSpace = (BlockTableRecord)Open(blockTable[BlockTableRecord.ModelSpace]);
            int count = 0;
            foreach (ObjectId id in modelSpace)
            {
                PrintEntity((Entity)Open(id), 1, new HashSet<ObjectId>());
                count++;
            }

            Console.WriteLine(count + " entities.");
        }

        private static DBObject Open(ObjectId id)
        {
            using (var transaction = id.Database.TransactionManager.StartTransaction())
            {
                return transaction.GetObject(id, OpenMode.ForRead, true);
            }
        }

        private static void PrintEntity(Entity entity, int depth, HashSet<ObjectId> blocksOpen)
        {
            string indent = new string(' ', depth * 2);
            var line = new StringBuilder(indent);
            line.Append(entity.GetType().Name).Append(" handle=").Append(entity.Handle).Append(" layer=\"").Append(entity.Layer).Append('"');
            switch (entity)
            {
                case BlockReference reference:
                    line.Append(" block=\"").Append(reference.Name).Append("\" position=").Append(P(reference.Position))
                        .Append(" rotation=").Append(N(reference.Rotation * 180 / Math.PI))
                        .Append(" scale=").Append(N(reference.ScaleFactors.X));
                    break;
                case DBText text:
                    line.Append(" text=\"").Append(text.TextString).Append("\" position=").Append(P(text.Position))
                        .Append(" height=").Append(N(text.Height)).Append(" rotation=").Append(N(text.Rotation * 180 / Math.PI));
                    break;
                case Table table:
                    line.Append(" position=").Append(P(table.Position)).Append(" rows=").Append(table.NumRows).Append(" columns=").Append(table.NumColumns);
                    break;
                case Polyline polyline:
                    line.Append(" closed=").Append(polyline.Closed).Append(" length=").Append(N(polyline.Length)).Append(" vertices=");
                    for (int i = 0; i < polyline.NumberOfVertices; i++)
                    {
                        line.Append(i == 0 ? "" : " ").Append(P2(polyline.GetPoint3dAt(i)));
                        double bulge = polyline.GetBulgeAt(i);
                        if (bulge != 0) line.Append("b").Append(N(bulge));
                    }

                    break;
                case Line l:
                    line.Append(" from=").Append(P(l.StartPoint)).Append(" to=").Append(P(l.EndPoint));
                    break;
                case Arc arc:
                    line.Append(" center=").Append(P(arc.Center)).Append(" radius=").Append(N(arc.Radius))
                        .Append(" angles=").Append(N(arc.StartAngle * 180 / Math.PI)).Append("..").Append(N(arc.EndAngle * 180 / Math.PI));
                    break;
                case Circle circle:
                    line.Append(" center=").Append(P(circle.Center)).Append(" radius=").Append(N(circle.Radius));
                    break;
            }

            Console.WriteLine(line);
            PrintExtensionData(entity, indent + "  ");

            if (entity is Table t)
            {
                for (int r = 0; r < t.NumRows; r++)
                {
                    var cells = Enumerable.Range(0, t.NumColumns).Select(c => t.Cells[r, c].TextString ?? "");
                    Console.WriteLine(indent + "  | " + string.Join(" | ", cells) + " |");
                }
            }

            if (entity is BlockReference blockReference && !blockReference.BlockTableRecord.IsNull && !blocksOpen.Contains(blockReference.BlockTableRecord))
            {
                blocksOpen.Add(blockReference.BlockTableRecord);
                var block = (BlockTableRecord)Open(blockReference.BlockTableRecord);
                foreach (ObjectId id in block)
                {
                    PrintEntity((Entity)Open(id), depth + 1, blocksOpen);
                }

                blocksOpen.Remove(blockReference.BlockTableRecord);
            }
        }

        /// <summary>The Xrecords of the extension dictionary; their values read as title/value pairs.</summary>
        private static void PrintExtensionData(DBObject obj, string indent)
        {
            if (obj.ExtensionDictionary.IsNull) return;
            var dictionary = (DBDictionary)Open(obj.ExtensionDictionary);
            foreach (DBDictionaryEntry entry in dictionary)
            {
                if (!(Open(entry.Value) is Xrecord xrecord)) continue;
                Console.WriteLine(indent + "Xrecord \"" + entry.Key + "\":");
                var values = xrecord.Data?.AsArray() ?? new TypedValue[0];
                for (int i = 0; i < values.Length; i += 2)
                {
                    string value = i + 1 < values.Length ? Convert.ToString(values[i + 1].Value, CultureInfo.InvariantCulture) : "";
                    Console.WriteLine(indent + "  " + Convert.ToString(values[i].Value, CultureInfo.InvariantCulture) + " = " + value);
                }
            }
        }

        private static string N(double value) => Math.Round(value, 4).ToString("0.####", CultureInfo.InvariantCulture);

        private static string P(Autodesk.AutoCAD.Geometry.Point3d p) => "(" + N(p.X) + "," + N(p.Y) + "," + N(p.Z) + ")";

        private static string P2(Autodesk.AutoCAD.Geometry.Point3d p) => "(" + N(p.X) + "," + N(p.Y) + ")";
    }
}
