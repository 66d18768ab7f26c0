// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here).
using System;
using System.Text;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Helpers for symbol (block, layer) names.</summary>
    public static class SymbolUtilityServices
    {
        /// <summary>The file name without folder and extension; both slash kinds separate folders.</summary>
        public static string GetSymbolNameFromPathName(string pathName, string extensions)
        {
            string name = pathName ?? "";
            int slash = Math.Max(name.LastIndexOf('\\'), name.LastIndexOf('/'));
            if (slash >= 0) name = name.Substring(slash + 1);
            int dot = name.LastIndexOf('.');
            if (dot > 0) name = name.Substring(0, dot);
            return name;
        }

        /// <summary>Replaces each character a symbol name may not hold with '_'.</summary>
        public static string RepairSymbolName(string symbolName, bool allowVerticalBar)
        {
            const string invalid = "<>/\\\":;?*,=`";
            var result = new StringBuilder();
            foreach (char ch in symbolName ?? "")
            {
                bool bad = invalid.IndexOf(ch) >= 0 || char.IsControl(ch) || (ch == '|' && !allowVerticalBar);
                result.Append(bad ? '_' : ch);
            }

            return result.ToString();
        }
    }
}
