/*
 * Builds bill-of-materials output from a list of BillElem entries in two forms. The first is an
 * AutoCAD table, placed inside a new block definition and inserted into model space at a point the
 * user picks. The second is an HTML report, made by filling placeholder tags in a template file
 * and writing the result to a timestamped file under the temp folder. GetBill supplies the list
 * and returns an empty one unless a subclass overrides it. GetTemplateFile resolves a template
 * path that callers pass to GenerateHtmlDoc as sourceFilePath, and the private helpers build that
 * report's rows and power total.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using SeldeDor.Properties;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SeldeDor.BillOfMaterials
{
    public class BillManager
    {
        #region Constructors
        /// <summary>
        /// The constructor is protected, so instances come only from derived classes.
        /// </summary>
        protected BillManager() { }
        #endregion
        #region Fields

        #endregion

        #region Properties

        #endregion

        #region Static methods


        #endregion

        #region Open/close methods


        #endregion

        #region Grid related methods

        /// <summary>
        /// The base version yields an empty list, which would give a drawing table with only its
        /// two header rows and an HTML report with no element rows.
        /// </summary>
        public virtual List<BillElem> GetBill()
        {
            return new List<BillElem>();
        }

        #endregion

        #region Publicly available functions

        #endregion

        #region Methods that differ in implementations

        /// <summary>
        /// Insert the bill of materials as a table block into the model space
        /// </summary>
        internal void AddTableToDrawing(List<BillElem> bomList)
        {
            Autodesk.AutoCAD.ApplicationServices.Document dwg = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = dwg.Editor;

            string nl = Environment.NewLine;

            // Ask the user to select a point for the table insertion
            var userAnswerTableInsert = ed.GetPoint(nl + Resources.Str_CommandPrompt_Default + Resources.Str_BOM_Internal_InsertionPoint);

            // Check if the user cancelled
            if (userAnswerTableInsert.Status == PromptStatus.OK)
            {
                // The document is locked before any database change, so the edit is allowed even
                // when this runs outside a command's own lock.
                using (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.LockDocument())
                {
                    // There is one title row, one column-header row, then one row per element.
                    // Three elements give 5 rows, and an empty list gives just the 2 header rows.
                    int numRows = 2 + bomList.Count;

                    Autodesk.AutoCAD.DatabaseServices.Database curdb = dwg.Database;

                    //Create a new table
                    Table tb = new Table();
                    //Set the size of the current table - the size is bomList.Count + 2
                    //To create titles and columns names
                    tb.SetSize(numRows, 3);
                    tb.TableStyle = curdb.Tablestyle;


                    for (int index = 0; index < numRows; ++index)
                    {
                        // Row heights and the column widths below are in units before the 0.07
                        // scaling, so the 50-wide description column ends up 3.5 wide.
                        tb.Rows[index].Height = 3;
                    }



                    tb.Columns[0].Width = 15;
                    tb.Columns[1].Width = 20;
                    tb.Columns[2].Width = 50;

                    //Specify table position
                    tb.Position = userAnswerTableInsert.Value;

                    // Only rows 0 and 1 of this array are read; element rows are written straight
                    // into the table cells.
                    string[,] cellsStrings = new string[numRows, 3];
                    for (int i = 0; i < numRows; i++)
                    {
                        for (int j = 0; j < 3; j++)
                        {
                            cellsStrings[i, j] = string.Empty;
                        }
                    }
                    cellsStrings[0, 0] = Resources.Str_BOM_Internal_Title;
                    cellsStrings[0, 1] = string.Empty;
                    cellsStrings[0, 2] = string.Empty;

                    cellsStrings[1, 0] = Resources.Str_BOM_Internal_TitleColumnIndex;
                    cellsStrings[1, 1] = Resources.Str_BOM_Internal_TitleColumnProductNumber;
                    cellsStrings[1, 2] = Resources.Str_BOM_Internal_TitleColumnDescription;

                    // Format titles
                    for (int x = 0; x < 2; x++)
                    {
                        for (int y = 0; y < 3; y++)
                        {
                            // Header text is 1.5 high, larger than the 1.2 used for element rows.
                            tb.Cells[x, y].TextHeight = 1.5;
                            tb.Cells[x, y].TextString = cellsStrings[x, y];
                            tb.Cells[x, y].Alignment = Autodesk.AutoCAD.DatabaseServices.CellAlignment.MiddleCenter;
                        }
                    }

                    for (int bomRow = 0; bomRow < bomList.Count; ++bomRow)
                    {
                        var bomTableRow = 2 + bomRow;

                        tb.Cells[bomTableRow, 0].TextString = bomList[bomRow].Index.ToString();
                        tb.Cells[bomTableRow, 0].TextHeight = 1.2;
                        tb.Cells[bomTableRow, 0].Alignment = Autodesk.AutoCAD.DatabaseServices.CellAlignment.MiddleCenter;

                        tb.Cells[bomTableRow, 1].TextString = bomList[bomRow].ProdNum;
                        tb.Cells[bomTableRow, 1].TextHeight = 1.2;
                        tb.Cells[bomTableRow, 1].Alignment = Autodesk.AutoCAD.DatabaseServices.CellAlignment.MiddleCenter;

                        tb.Cells[bomTableRow, 2].TextString = bomList[bomRow].Description;
                        tb.Cells[bomTableRow, 2].TextHeight = 1.2;
                        tb.Cells[bomTableRow, 2].Alignment = Autodesk.AutoCAD.DatabaseServices.CellAlignment.MiddleCenter;
                    }


                    // Add the table to the drawing
                    tb.GenerateLayout();
                    // GenerateLayout runs first so the scaling applies to the laid-out table.
                    // Scaling about tb.Position keeps the picked point fixed.
                    tb.TransformBy(Matrix3d.Scaling(0.07, tb.Position));

                    using (Transaction trans = dwg.TransactionManager.StartTransaction())
                    {
                        BlockTable tbl;
                        // The block table is opened for read; UpgradeOpen below switches it to
                        // write just before the new definition is added.
                        tbl = trans.GetObject(dwg.Database.BlockTableId, OpenMode.ForRead) as BlockTable;

                        if (tbl == null)
                        {
                            return;
                        }

                        ObjectId idNewTableDef = ObjectId.Null;
                        Point3d pInsBlockRef = new Point3d();
                        using (BlockTableRecord btrNew = new BlockTableRecord())
                        {
                            //Name the block
                            btrNew.Name = AutoCADBlockTable.GetNextFreeName(tbl, "ObneraBOMBlock");
                            // The block origin and the reference's insertion point are both the
                            // picked point, so the reference adds no offset and the table stays
                            // where it was placed.
                            pInsBlockRef = userAnswerTableInsert.Value;
                            btrNew.Origin = pInsBlockRef;
                            //Add the table to the block
                            btrNew.AppendEntity(tb);
                            tbl.UpgradeOpen();
                            //Add new block definition to blockTable
                            idNewTableDef = tbl.Add(btrNew);
                            // The new record is registered with the transaction after tbl.Add, so
                            // it is committed together with the drawing changes.
                            trans.AddNewlyCreatedDBObject(btrNew, true);
                        }

                        BlockTableRecord ownerSpace;
                        // Model space is opened for write because the block reference is appended
                        // to it.
                        ownerSpace = trans.GetObject(tbl[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                        if (ownerSpace == null)
                        {
                            return;
                        }

                        //Create block reference
                        BlockReference br = new BlockReference(pInsBlockRef, idNewTableDef);
                        //Asi mozete meniť a nastavovať vrstvu pri vkladaní výkrestu
                        AutoCADLayer.SetLayer(br, trans, curdb, "Obnera plugin documents");
                        ownerSpace.AppendEntity(br);
                        trans.AddNewlyCreatedDBObject(br, true);
                        // Neither the block definition nor the reference reaches the drawing
                        // unless this commit runs.
                        trans.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the path of the written HTML file. The project name is the active drawing's file
        /// name without extension, or empty when no drawing is open.
        /// </summary>
        internal string GenerateHtmlDoc(string cultureCode, List<BillElem> bomList, string projectNumber, string sourceFilePath)
        {
            string projectName = string.Empty;
            Autodesk.AutoCAD.ApplicationServices.Document activeDwg = Application.DocumentManager.MdiActiveDocument;
            if (activeDwg != null)
                projectName = Path.GetFileNameWithoutExtension(activeDwg.Name);

            string dirPathToTempFiles = Path.Combine(Path.GetTempPath(), "Dorrevia AS\\Obnera plugin\\Bill of materials\\");

            // Only en-GB gets the EN prefix; every other culture code, including de-DE, gets GER.
            string fileName = cultureCode == "en-GB" ? "Obnera_BOM_EN" : "Obnera_BOM_GER";
            // The second-level timestamp makes the name unique between runs, for example
            // Obnera_BOM_EN20240131_142501.html; two reports in the same second overwrite each
            // other.
            fileName += DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".html";
            string filePathAndName = Path.Combine(dirPathToTempFiles, fileName);

            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(dirPathToTempFiles);

            string fileContent = string.Empty;
            // The whole template is read into memory before any substitution.
            using (StreamReader sr = new StreamReader(sourceFilePath))
            {
                fileContent = sr.ReadToEnd();
            }
            // Each placeholder tag is replaced at every occurrence, and a tag absent from the
            // template is simply skipped. The date has no leading zeros on day or month.
            fileContent = fileContent.Replace("<devibomdate />", DateTime.Now.ToString("d.M.yyyy"));
            fileContent = fileContent.Replace("<deviprojectnumber />", projectNumber);
            fileContent = fileContent.Replace("<deviprojectname />", projectName);
            fileContent = fileContent.Replace("<devibomtablerows />", GenerateHtmlBomTable(bomList));
            fileContent = fileContent.Replace("<devitotalpower />", GetTotalPower(bomList));

            // StreamWriter overwrites any existing file with the same name.
            using (StreamWriter sw = new StreamWriter(filePathAndName))
            {
                sw.Write(fileContent);
            }

            return filePathAndName;
        }

        /// <summary>
        /// Returns true only when the chosen template file exists. An unsupported culture code
        /// leaves the path empty, and File.Exists on an empty string is false.
        /// </summary>
        internal bool GetTemplateFile(string cultureCode, out string templatePathAndFile)
        {
            templatePathAndFile = string.Empty;
            try
            {
                // The Templates folder sits beside the folder holding the assembly: for an
                // assembly in X\bin, the path is X\Templates.
                string templateDirPath = Path.Combine(Directory.GetParent(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).FullName, "Templates");
                switch (cultureCode)
                {
                    case "en-GB":
                        templatePathAndFile = Path.Combine(templateDirPath, "Obnera_BOM_template.html");
                        break;
                    case "de-DE":
                        templatePathAndFile = Path.Combine(templateDirPath, "Obnera_BOM_template_GER.html");
                        break;
                }
                return File.Exists(templatePathAndFile);
            }
            catch
            {
                // Any exception while building the path is reported as false rather than thrown.
                return false;
            }
        }

        #endregion

        #region Control state manager

        #endregion

        #region Private methods

        /// <summary>
        /// Sums Power over all elements. Only a total strictly above 1000 is divided by 1000 and
        /// shown in kW, so exactly 1000 stays "1000 W". InvariantCulture keeps the number format
        /// the same in any user locale.
        /// </summary>
        private string GetTotalPower(List<BillElem> bomList)
        {
            var power = bomList.Sum(elem => elem.Power);
            if (power > 1000)
            {
                power = power / 1000;
                return power.ToString(CultureInfo.InvariantCulture) + " kW";
            }
            else
                return power.ToString(CultureInfo.InvariantCulture) + " W";
        }

        /// <summary>
        /// Concatenates one table row per element in list order; an empty list yields an empty
        /// string, leaving the table body empty.
        /// </summary>
        private string GenerateHtmlBomTable(List<BillElem> bomList)
        {
            string bomTable = string.Empty;
            foreach (BillElem elem in bomList)
                AddHtmlRow(ref bomTable, elem);

            return bomTable;
        }

        /// <summary>
        /// Appends a nine-cell row: index, product number, cold cable length, resistance and power,
        /// then four empty cells. These numbers use the current culture's formatting, unlike the
        /// power total.
        /// </summary>
        private void AddHtmlRow(ref string bomTable, BillElem elem)
        {
            bomTable += "<tr>";
            bomTable += "<td>" + elem.Index.ToString() + "</td>";
            bomTable += "<td>" + elem.ProdNum + "</td>";
            bomTable += "<td>" + elem.ColdCableLength.ToString() + "</td>";
            bomTable += "<td>" + elem.Resistance.ToString() + "</td>";
            bomTable += "<td>" + elem.Power.ToString() + "</td>";
            bomTable += "<td>" + string.Empty + "</td>";
            bomTable += "<td>" + string.Empty + "</td>";
            bomTable += "<td>" + string.Empty + "</td>";
            bomTable += "<td>" + string.Empty + "</td>";
            bomTable += "</tr>";
        }

        #endregion
    }
}
