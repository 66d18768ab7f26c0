using Autodesk.AutoCAD.DatabaseServices;

namespace SeldeDor
{
    /// <summary>
    /// Block table helpers.
    /// </summary>
    public static class AutoCADBlockTable
    {
        /// <summary>
        /// The first name of the form baseName1, baseName2, ... that the block table does not hold
        /// yet.
        /// </summary>
        public static string GetNextFreeName(BlockTable blockTable, string baseName)
        {
            int number = 1;
            while (blockTable.Has(baseName + number))
            {
                number++;
            }

            return baseName + number;
        }
    }
}
