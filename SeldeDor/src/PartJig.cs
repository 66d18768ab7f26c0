/*
 * Places accessory blocks built from DXF files into the current drawing space, one per pass of a
 * loop, until the user cancels a prompt or a step fails. On each pass the user picks a point. The
 * accessory's DXF is then turned into a block definition, reused by name if the drawing already
 * has one and otherwise imported from the file. A reference is inserted at the picked point, and a
 * one-phase angle jig rotates it about that point. The block definition travels between the
 * helpers as a hexadecimal handle string and is resolved back to an ObjectId only at insertion.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using SeldeDor.Models;
using System;
using System.Collections.Generic;
using System.IO;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace SeldeDor
{
    public class PartJig
    {
        public static void RunAccessoryJig(ProductFamily accessory)
        {
            // A null accessory returns before any prompt, so nothing is drawn.
            if (accessory == null)
            {
                return;
            }

            Document document = Application.DocumentManager.MdiActiveDocument;

            // Each pass places one accessory; a completed placement continues the loop for the
            // next one, and every other outcome reaches a break.
            while (true)
            {
                var prompt = $"{Environment.NewLine}{Properties.Resources.Str_CommandPrompt_Default}{Properties.Resources.Str_Message_AccessoryInserting_Location}: ";
                PromptPointResult getPointResult = document.Editor.GetPoint(prompt);

                // Escape or any other non-OK status ends the command before a lock or transaction
                // is opened.
                if (getPointResult.Status != PromptStatus.OK)
                {
                    break;
                }

                // The lock and transaction cover a single accessory, so aborting one placement
                // leaves earlier committed placements in the drawing.
                using (Application.DocumentManager.MdiActiveDocument.LockDocument())
                {
                    using (Transaction transaction = document.TransactionManager.StartTransaction())
                    {
                        // convert dxf to autocad block
                        string dxfFileName = accessory.GetDxfBlockFileName();
                        // A missing DXF file aborts the still-empty transaction and ends the loop
                        // rather than prompting again.
                        if (!File.Exists(dxfFileName))
                        {
                            transaction.Abort();
                            break;
                        }

                        // The hex handle string of the block definition, which InsertBlockToDrawing
                        // expects.
                        string blockHandle = CreateAcadBlockFromDxf(document, transaction, dxfFileName);

                        // An empty handle means neither the name lookup nor the import produced a
                        // block definition, so the loop stops.
                        if(blockHandle == string.Empty)
                        {
                            transaction.Abort();
                            break;
                        }

                        // The X axis is passed as direction, so the reference starts at the angle
                        // of X on the UCS plane and the jig rotates it from there.
                        var accessoryReference = InsertBlockToDrawing(document, transaction, getPointResult.Value, Vector3d.XAxis, blockHandle);

                        PhaseJig pj = new PhaseJig(document.Editor.CurrentUserCoordinateSystem, accessoryReference, getPointResult.Value, new List<Phase> {
                                new Phase($"{Environment.NewLine}{Properties.Resources.Str_CommandPrompt_Default}{Properties.Resources.Str_Message_AccessoryInserting_Direction}: ", PhaseType.Angle),
                            },
                            (e, vals, cen, ucs) =>
                            {
                                // Rotates by the sampled angle in radians about the UCS Z axis
                                // through the picked point; TransformBy composes with the entity's
                                // current transform rather than replacing it.
                                e.TransformBy(Matrix3d.Rotation(vals[0].DoubleValue, ucs.CoordinateSystem3d.Zaxis, cen));

                                return true;
                            });

                        // Only a completed jig moves the reference to the accessory layer and
                        // commits; otherwise the transaction is aborted, discarding the inserted
                        // reference, and control falls through to the break.
                        if (pj.RunTillComplete(document.Editor, transaction))
                        {
                            //set acc layer
                            AutoCADLayer.SetLayer(accessoryReference, transaction, document.Database, "Obnera plugin accessories");

                            transaction.Commit();

                            continue;
                        }

                        transaction.Abort();
                    }
                }

                // Reached after an aborted jig, ending the command.
                break;
            }
        }

        #region misc func

        /// <summary>
        /// insert block to active transaction layout space
        /// </summary>
        /// <param name="document">active document</param>
        /// <param name="tr">active transaction</param>
        /// <param name="insertPos">insert position</param>
        /// <param name="direction">block direction</param>
        /// <param name="blockHandle">block handle</param>
        /// <returns></returns>
        public static BlockReference InsertBlockToDrawing(Autodesk.AutoCAD.ApplicationServices.Document document, Transaction tr,
            Point3d insertPos, Vector3d direction, string blockHandle)
        {
            // A handle the database does not know yields a null ObjectId here.
            ObjectId blkObjId = GetObjectId(blockHandle);

            Database db = document.Database;
            // Opens whichever of model or paper space is current, for write, so the reference
            // lands where the user is working.
            BlockTableRecord cs = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            BlockReference blockReference = new BlockReference(insertPos, blkObjId);
            // Uniform scale of 0.001 on every axis: a DXF entity 2500 units long draws 2.5 units
            // long.
            Scale3d scale = new Scale3d(0.001);

            blockReference.ScaleFactors = scale;

            // get the normal from user coordinate system
            Plane up = new Plane(Point3d.Origin, Vector3d.ZAxis.TransformBy(document.Editor.CurrentUserCoordinateSystem));

            // convert direction vector to rotation angle on the plane
            blockReference.Rotation = direction.AngleOnPlane(up);
            // A null current-space record returns null before the reference is added to the
            // database.
            if (cs == null)
            {
                return null;
            }

            cs.AppendEntity(blockReference);
            // Registering the new reference with the transaction lets commit keep it and abort
            // discard it.
            tr.AddNewlyCreatedDBObject(blockReference, true);

            return blockReference;
        }

        /// <summary>
        /// if dxf file loaded to file before do nothing else create new autocad block
        /// </summary>
        /// <param name="document">active document</param>
        /// <param name="transaction">active transaction</param>
        /// <param name="dxfFileName">dxf file name</param>
        /// <returns></returns>
        public static string CreateAcadBlockFromDxf(Document document, Transaction transaction, string dxfFileName)
        {
            // The name comes only from the file name, so hinge.dxf in two different folders maps
            // to one block hinge. A DXF edited after its first import is not read again while that
            // block exists.
            string blockName = GetSafeBlockName(dxfFileName);
            string handle = FindBlockByName(document, transaction, blockName);

            // Empty, "0" and a single space count as no block, which triggers the import.
            if (!IsRealAcadHandle(handle))
            {
                handle = InsertDxfBlock(document, dxfFileName, blockName);
            }
            return handle;
        }

        /// <summary>
        /// get the block handle stored in the database (not persistent handle)
        /// </summary>
        /// <param name="handleString">block handle string</param>
        /// <returns></returns>
        private static ObjectId GetObjectId(string handleString)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;

            // The handle string is parsed as hexadecimal, e.g. "1F3" becomes 499; a non-hex string
            // throws here, outside the try.
            long handleValue = Convert.ToInt64(handleString, 16);
            Handle handle = new Handle(handleValue);
            try
            {
                // Passing false means no id is created for a handle the database lacks; any
                // exception from the lookup becomes a null ObjectId.
                return document.Database.GetObjectId(false, handle, 0);
            }
            catch (System.Exception)
            {
                return new ObjectId();
            }
        }

        /// <summary>
        /// get block name from block file
        /// </summary>
        /// <param name="dxfFileName">dxf file name</param>
        /// <returns></returns>
        private static string GetSafeBlockName(string dxfFileName)
        {
            // Strips the folder and the dxf extension, e.g. C:\parts\hinge.dxf gives hinge.
            string blockName = SymbolUtilityServices.GetSymbolNameFromPathName(dxfFileName, "dxf");

            // Characters not allowed in a symbol name are replaced; false also disallows the
            // vertical bar.
            return SymbolUtilityServices.RepairSymbolName(blockName, false);
        }

        /// <summary>
        /// finding block by name
        /// </summary>
        /// <param name="document">active document</param>
        /// <param name="transaction">active transaction</param>
        /// <param name="blockName">block name </param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private static string FindBlockByName(Document document, Transaction transaction, string blockName)
        {
            string handle = String.Empty;

            Database database = document.Database;
            try
            {
                // Validate and find block definition
                BlockTable blockTable = transaction.GetObject(database.BlockTableId, OpenMode.ForRead, false, true) as BlockTable;
                if (blockTable != null)
                {
                    // A name missing from the table leaves handle empty, which the caller treats
                    // as no block.
                    if (blockTable.Has(blockName))
                    {
                        BlockTableRecord blockTableRecord = transaction.GetObject(blockTable[blockName], OpenMode.ForRead, false, true) as BlockTableRecord;
                        if (blockTableRecord != null)
                        {
                            handle = blockTableRecord.Handle.ToString();
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Every failure in the lookup is rethrown as an AutoCAD exception with
                // InvalidBlockName status, keeping the original message or falling back to a
                // resource string when it is empty.
                throw new Exception(ErrorStatus.InvalidBlockName, String.IsNullOrEmpty(ex.Message) ? Properties.Resources.Str_Error_BlockHandling : ex.Message);
            }
            return handle;
        }

        /// <summary>
        /// insert dxf block to active document
        /// </summary>
        /// <param name="document"></param>
        /// <param name="dxfFileName"></param>
        /// <param name="blockName"></param>
        /// <returns></returns>
        /// <exception cref="Autodesk.AutoCAD.Runtime.Exception"></exception>
        private static string InsertDxfBlock(Document document, string dxfFileName, string blockName)
        {
            // Captured before the import so it can be put back afterwards.
            Matrix3d ucs = Application.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem;
            string handle = String.Empty;

            //Validate input relative to targeted DXF
            if (!File.Exists(dxfFileName))
            {
                return string.Empty;
            }

            // Insert block to database
            try
            {
                Database database = document.Database;
                // A side database built without a default drawing receives the DXF and is disposed
                // once its contents are copied.
                using (Database blkDb = new Database(false, false))
                {
                    // DxfIn writes its log to a file in the user's temp folder.
                    blkDb.DxfIn(dxfFileName, System.IO.Path.GetTempPath() + "\\InsertDxfBlockObnera.log");
                    // Insert copies the side database into a new block definition named blockName
                    // and returns its id; true preserves the source database.
                    ObjectId blockId = database.Insert(blockName, blkDb, true);
                    if (!blockId.IsNull && blockId.IsValid)
                    {
                        handle = blockId.Handle.ToString();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any failure while reading or inserting is rethrown with BadDwgHeader status and
                // the original message; the UCS restore below is then skipped.
                throw new Exception(ErrorStatus.BadDwgHeader, ex.Message);
            }

            // restore the UCS state
            Application.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem = ucs;
            // Empty when the inserted id was null or invalid.
            return handle;
        }

        private static bool IsRealAcadHandle(string handle)
        {
            return !(string.IsNullOrEmpty(handle) || handle == "0" || handle == " ");
        }

        #endregion
    }
}
