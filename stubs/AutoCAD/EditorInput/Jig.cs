// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here).
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum SamplerStatus
    {
        OK,
        NoChange,
        Cancel,
    }

    /// <summary>
    /// This stub declares only some of AutoCAD's input flags. For example, AnyBlankTerminatesInput,
    /// InitialBlankTerminatesInput and AcceptOtherInputString are absent here.
    /// </summary>
    [Flags]
    public enum UserInputControls
    {

        GovernedByOrthoMode = 1,

        NullResponseAccepted = 2,

        DoNotEchoCancelForCtrlC = 4,

        NoZeroResponseAccepted = 8,

        NoNegativeResponseAccepted = 16,

        Accept3dCoordinates = 32,

        AcceptMouseUpAsPoint = 64,

        GovernedByUCSDetect = 128,

        NoZDirectionOrtho = 256,

        UseBasePointElevation = 512,
    }

    /// <summary>
    /// AutoCAD's CursorType has many cursor shapes, such as Crosshair and RectangularCursor. This
    /// stub declares only RubberBand.
    /// </summary>
    public enum CursorType
    {

        RubberBand,
    }

    /// <summary>A drag: the editor feeds typed input through Sampler.</summary>
    public abstract class Jig
    {
        protected abstract SamplerStatus Sampler(JigPrompts prompts);

        internal SamplerStatus RunSampler(JigPrompts prompts) => Sampler(prompts);

        internal virtual void RunUpdate() { }
    }

    /// <summary>A drag of one entity, brought up to date by Update.</summary>
    public abstract class EntityJig : Jig
    {
        protected EntityJig(Entity entity)
        {
            Entity = entity;
        }

        protected Entity Entity { get; }

        protected abstract bool Update();

        internal override void RunUpdate() => Update();
    }

    /// <summary>What a jig prompt shows and which input it takes.</summary>
    public abstract class JigPromptOptions
    {
        internal List<string> KeywordList = new List<string>();

        public string Message { get; set; } = "";
        public UserInputControls UserInputControls { get; set; }
        public CursorType Cursor { get; set; }

        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            KeywordList = CommandLine.SplitKeywords(globalKeywords);
        }
    }

    public abstract class JigPromptGeometryOptions : JigPromptOptions
    {
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }

    public class JigPromptPointOptions : JigPromptGeometryOptions
    {
    }

    public class JigPromptDistanceOptions : JigPromptGeometryOptions
    {
    }

    public class JigPromptAngleOptions : JigPromptGeometryOptions
    {
    }

    /// <summary>The input of one drag step, read from one typed line (again after invalid input).</summary>
    public sealed class JigPrompts
    {
        internal JigPrompts() { }

        internal PromptResult LastResult { get; private set; }

        /// <summary>True when the last input was a move of the cursor ("~x,y"), not a click.</summary>
        internal bool IsCursorMove { get; private set; }

        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            var result = Acquire(options, line =>
                CommandLine.TryPoint(line, out var point) ? new PromptPointResult(PromptStatus.OK, point) : null,
                (status, keyword) => new PromptPointResult(status, default, keyword));
            LastResult = result;
            return result;
        }

        public PromptDoubleResult AcquireDistance(JigPromptDistanceOptions options)
        {
            var result = Acquire(options, line =>
            {
                double distance;
                if (CommandLine.TryNumber(line, out distance)) { }
                else if (options.UseBasePoint && CommandLine.TryPoint(line, out var point)) distance = options.BasePoint.DistanceTo(point);
                else return null;
                if (distance < 0 && (options.UserInputControls & UserInputControls.NoNegativeResponseAccepted) != 0) return null;
                if (distance == 0 && (options.UserInputControls & UserInputControls.NoZeroResponseAccepted) != 0) return null;
                return new PromptDoubleResult(PromptStatus.OK, distance);
            }, (status, keyword) => new PromptDoubleResult(status, 0, keyword));
            LastResult = result;
            return result;
        }

        /// <summary>An angle typed in degrees (returned in radians), or a point whose direction from the base point gives it.</summary>
        public PromptDoubleResult AcquireAngle(JigPromptAngleOptions options)
        {
            var result = Acquire(options, line =>
            {
                if (CommandLine.TryNumber(line, out double degrees)) return new PromptDoubleResult(PromptStatus.OK, degrees * Math.PI / 180.0);
                if (options.UseBasePoint && CommandLine.TryPoint(line, out var point))
                {
                    return new PromptDoubleResult(PromptStatus.OK, Math.Atan2(point.Y - options.BasePoint.Y, point.X - options.BasePoint.X));
                }

                return null;
            }, (status, keyword) => new PromptDoubleResult(status, 0, keyword));
            LastResult = result;
            return result;
        }

        public PromptResult AcquireString(string message)
        {
            string line = CommandLine.Ask(message);
            var result = line == null ? new PromptResult(PromptStatus.Cancel)
                : line.Length == 0 ? new PromptResult(PromptStatus.None, "")
                : new PromptResult(PromptStatus.OK, line);
            LastResult = result;
            return result;
        }

        private T Acquire<T>(JigPromptOptions options, Func<string, T> parse, Func<PromptStatus, string, T> make) where T : PromptResult
        {
            while (true)
            {
                string line = CommandLine.Ask(options.Message);
                if (line == null) return make(PromptStatus.Cancel, null);
                if (line.Length == 0)
                {
                    if ((options.UserInputControls & UserInputControls.NullResponseAccepted) != 0) return make(PromptStatus.None, null);
                    CommandLine.Invalid();
                    continue;
                }

                string keyword = CommandLine.MatchKeyword(line, options.KeywordList);
                if (keyword != null) return make(PromptStatus.Keyword, keyword);
                IsCursorMove = line.StartsWith("~");
                var parsed = parse(IsCursorMove ? line.Substring(1) : line);
                if (parsed != null) return parsed;
                CommandLine.Invalid();
            }
        }
    }
}
