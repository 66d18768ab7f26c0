// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here).
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// The members take the values 0 to 4 in declaration order here, while AutoCAD's PromptStatus
    /// gives them other numbers and has more members, so compare statuses only by name.
    /// </summary>
    public enum PromptStatus
    {
        None,
        OK,
        Keyword,
        Cancel,
        Error,
    }

    /// <summary>The answer to a prompt.</summary>
    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult = null)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value = default, string stringResult = null) : base(status, stringResult)
        {
            Value = value;
        }

        public Point3d Value { get; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value = 0, string stringResult = null) : base(status, stringResult)
        {
            Value = value;
        }

        public double Value { get; }
    }

    public class PromptFileNameResult : PromptResult
    {
        internal PromptFileNameResult(PromptStatus status, string stringResult = null) : base(status, stringResult) { }
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    /// <summary>Selected entities.</summary>
    public class SelectionSet
    {
        private readonly ObjectId[] _ids;

        internal SelectionSet(IEnumerable<ObjectId> ids)
        {
            _ids = new List<ObjectId>(ids).ToArray();
        }

        public int Count => _ids.Length;

        public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
    }

    /// <summary>A filter of typed values (code 8: the layer name).</summary>
    public class SelectionFilter
    {
        public SelectionFilter(TypedValue[] value)
        {
            Value = value ?? new TypedValue[0];
        }

        internal TypedValue[] Value { get; }
    }

    /// <summary>What a prompt shows and which keywords it takes.</summary>
    public abstract class PromptOptions
    {
        internal List<string> KeywordList = new List<string>();

        protected PromptOptions(string message)
        {
            Message = message;
        }

        public string Message { get; set; }

        /// <summary>
        /// The whole string is kept as the message and only the global keywords fill the list;
        /// AutoCAD also reads the bracketed keyword part of the message.
        /// </summary>
        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            KeywordList = CommandLine.SplitKeywords(globalKeywords);
        }
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }

        public bool AllowNone { get; set; }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }

        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public class PromptOpenFileOptions : PromptOptions
    {
        public PromptOpenFileOptions(string message) : base(message) { }

        public string Filter { get; set; }
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
    }
}
