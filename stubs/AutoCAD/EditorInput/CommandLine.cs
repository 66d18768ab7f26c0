// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// The command line: typed lines on standard input (Console.In, read when asked) answer the
    /// prompts; text queued by SendStringToExecute is command input that the host runs next.
    /// </summary>
    internal static class CommandLine
    {
        private static readonly Queue<string> _queued = new Queue<string>();

        public static void QueueCommandInput(string text)
        {
            var pieces = (text ?? "").Replace("\r", "").Split('\n');
            for (int i = 0; i < pieces.Length; i++)
            {
                string piece = pieces[i].Trim();
                // A trailing space ends a command name as Enter does; an empty last piece is no input.
                if (i == pieces.Length - 1 && piece.Length == 0) break;
                _queued.Enqueue(piece);
            }
        }

        /// <summary>The next command input: queued text first, then a typed line; null at the end of input.</summary>
        public static string ReadCommand()
        {
            if (_queued.Count > 0)
            {
                string queued = _queued.Dequeue();
                Console.WriteLine(queued);
                return queued;
            }

            return ReadTypedLine("");
        }

        /// <summary>Writes the prompt and reads the answer (echoed); null at the end of input.</summary>
        public static string Ask(string message)
        {
            Console.Write(message);
            return ReadTypedLine("*Cancel*");
        }

        private static string ReadTypedLine(string endOfInputEcho)
        {
            string line = Console.In.ReadLine();
            Console.WriteLine(line ?? endOfInputEcho);
            return line?.Trim();
        }

        public static void Invalid() => Console.WriteLine("Invalid input");

        /// <summary>"x,y" or "x,y,z".</summary>
        public static bool TryPoint(string text, out Point3d point)
        {
            point = Point3d.Origin;
            var parts = text.Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var values = new double[3];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!TryNumber(parts[i], out values[i])) return false;
            }

            point = new Point3d(values[0], values[1], values[2]);
            return true;
        }

        public static bool TryNumber(string text, out double value) =>
            double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        /// <summary>The keywords of a "Kw1 Kw2" list (a global part after '_' is left out).</summary>
        public static List<string> SplitKeywords(string keywords)
        {
            var list = new List<string>();
            foreach (var word in (keywords ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (word.StartsWith("_")) break;
                list.Add(word);
            }

            return list;
        }

        /// <summary>The keyword typed by its full name or by its capital letters, without regard to case.</summary>
        public static string MatchKeyword(string input, IList<string> keywords)
        {
            if (keywords == null || input.Length == 0) return null;
            var full = keywords.FirstOrDefault(k => string.Equals(k, input, StringComparison.OrdinalIgnoreCase));
            if (full != null) return full;
            return keywords.FirstOrDefault(k =>
            {
                string capitals = new string(k.Where(char.IsUpper).ToArray());
                return capitals.Length > 0 && string.Equals(capitals, input, StringComparison.OrdinalIgnoreCase);
            });
        }
    }
}
