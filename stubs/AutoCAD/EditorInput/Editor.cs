// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// The command line of a document. Every prompt is answered by a typed line on standard
    /// input: "x,y" or "x,y,z" a point, a number a distance or an angle (degrees), a word a keyword
    /// (full name or capital letters) or a string, an empty line Enter, the end of input Cancel;
    /// in a drag, "~x,y" moves the cursor without a click.
    /// </summary>
    public sealed partial class Editor
    {
        private readonly Document _document;

        internal Editor(Document document)
        {
            _document = document;
        }

        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        public void WriteMessage(string message, params object[] parameter)
        {
            Console.Write(parameter == null || parameter.Length == 0 ? message : string.Format(message, parameter));
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                string line = CommandLine.Ask(options.Message);
                if (line == null) return new PromptPointResult(PromptStatus.Cancel);
                if (line.Length == 0) return new PromptPointResult(PromptStatus.None);
                string keyword = CommandLine.MatchKeyword(line, options.KeywordList);
                if (keyword != null) return new PromptPointResult(PromptStatus.Keyword, default, keyword);
                if (CommandLine.TryPoint(line, out var point)) return new PromptPointResult(PromptStatus.OK, point);
                CommandLine.Invalid();
            }
        }

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));

        public PromptResult GetString(PromptStringOptions options)
        {
            string line = CommandLine.Ask(options.Message);
            if (line == null) return new PromptResult(PromptStatus.Cancel);
            if (line.Length == 0)
            {
                return options.UseDefaultValue && options.DefaultValue != null
                    ? new PromptResult(PromptStatus.OK, options.DefaultValue)
                    : new PromptResult(PromptStatus.None, "");
            }

            string keyword = CommandLine.MatchKeyword(line, options.KeywordList);
            if (keyword != null) return new PromptResult(PromptStatus.Keyword, keyword);
            return new PromptResult(PromptStatus.OK, line);
        }

        public PromptFileNameResult GetFileNameForOpen(PromptOpenFileOptions options)
        {
            string line = CommandLine.Ask(options.Message);
            if (line == null) return new PromptFileNameResult(PromptStatus.Cancel);
            if (line.Length == 0) return new PromptFileNameResult(PromptStatus.None);
            return new PromptFileNameResult(PromptStatus.OK, line.Trim('"'));
        }

        /// <summary>"all" selects every entity of model space; otherwise hex handles separated by spaces.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            string line = CommandLine.Ask(options?.MessageForAdding ?? "Select objects: ");
            if (line == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
            var database = _document.Database;
            var found = new List<ObjectId>();
            if (string.Equals(line, "all", StringComparison.OrdinalIgnoreCase))
            {
                found.AddRange(ModelSpaceEntities());
            }
            else
            {
                foreach (var word in line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!long.TryParse(word, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long handle)) continue;
                    ObjectId id;
                    try { id = database.GetObjectId(false, new Handle(handle), 0); }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                    if (id.Object is Entity && !id.IsErased && !found.Contains(id)) found.Add(id);
                }
            }

            return found.Count == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(found));
        }

        /// <summary>The entities of model space that pass the filter (the layer name).</summary>
        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            var found = ModelSpaceEntities().Where(id =>
            {
                var entity = (Entity)id.Object;
                return filter.Value.All(tv => tv.TypeCode != (int)DxfCode.LayerName ||
                    string.Equals(entity.Layer, Convert.ToString(tv.Value, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase));
            }).ToList();
            return found.Count == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(found));
        }

        private IEnumerable<ObjectId> ModelSpaceEntities()
        {
            var database = _document.Database;
            var blockTable = (BlockTable)database.BlockTableId.Object;
            var modelSpace = (BlockTableRecord)blockTable[BlockTableRecord.ModelSpace].Object;
            return modelSpace.Where(id => id.Object is Entity).ToList();
        }

        /// <summary>
        /// Reads one typed line through the jig's Sampler; when that input and the Sampler are OK,
        /// Update runs once. A move of the cursor ("~x,y") then goes on reading input for the same
        /// drag, as a mouse move does; any other input ends the drag.
        /// </summary>
        public PromptResult Drag(Jig jig)
        {
            var prompts = new JigPrompts();
            var samplerStatus = jig.RunSampler(prompts);
            var result = prompts.LastResult;
            if (result == null) return new PromptResult(PromptStatus.Cancel);
            switch (result.Status)
            {
                case PromptStatus.Keyword:
                    return new PromptResult(PromptStatus.Keyword, result.StringResult);
                case PromptStatus.None:
                    return new PromptResult(PromptStatus.None);
                case PromptStatus.OK:
                    if (samplerStatus == SamplerStatus.Cancel) return new PromptResult(PromptStatus.Cancel);
                    if (samplerStatus == SamplerStatus.OK) jig.RunUpdate();
                    return prompts.IsCursorMove ? Drag(jig) : new PromptResult(PromptStatus.OK);
                default:
                    return new PromptResult(PromptStatus.Cancel);
            }
        }
    }
}
