/*
 * Turns user-drawn polylines into product blocks in the active AutoCAD drawing and supports the
 * interactive length-marker loop that shapes them. Each Append overload puts the geometry into a
 * new block definition whose origin is the first start point. It picks the family product whose
 * LengthM is within 0.1 of the measured length and writes the symbol index into that product's
 * data. It then inserts a block reference into model space, attaches the product with an Xrecord
 * and moves the reference below the symbol in draw order. The marker methods draw transient lines
 * (mats) or circles (cables) with text labels kept in the shared static fields markerLabels and
 * totalLenLabel. ClearTransientGraphics removes those graphics, and BreakToLastLengthMarker,
 * StopDrawingToLastLength, ExtendCable and ExtendMat trim or stretch polylines to the reached
 * lengths.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using ConstsAndEnums;
using SeldeDor.Models;
using SeldeDor.Properties;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace SeldeDor;

public static partial class AutoCadCommon
{
    /// <summary>
    /// Ainut, sisältäen <see cref="Autodesk.AutoCAD.DatabaseServices.BlockTable"/> ja siihen <see cref="Autodesk.AutoCAD.DatabaseServices.BlockTableRecord"/>
    /// -olion lisätyn pline-instanssin.
    /// </summary>
    public static void Append(ProductFamily family, Polyline pline, string blockName, Plane plane, Matrix3d ccs)
    {
        using DocumentLock documentLock = Application.DocumentManager.MdiActiveDocument.LockDocument();
        // The document is locked first because this method writes to the working database from a
        // command context; every database method here follows the same lock-then-transaction
        // pattern.
        Database database = HostApplicationServices.WorkingDatabase;
        using Transaction transaction = database.TransactionManager.StartTransaction();
        // Avataan symbolitaulukko muokattavaksi.
        if (transaction.GetObject(database.BlockTableId, OpenMode.ForRead) is not BlockTable blockTable)
        {
            // Returning without Commit lets the using declaration dispose the transaction, which
            // aborts it, so nothing is added to the drawing.
            return;
        }

        // Luodaan rei´ille symboli ja transformaatio.
        List<Polyline> polylist = [pline];
        // The single polyline is wrapped in a list so the same symbol routine as the
        // multi-polyline overload can be used; productIndex is later written into the matched
        // product's data.
        List<Entity> symbolEntities = Symbol.CreateSymbolForPolylines(transaction, polylist, plane, ccs, out int productIndex);

        // Lisätään blokkiin pline - jokainen polyline omaan blokki-instanssiinsa. Suunta annetaan tulosymbolin suunnan avulla.
        ObjectId blockId = ObjectId.Null;
        // These are declared outside the block-record scope because the model-space insertion
        // after it needs the origin, the new block id, the measured length and the symbol id.
        Point3d origin = new();
        double length = 0.0;
        // A default ObjectId equals ObjectId.Null and stays so when no symbol entity was created.
        ObjectId connectedSymbolId = new();
        using (BlockTableRecord block = new())
        {
            block.Name = AutoCADBlockTable.GetNextFreeName(blockTable, blockName);
            // Ohuttarkastelussa neliön muotoiset kaapelit luetaan suorikaiteiksi (eli 4-nurkkaisiksi viivoiksi), muuten edellyttävälle kaapelin tarkastelulle palautuisi vääriä tuloksia.
            length += pline is { Closed: true, NumberOfVertices: 4 } ? GetPolylineLength(pline) : pline.Length;
            // The first product in list order within 0.1 of the measured length wins; e.g. 2.95
            // matches LengthM 3.0 (difference 0.05) but not 3.2, and no product within range
            // leaves the product data untouched.
            Product? matchingProduct = family.Products.Find(p => Math.Abs(p.LengthM - length) < 0.1);
            if (matchingProduct != null)
            {
                List<ProductDataItem> prdData = matchingProduct.GetProductData();
                string indexTitle = Resources.Str_ProductInfo_Title_Index;
                // The index entry is looked up by its localized resource title, so the same
                // product keeps one index entry, added on first use and overwritten afterwards.
                int index = prdData.FindIndex(d => d.Title.Equals(indexTitle));
                if (index < 0)
                {
                    prdData.Add(new ProductDataItem { Title = indexTitle, Value = productIndex.ToString() });
                }
                else
                {
                    prdData[index].Value = productIndex.ToString();
                }

                // The modified list is written back into the Product object held by the family, so
                // the index also stays on the family's product.
                matchingProduct.SetProductData(prdData);
            }

            // Block origin and insertion point are the same point, so the block's world-coordinate
            // geometry appears exactly where the polyline was drawn (zero displacement).
            origin = pline.StartPoint;
            block.Origin = origin;
            // The caller's polyline object itself becomes owned by the block definition, so it
            // must not already be in a database when this overload is called.
            block.AppendEntity(pline);
            connectedSymbolId = symbolEntities.Any()
                ? symbolEntities.First().ObjectId
                : connectedSymbolId;

            // Nyt pline on blokissa. Lisätään blokki blokkitauluun.
            blockTable.UpgradeOpen();
            // Adding to the block table needs write access, which is why the table is upgraded
            // just before.
            blockId = blockTable.Add(block);
            // Registering the new record with the transaction makes it part of the commit; the
            // using block then only closes it.
            transaction.AddNewlyCreatedDBObject(block, true);
        }

        // Blokkitaulu sisältää määritelmän uudelle blokille, ja nyt lisätään instanssi blokille piirustukseen model-tilaan.
        if (transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) is BlockTableRecord modelSpaceBtr)
        {
            // Origin pysyy samana, muuten Rotate-jigin mukana alkuperäinen viiva siirtyy alkupään mukaisesti.
            BlockReference blockReference = new(origin, blockId);
            // Every product reference goes to the same fixed layer; the result of SetLayer is not
            // used.
            _ = AutoCADLayer.SetLayer(blockReference, transaction, database, "Obnera plugin products");
            _ = modelSpaceBtr.AppendEntity(blockReference);
            transaction.AddNewlyCreatedDBObject(blockReference, true);
            // The same 0.1 lookup is repeated with the unchanged length, so it finds the same
            // product that received the index above.
            _ = AutoCADXrecord.SetData(family.Products.Find(p => Math.Abs(p.LengthM - length) < 0.1), transaction, blockReference.Id);
            // The draw-order table used is that of the reference's owner, model space, so the
            // reference is drawn under the symbol.
            BlockDrawOrderToBelowOfSymbol(transaction, blockReference.Id, connectedSymbolId);
        }

        // The block definition was committed even when model space could not be opened, because
        // the commit happens after the if.
        transaction.Commit();
    }

    /// <summary>
    /// Collects existing drawing polylines keyed by id and shape, erases them, sums a product
    /// length from their shapes, and places copies of them into one new block that is inserted in
    /// model space.
    /// </summary>
    public static void Append(ProductFamily family, Dictionary<ObjectId, ProductShape> objectIds, string blockName, Plane plane, Matrix3d ccs)
    {
        using DocumentLock documentLocker = Application.DocumentManager.MdiActiveDocument.LockDocument();
        // Per-shape contributions: Straight and Arc add GetPolylineLength (one side), Cable adds
        // Length / CablePerMatMeterM (e.g. 12 m of cable at 4 m per mat metre adds 3.0), Compound
        // adds the fixed MinCcM, and any other shape adds nothing.
        double productLen = 0;
        Database database = HostApplicationServices.WorkingDatabase;
        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            List<Polyline> polys = [];
            foreach (KeyValuePair<ObjectId, ProductShape> item in objectIds)
            {
                // Ids that do not open as polylines are skipped entirely and contribute no length.
                if (transaction.GetObject(item.Key, OpenMode.ForWrite) is Polyline poly)
                {
                    // The open polyline object is kept after Erase so it can still be cloned into
                    // the block; the originals disappear from model space only when the
                    // transaction commits.
                    polys.Add(poly);
                    // Poistetaan huomioiduista polyviivoista figuuri pois.
                    poly.Erase(true);

                    // Lisätään tuotteen pituus yhteen.
                    switch (item.Value)
                    {
                        case ProductShape.Straight:
                        case ProductShape.Arc:
                            productLen += GetPolylineLength(poly);
                            break;
                        case ProductShape.Cable:
                            productLen += poly.Length / family.CablePerMatMeterM;
                            break;
                        case ProductShape.Compound:
                            productLen += family.MinCcM;
                            break;
                    }
                }
            }

            // Returning here without Commit aborts the transaction, so none of the erasures above
            // take effect.
            if (polys.Count == 0)
            {
                return;
            }

            // rei´it ja blokit
            // Avataan symbolitaulukko muokattavaksi.
            if (transaction.GetObject(database.BlockTableId, OpenMode.ForRead) is not BlockTable blockTable)
            {
                // Same abort: the erased polylines are restored because nothing is committed.
                return;
            }

            // Called with the same list and plane before the symbol is created for them.
            Distribution.AskEven(polys, plane);
            // Luodaan rei´ille symboli ja transformaatio.
            List<Entity> symbolEntities = Symbol.CreateSymbolForPolylines(transaction, polys, plane, ccs, out int productIndex);

            // Stays ObjectId.Null when no symbol entity is returned.
            ObjectId connectedSymbolId = new();
            // Lisätään blokkiin pline - jokainen polyline omaan blokki-instanssiinsa. Suunta annetaan tulosymbolin suunnan avulla.
            ObjectId blockId;
            Point3d origin;
            Product? matchingProduct;
            using (BlockTableRecord block = new())
            {
                block.Name = AutoCADBlockTable.GetNextFreeName(blockTable, blockName);
                // The first polyline's start point is the shared origin for the block and its
                // reference, giving zero displacement as in the single-polyline overload.
                origin = polys[0].StartPoint;
                block.Origin = origin;
                foreach (Polyline poly in polys)
                {
                    // Clones are appended because the originals are still owned by model space and
                    // are being erased.
                    _ = block.AppendEntity(poly.Clone() as Entity);
                }

                // The summed length is matched with the same 0.1 tolerance; e.g. straight pieces
                // of 1.48 and 1.50 sum to 2.98 and match a 3.0 product.
                matchingProduct = family.Products.Find(p => Math.Abs(p.LengthM - productLen) < 0.1);
                if (matchingProduct != null)
                {
                    List<ProductDataItem> prdData = matchingProduct.GetProductData();
                    string indexTitle = Resources.Str_ProductInfo_Title_Index;
                    int index = prdData.FindIndex(d => d.Title.Equals(indexTitle));
                    if (index < 0)
                    {
                        prdData.Add(new ProductDataItem { Title = indexTitle, Value = productIndex.ToString() });
                    }
                    else
                    {
                        prdData[index].Value = productIndex.ToString();
                    }

                    matchingProduct.SetProductData(prdData);
                }

                if (symbolEntities.Any())
                {
                    connectedSymbolId = symbolEntities.First().ObjectId;
                }

                // Nyt pline on blokissa. Lisätään blokki blokkitauluun.
                if (!blockTable.IsWriteEnabled)
                {
                    // Only upgraded when still read-only, since the table may already be open for
                    // write.
                    blockTable.UpgradeOpen();
                }

                // The table is downgraded right after the Add so it is back to read mode for the
                // model-space lookup below.
                blockId = blockTable.Add(block);
                blockTable.DowngradeOpen();
                transaction.AddNewlyCreatedDBObject(block, true);
            }

            // Blokkitaulu sisältää määritelmän uudelle blokille, ja nyt lisätään instanssi blokille piirustukseen model-tilaan.
            if (transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) is not BlockTableRecord modelSpaceBtr)
            {
                // Returning here aborts the transaction, discarding the new block definition as
                // well as the erasures.
                return;
            }

            // Origin pysyy samana, muuten Rotate-jigin mukana alkuperäinen viiva siirtyy alkupään mukaisesti.
            BlockReference blockItem = new(origin, blockId);
            _ = AutoCADLayer.SetLayer(blockItem, transaction, database, "Obnera plugin products");
            _ = modelSpaceBtr.AppendEntity(blockItem);
            transaction.AddNewlyCreatedDBObject(blockItem, true);
            // The product found for the summed length is reused rather than searched again.
            _ = AutoCADXrecord.SetData(matchingProduct, transaction, blockItem.Id);
            BlockDrawOrderToBelowOfSymbol(transaction, blockItem.Id, connectedSymbolId);

            // One commit makes the erasures, the block definition and its reference permanent
            // together.
            transaction.Commit();
        }
    }

    /// <summary>
    /// Set an entity to drawing.
    /// </summary>
    /// <param name="jigEntity"> A jigEntity value. </param>
    public static ObjectId SetEntityToDrawing(Entity jigEntity)
    {
        // Returns ObjectId.Null when the block table or model space cannot be opened.
        ObjectId objectID = ObjectId.Null;
        using (DocumentLock documentLock = Application.DocumentManager.MdiActiveDocument.LockDocument())
        {
            Database database = HostApplicationServices.WorkingDatabase;
            using Transaction tr = database.TransactionManager.StartTransaction();
            if (tr.GetObject(database.BlockTableId, OpenMode.ForRead) is not BlockTable blockTable)
            {
                return objectID;
            }

            if (tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) is not BlockTableRecord blockTableRecord)
            {
                return objectID;
            }

            // A clone is added so the caller's entity, e.g. one driven by a jig, stays outside the
            // database and can still be used; the returned id belongs to the clone.
            Entity newJigEntity = jigEntity.Clone() as Entity;
            objectID = blockTableRecord.AppendEntity(newJigEntity);
            tr.AddNewlyCreatedDBObject(newJigEntity, true);
            tr.Commit();
        }

        return objectID;
    }

    /// <summary>
    /// Erases any entity and returns the vertex positions it had if it was a polyline; for other
    /// entity types the list is empty even though the entity is erased.
    /// </summary>
    public static List<Point3d> Erase(ObjectId objectId)
    {
        List<Point3d> point3dCollection = [];
        // A null id returns an empty list without locking the document.
        if (objectId == ObjectId.Null)
        {
            return point3dCollection;
        }

        using (DocumentLock documentLock = Application.DocumentManager.MdiActiveDocument.LockDocument())
        {
            Database database = HostApplicationServices.WorkingDatabase;
            using Transaction transaction = database.TransactionManager.StartTransaction();
            // A non-entity object gives null, so nothing is erased and the commit changes nothing.
            Entity entity = transaction.GetObject(objectId, OpenMode.ForWrite) as Entity;
            if (entity != null)
            {
                if (entity is Polyline pline)
                {
                    for (int i = 0; i < pline.NumberOfVertices; i++)
                    {
                        point3dCollection.Add(pline.GetPoint3dAt(i));
                    }
                }

                entity.Erase();
            }

            transaction.Commit();
        }

        return point3dCollection;
    }

    /// <summary>
    /// Read-only counterpart of Erase: the vertex positions are copied out before the transaction
    /// closes.
    /// </summary>
    public static List<Point3d> GetPolylinePoints(ObjectId objectId)
    {
        List<Point3d> point3dCollection = [];
        if (objectId == ObjectId.Null)
        {
            return point3dCollection;
        }

        using (DocumentLock documentLock = Application.DocumentManager.MdiActiveDocument.LockDocument())
        {
            Database database = HostApplicationServices.WorkingDatabase;
            using Transaction transaction = database.TransactionManager.StartTransaction();
            // The transaction is never committed, which is harmless here because nothing is
            // modified.
            if (transaction.GetObject(objectId, OpenMode.ForRead) is Polyline pline)
            {
                for (int i = 0; i < pline.NumberOfVertices; i++)
                {
                    point3dCollection.Add(pline.GetPoint3dAt(i));
                }
            }
        }

        return point3dCollection;
    }

    public static Polyline GetPolyline(ObjectId objectId)
    {
        if (objectId == ObjectId.Null)
        {
            // A null id returns null without locking the document.
            return null;
        }

        using DocumentLock documentLock = Application.DocumentManager.MdiActiveDocument.LockDocument();
        Database database = HostApplicationServices.WorkingDatabase;
        using Transaction transaction = database.TransactionManager.StartTransaction();
        // The transaction is disposed when this method returns, so a copy that stays readable is
        // returned.
        return (transaction.GetObject(objectId, OpenMode.ForRead) as Polyline)?.Clone() as Polyline;
    }

    /// <summary>
    /// Clears the transient graphics.
    /// </summary>
    /// <typeparam name="T"> Type of the markers. </typeparam>
    public static void ClearTransientGraphics<T>(List<T> markers) where T : Entity
    {
        // With no active document the markers are neither erased nor disposed and the list is left
        // as it was.
        if (Application.DocumentManager.MdiActiveDocument != null)
        {
            TransientManager tm = TransientManager.CurrentTransientManager;
            IntegerCollection intCol = [];
            foreach (T marker in markers)
            {
                // Each marker is erased from the transient display and then disposed, so the list
                // can be cleared afterwards.
                _ = tm.EraseTransient(marker, intCol);
                marker.Dispose();
            }

            markers.Clear();
        }

        // Line and Circle markers also own text labels; the call for markerLabels runs this same
        // list method with T = DBText, which clears the label list and does not recurse again
        // because DBText is neither Line nor Circle.
        if (typeof(T) == typeof(Line) || typeof(T) == typeof(Circle))
        {
            ClearTransientGraphics(markerLabels);
            ClearTransientGraphics(totalLenLabel);
        }
    }

    /// <summary>
    /// Gets the length of polyline inverse.
    /// </summary>
    /// <param name="polyline"> The polyline. </param>
    /// <returns>
    /// The double.
    /// </returns>
    public static double GetPolylineLength(Polyline polyline)
    {
        // Measures only the first segment, or for an arc the shorter of segments 0 and 2; a null
        // polyline gives 0, and the polyline needs at least two vertices for GetPoint3dAt(1).
        if (polyline == null)
        {
            return 0;
        }

        double temp = 0;
        Point3d firstPoint = polyline.StartPoint;
        Point3d secondPoint = polyline.GetPoint3dAt(1);

        // Segment types other than Arc and Line leave the result at 0.
        switch (polyline.GetSegmentType(0))
        {
            case SegmentType.Arc:
                CircularArc3d arc = polyline.GetArcSegmentAt(0);
                // The first arc is measured between the parameters of vertices 0 and 1 with zero
                // tolerance.
                temp = arc.GetLength(arc.GetParameterOf(firstPoint), arc.GetParameterOf(secondPoint), 0);
                // MaxValue means "no second arc", so the first arc's length is kept unless a
                // shorter one is found.
                double tempArc = double.MaxValue;
                // In a four-vertex outline segment 2 is the side opposite segment 0; both arcs are
                // compared, e.g. 3.1 and 2.9 give 2.9.
                if (polyline.NumberOfVertices >= 4 && polyline.GetSegmentType(2) == SegmentType.Arc)
                {
                    // Any failure measuring the second arc is swallowed, which leaves tempArc at
                    // MaxValue so the first arc wins.
                    try
                    {
                        CircularArc3d arc1 = polyline.GetArcSegmentAt(2);
                        tempArc = arc1.GetLength(arc1.GetParameterOf(polyline.GetPoint3dAt(2)), arc1.GetParameterOf(polyline.GetPoint3dAt(3)), 0);
                    }
                    catch (Exception)
                    {
                    }
                }

                temp = tempArc < temp
                    ? tempArc
                    : temp;
                break;
            case SegmentType.Line:
                LineSegment3d line = polyline.GetLineSegmentAt(0);
                temp = line.Length;
                break;
        }

        return temp;
    }

    /// <summary>
    /// Sets the length markers.
    /// </summary>
    /// <param name="polyline"> The polyline. </param>
    /// <param name="markers"> The markers. </param>
    /// <param name="fullLengthList"> The full length list. </param>
    /// <param name="availableLengthList"> The available length list. </param>
    /// <param name="plane"> The plane. </param>
    /// <param name="matWidth"> Width of the mat. </param>
    /// <param name="cursorPoint"> The cursor point. </param>
    /// <param name="matTotalLength"> Length of the mat total. </param>
    /// <param name="coordsAngleRad"> The coords angle rad. </param>
    public static void SetMatLengthMarkers(Polyline polyline, List<Line> markers, List<double> fullLengthList,
        List<double> availableLengthList, Plane plane, double matWidth, Point3d cursorPoint, double matTotalLength,
        double coordsAngleRad)
    {
        // The whole body is wrapped in a catch that swallows every exception, so a failure leaves
        // whatever markers were added so far.
        try
        {
            // Previous markers and their labels are removed before new ones are drawn, so only one
            // set is visible.
            ClearTransientGraphics(markers);

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            using DocumentLock documentLock = doc.LockDocument();
            TransientManager tm = TransientManager.CurrentTransientManager;
            IntegerCollection intCol = [];
            // The copy is trimmed from the front so that index i matches availableLengthList; e.g.
            // full [1, 2, 3, 4] with 2 available removes 1 and 2 and leaves [3, 4] as the label
            // values.
            List<double> fullLenCopy = new(fullLengthList);
            int diff = fullLengthList.Count - availableLengthList.Count;
            // When availableLengthList is longer than fullLengthList the difference is negative
            // and nothing is removed.
            for (int i = 0; i < diff; i++)
            {
                _ = fullLenCopy.Remove(fullLengthList[i]);
            }

            for (int i = 0; i < availableLengthList.Count; i++)
            {
                double length = availableLengthList[i];
                // Stops at the first length longer than the measured mat side or practically zero;
                // any later lengths get no marker.
                if (length > GetPolylineLength(polyline) || Math.Abs(length) < 0.00001)
                {
                    break;
                }

                Point3d startPoint = GetPointAtMat(polyline, length, plane, matWidth, false);
                // The tangent is taken a millionth of a unit before the marker point, so the
                // direction comes from the segment being measured.
                Point3d pointBefore = GetPointAtMat(polyline, length - 0.000001, plane, matWidth, false);
                // For polylines longer than 2,000,000,000 units the angle is fixed at 0 instead of
                // being derived from the curve.
                double angle = polyline.Length > 2000000000 ? 0 : polyline.GetFirstDerivative(pointBefore).AngleOnPlane(plane);
                // The marker line runs from the measured point at a right angle to the tangent for
                // one mat width, so it crosses the mat.
                Point3d endPoint = GeometryUtils.GetPolarPoint(startPoint, angle + GeometryUtils.NinetyDegreesInRadians(), matWidth);
                Line markerLine = new(startPoint, endPoint)
                {
                    LineWeight = LineWeight.LineWeight020
                };
                // Markers are transient graphics only; they are never added to the database and
                // must be removed through ClearTransientGraphics.
                _ = tm.AddTransient(markerLine, TransientDrawingMode.Contrast, 128, intCol);
                markers.Add(markerLine);
                // The label shows the full length from the trimmed copy, not the available length
                // used for positioning, and is rotated 45 degrees plus the coordinate-system
                // angle.
                CreateMarkerTextLabel(markerLine.StartPoint, 0.1, fullLenCopy[i], Math.PI / 4 + coordsAngleRad, tm, intCol);
            }

            // The running total is shown at the cursor only while it is below the last full
            // length.
            if (matTotalLength < fullLengthList.Last())
            {
                CreateTotalLengthTextLabel(cursorPoint, 0.1, matTotalLength, coordsAngleRad, tm, intCol);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Places one circle per available cable length along the polyline, measuring cumulatively
    /// across segments, with a text label at each; lengths beyond the polyline's end keep
    /// placeholder circles.
    /// </summary>
    public static void SetCableLengthMarkers(Polyline polyline, List<Circle> markers, List<double> fullLengthList, List<double> availableLengthList, Plane plane,
        Point3d cursorPoint, double totalLength, double lastLength, double coordsAngleRad)
    {
        // Unlike the mat version, this method has no surrounding catch, so exceptions reach the
        // caller.
        ClearTransientGraphics(markers);
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            return;
        }

        using DocumentLock documentLock = doc.LockDocument();
        TransientManager tm = TransientManager.CurrentTransientManager;
        IntegerCollection intCol = [];
        List<double> fullLenCopy = new(fullLengthList);
        int diff = fullLengthList.Count - availableLengthList.Count;
        for (int i = 0; i < diff; i++)
        {
            _ = fullLenCopy.Remove(fullLengthList[i]);
        }

        // Missing markers are filled with radius-0.001 circles at the origin; that radius marks
        // "not placed", which IsLastLengthReached and the trimming methods test against.
        while (markers.Count < availableLengthList.Count)
        {
            Point3d point3D = new();
            Circle newMarker = new(point3D, Vector3d.ZAxis, 0.001);
            markers.Add(newMarker);
        }

        // Cumulative length from the polyline start to the end of the current segment.
        double segmentLength = 0.0;
        int markerIndex = 0;
        // Example: segments of 2 and 3 with lengths [1.5, 4]: after segment 0 the total is 2, so
        // 1.5 is placed 0.5 back from its end and 4 waits; after segment 1 the total is 5, so 4 is
        // placed 1.0 back from that end.
        for (int segmentIndex = 0; segmentIndex < polyline.NumberOfVertices - 1; segmentIndex++)
        {
            bool found = false;
            switch (polyline.GetSegmentType(segmentIndex))
            {
                case SegmentType.Arc:
                    CircularArc2d arc = polyline.GetArcSegment2dAt(segmentIndex);
                    segmentLength += arc.GetLength(arc.GetParameterOf(arc.StartPoint), arc.GetParameterOf(arc.EndPoint));
                    arc.Dispose();
                    found = true;
                    break;
                case SegmentType.Line:
                    LineSegment2d line = polyline.GetLineSegment2dAt(segmentIndex);
                    segmentLength += line.Length;
                    line.Dispose();
                    found = true;
                    break;
                case SegmentType.Coincident:
                    break;
                case SegmentType.Point:
                    break;
                case SegmentType.Empty:
                    break;
                default:
                    // Unknown segment types throw with a localized message instead of being
                    // skipped.
                    throw new NotImplementedException(Resources.Str_Error_SetLengthMarkersSegmentType);
            }

            // Coincident, point and empty segments add no length and place no markers.
            if (!found)
            {
                continue;
            }
            // Starting at markerIndex means each length is placed once; j and markerIndex advance
            // together, so the label index matches the circle index.
            for (int j = markerIndex; j < availableLengthList.Count; j++)
            {
                double len = availableLengthList[j];

                // Jos segmenttiin ei mahdu enää laskettua pituutta, siirrytään seuraavaan segmenttiin
                if (len > segmentLength)
                {
                    break;
                }

                // Partiopoikain kysymys: Jos piirretään polyviivaa suoraan pitkin, sillä ei ole välttämättä ollut up 'toY' direction tai down 'fromY' direction -pisteitä. Tällöin takaperin (tai eteenpäin) mentäessä arvo on oikea, mutta esim. labelia asettaessa se pitäisi laittaa epäsilmukkamaisesti.
                Point3d point;
                switch (polyline.GetSegmentType(segmentIndex))
                {
                    case SegmentType.Arc:
                        try
                        {
                            CircularArc3d arc3D = polyline.GetArcSegmentAt(segmentIndex);
                            Vector3d vecFirstToCenter = arc3D.Center.GetVectorTo(arc3D.StartPoint);
                            Vector3d vecEndToCenter = arc3D.Center.GetVectorTo(arc3D.EndPoint);
                            // The point is found by turning back from the arc's end radius by the
                            // remaining distance divided by the radius; e.g. 0.5 back on radius 2
                            // is 0.25 radians.
                            double angle = vecEndToCenter.AngleOnPlane(plane);
                            double angleCorrection = (segmentLength - len) / arc3D.Radius;
                            int sign = 1;
                            // The change in angle between the start and end radius vectors decides
                            // the arc's turning direction: about -π/2, about 1.5π, or a change
                            // between -π/2 and 0 reverses the sign.
                            double chg = vecEndToCenter.AngleOnPlane(plane) - vecFirstToCenter.AngleOnPlane(plane);
                            if (Math.Abs(chg - -Math.PI / 2) < 0.01 || Math.Abs(chg - Math.PI * 1.5) < 0.01 ||
                                (chg < 0 && chg > -Math.PI / 2 - 0.01))
                            {
                                sign = -1;
                            }

                            point = GeometryUtils.GetPolarPoint(arc3D.Center, angle - angleCorrection * sign, arc3D.Radius);
                            arc3D.Dispose();
                        }
                        catch (Exception)
                        {
                            // If reading the arc fails, the point is measured back from the
                            // segment end along the straight line between its ends.
                            LineSegment3d lineSegment = polyline.GetLineSegmentAt(segmentIndex);
                            point = GeometryUtils.GetPolarPoint(lineSegment.EndPoint,
                                lineSegment.EndPoint.GetVectorTo(lineSegment.StartPoint)
                                    .AngleOnPlane(plane),
                                segmentLength - len);
                            lineSegment.Dispose();
                        }
                        break;
                    case SegmentType.Line:
                        LineSegment3d line = polyline.GetLineSegmentAt(segmentIndex);
                        // On a line the point is measured back from the segment end towards its
                        // start by the remaining distance.
                        point = GeometryUtils.GetPolarPoint(line.EndPoint, line.EndPoint.GetVectorTo(line.StartPoint)
                            .AngleOnPlane(plane), segmentLength - len);
                        line.Dispose();
                        break;
                    default:
                        point = markerIndex <= 0
                            ? new Point3d()
                            : markers[markerIndex - 1].Center;
                        break;
                }

                // Asetetaan vielä piste oman merkin keskipisteeksi.
                if (markerIndex < markers.Count)
                {
                    Circle newMarker = markers[markerIndex];
                    newMarker.Center = point;
                    newMarker.Radius = 0.05;
                    _ = tm.AddTransient(newMarker, TransientDrawingMode.Contrast, 128, intCol);
                }

                CreateMarkerTextLabel(point, 0.1, fullLenCopy[j], Math.PI / 4 + coordsAngleRad, tm, intCol);
                markerIndex++;
                // Stops once every available length has a position.
                if (markerIndex >= availableLengthList.Count)
                {
                    break;
                }
            }
        }

        // As with mats, the total label appears only while the total is below the last length.
        if (totalLength < lastLength)
        {
            CreateTotalLengthTextLabel(cursorPoint, 0.1, totalLength, coordsAngleRad, tm, intCol);
        }
    }

    /// <summary>
    /// True only when the last marker in the list has been placed on the line, meaning every
    /// available length fit.
    /// </summary>
    public static bool IsLastLengthReached(List<Circle> markers) => markers.Count > 0 && markers[^1].Radius > 0.001;

    /// <summary>
    /// Antaa voimassaolevan viimeisen piirrettävän mitan, ja katkaisee mittamerkin viimeisen kohtaan.
    /// </summary>
    /// <param name="markers"> Mittamerkki-ympyrät, joista viimeisten tutkitaan massa on oikea. </param>
    /// <param name="polyline"> Piirrettävä polyline. </param>
    /// <param name="plane"> Mm. off-planarien korjausta varten. </param>
    public static void StopDrawingToLastLength(Polyline polyline, List<Circle> markers, Plane plane)
    {
        // The last circle with a radius above the 0.001 placeholder is the furthest reached
        // length.
        Circle lastMarker = markers.FindLast(m => m.Radius > 0.001);
        if (lastMarker == null)
        {
            return;
        }

        // Nothing is trimmed until the final length has been reached.
        if (!IsLastLengthReached(markers))
        {
            return;
        }

        Point2d center = lastMarker.Center.Convert2d(plane);
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            return;
        }

        // Searches segments from the end so that the last segment containing the marker centre is
        // found.
        int index = polyline.NumberOfVertices - 1;
        while (index >= 0)
        {
            if (polyline.OnSegmentAt(index, center, 0))
            {
                break;
            }
            index--;
        }

        // Every vertex after that segment is moved onto the marker centre, collapsing the tail;
        // e.g. with 5 vertices and the centre on segment 2, vertices 3 and 4 are moved. If no
        // segment contains the centre, the index becomes 0 and all vertices are moved.
        index++;
        while (index <= polyline.NumberOfVertices - 1)
        {
            polyline.SetPointAt(index, center);
            index++;
        }
    }

    /// <summary>
    /// Gets an attachment point for cable.
    /// </summary>
    /// <param name="polyline"> The polyline. </param>
    /// <param name="length"> Length of the point in mat length. </param>
    /// <param name="matWidth"> Width of the mat. Is needed when length means outer edge of mat. </param>
    public static Point3d GetPointAtMat(Polyline polyline, double length, Plane plane, double matWidth, bool forceToFirstArc)
    {
        // Any first-segment type other than Arc or Line returns the origin point.
        Point3d pnt = new();
        switch (polyline.GetSegmentType(0))
        {
            case SegmentType.Arc:
                // Unless forced to the first arc, the shorter of arcs 0 and 2 is used.
                int iter = forceToFirstArc
                    ? 0
                    : GetShortestArcIndex(polyline);
                CircularArc3d arc = polyline.GetArcSegmentAt(iter);
                // In case intersection lies in [0] segment, then there is no need to reverse param.
                double param;
                switch (iter)
                {
                    case 0 or 1:
                        param = arc.GetParameterAtLength(0, length, true, 0);
                        pnt = arc.EvaluatePoint(param);
                        break;
                    case 2:
                        // On arc 2 the length is taken from the opposite end (arc length minus
                        // length), and the point is then pushed one mat width at a right angle to
                        // the polyline's direction; if the direction cannot be computed the
                        // unshifted point is returned.
                        param = arc.GetParameterAtLength(0, arc.GetLength(arc.GetParameterOf(arc.StartPoint),
                            arc.GetParameterOf(arc.EndPoint), 0) - length, true, 0);
                        pnt = arc.EvaluatePoint(param);
                        try
                        {
                            double angle = polyline.GetFirstDerivative(pnt).AngleOnPlane(plane);
                            pnt = GeometryUtils.GetPolarPoint(pnt, angle + GeometryUtils.NinetyDegreesInRadians(), matWidth);
                        }
                        catch (Exception)
                        {
                        }
                        break;
                }
                break;
            case SegmentType.Line:
                LineSegment3d line = polyline.GetLineSegmentAt(0);
                // Parameter 0 of a line segment is its start point, so the point lies the given
                // length from vertex 0.
                param = line.GetParameterAtLength(0, length, true, 0);
                pnt = line.EvaluatePoint(param);
                break;
        }

        return pnt;
    }

    /// <summary>
    /// Returns 0 unless segments 0 and 2 are both arcs; equal lengths return 2.
    /// </summary>
    public static int GetShortestArcIndex(Polyline polyline)
    {
        if (polyline.GetSegmentType(0) != SegmentType.Arc || polyline.GetSegmentType(2) != SegmentType.Arc)
        {
            return 0;
        }

        CircularArc3d arc1 = polyline.GetArcSegmentAt(0);
        CircularArc3d arc2 = polyline.GetArcSegmentAt(2);
        // Arc lengths are computed with a 0.01 tolerance, so nearly equal arcs may compare either
        // way.
        double arc1Length = arc1.GetLength(arc1.GetParameterOf(arc1.StartPoint), arc1.GetParameterOf(arc1.EndPoint), 0.01);
        double arc2Length = arc2.GetLength(arc2.GetParameterOf(arc2.StartPoint), arc2.GetParameterOf(arc2.EndPoint), 0.01);
        return arc1Length < arc2Length ? 0 : 2;
    }

    public static Polyline CreateCompound(Point3d startPoint, Point3d endPoint, double matLineWidth, out ObjectId objId)
    {
        Polyline compoundLine = new()
        { Closed = false };
        // Only X and Y are used, so the compound line lies at elevation 0, with constant start and
        // end width matLineWidth.
        compoundLine.AddVertexAt(compoundLine.NumberOfVertices, new Point2d(startPoint.X, startPoint.Y), 0, matLineWidth, matLineWidth);
        compoundLine.AddVertexAt(compoundLine.NumberOfVertices, new Point2d(endPoint.X, endPoint.Y), 0, matLineWidth, matLineWidth);
        // The drawing receives a clone, so objId refers to the database copy and the returned
        // polyline stays outside the database.
        objId = SetEntityToDrawing(compoundLine);
        return compoundLine;
    }

    /// <summary>
    /// Konvertoi matkojen pituudet kaapeleiden pituuksiksi, jos <see cref="ProductFamily.CablePerMatMeterM"/> on määritelty > 0.
    /// </summary>
    public static List<double> ConvertToCableLengthList(List<double> lengthList, ProductFamily family)
    {
        // Jos ala ole määritelty, palautetaan sama lista, mikä tuli sisään.
        if (family.CablePerMatMeterM < 0.00001)
        {
            // The same list instance is returned, not a copy, when the ratio is zero, negative or
            // below 0.00001.
            return lengthList;
        }

        List<double> cableLengths = [];
        // Example: [2, 3.5] with 4 m of cable per mat metre gives [8, 14].
        lengthList.ForEach(len => cableLengths.Add(len * family.CablePerMatMeterM));
        return cableLengths;
    }

    public static double AskSafetyDistance(double defaultValue)
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        // Spaces end the input, and an empty reply accepts the default, which is shown in
        // invariant format.
        PromptStringOptions promptOptions = new(Environment.NewLine + Resources.Str_CommandPrompt_Default + Resources.Str_Message_Ask_SafetyDistance)
        {
            AllowSpaces = false,
            DefaultValue = defaultValue.ToString(CultureInfo.InvariantCulture),
            UseDefaultValue = true,
        };
        while (true)
        {
            PromptResult promptResult = doc.Editor.GetString(promptOptions);
            // Cancel or any other non-OK status leaves the loop and returns the default.
            if (promptResult.Status != PromptStatus.OK)
            {
                break;
            }

            // Parsed in the invariant format that the default is shown in.
            if (double.TryParse(promptResult.StringResult, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
            {
                // Values below 0.02, e.g. 0.01, are rejected like unparsable text: a message is
                // shown and the prompt repeats.
                if (val >= 0.02)
                {
                    return val;
                }
            }

            _ = ObneraMessage.Show(Resources.Str_Message_Invalid_CC);
        }

        return defaultValue;
    }

    /// <summary>
    /// Extends the last segment of the cable so that the product will fit to its length.
    /// </summary>
    /// <param name="polyline"> The polyline. </param>
    /// <param name="productLength"> Length of the product. </param>
    /// <param name="nextLength"> Length of the next in a list. </param>
    /// <returns>
    /// A Point3d.
    /// </returns>
    public static Point3d ExtendCable(Polyline polyline, double productLength, double nextLength, Plane plane)
    {
        // Only returns a moved end point; the polyline itself is not changed. Example: next 10 and
        // product 9.8 gives (0.2)/10 = 0.02, within 3%, so the end moves 0.2 further; product 9.5
        // gives 0.05 and the end is returned as it is.
        if (polyline.NumberOfVertices < 2 || nextLength <= 0 || (nextLength - productLength) / nextLength > 0.03)
        {
            return polyline.EndPoint;
        }

        Point3d polylineEnd = polyline.EndPoint;
        Point3d temp = polyline.EndPoint;
        // The last segment starts at the second-to-last vertex.
        int index = polyline.NumberOfVertices - 2;
        SegmentType type = polyline.GetSegmentType(index);
        switch (type)
        {
            case SegmentType.Arc:
                CircularArc3d arc3D = polyline.GetArcSegmentAt(index);
                // Like the line case, the end moves by the difference along the arc's direction
                // at its end: the radius there turned a quarter towards the bulge's side.
                temp = GeometryUtils.GetPolarPoint(polylineEnd,
                    arc3D.Center.GetVectorTo(polylineEnd).AngleOnPlane(plane) + (polyline.GetBulgeAt(index) > 0 ? Math.PI / 2 : -Math.PI / 2),
                    nextLength - productLength);
                break;
            case SegmentType.Line:
                LineSegment3d lineSegment = polyline.GetLineSegmentAt(index);
                // A product longer than nextLength makes the distance negative, so the point moves
                // back along the last segment.
                temp = GeometryUtils.GetPolarPoint(polylineEnd,
                    lineSegment.StartPoint.GetVectorTo(lineSegment.EndPoint).AngleOnPlane(plane),
                    nextLength - productLength);
                break;
            case SegmentType.Coincident:
                // For coincident, point and empty segments the end point is returned as it is.
                break;
            case SegmentType.Point:
                break;
            case SegmentType.Empty:
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return temp;
    }

    public static bool ExtendMat(ObjectId matId, ProductFamily family, List<double> availableLengths, Plane plane, Matrix3d ucs, bool lastLengthReached)
    {
        // Returns false without opening the drawing when the last length is already reached.
        if (lastLengthReached)
        {
            return false;
        }

        // The first positive available length is paired with the variant length at the same index,
        // so both lists must be in the same order.
        int index = availableLengths.FindIndex(len => len > 0);
        if (index < 0)
        {
            return false;
        }

        double requestedLength = availableLengths[index];
        List<double> variantLengths = family.GetVariantLengthList();
        double variantLength = variantLengths[index];
        // Extension only happens for a short remainder: e.g. variant 3.0 allows up to 0.15, so 0.1
        // extends and 0.2 does not.
        bool extendToVerySmall = requestedLength <= 0.05 * variantLength;

        using (DocumentLock documentLock = Application.DocumentManager.MdiActiveDocument.LockDocument())
        {
            Database database = HostApplicationServices.WorkingDatabase;
            using Transaction tr = database.TransactionManager.StartTransaction();
            // Each early return below aborts the transaction, so the mat is unchanged when false
            // is returned.
            if (tr.GetObject(matId, OpenMode.ForWrite) is not Polyline mat)
            {
                return false;
            }

            if (mat.NumberOfVertices < 4)
            {
                return false;
            }

            if (!extendToVerySmall)
            {
                return false;
            }

            // Both ends of the mat (vertices 1 and 2) are moved by the requested length; for arcs
            // the returned value is the angle turned, for lines it is 0.
            double lenChg = SetNewPointForMat(requestedLength, ucs, plane, mat, 1);
            double lenChg2 = SetNewPointForMat(requestedLength, ucs, plane, mat, 2);
            // The end that turned less is turned again by the difference, so both ends turn the
            // same angle; e.g. 0.05 rad on vertex 1 and 0.04 rad on vertex 2 gives vertex 2
            // another 0.01 rad.
            if (lenChg2 - lenChg > 0.0000001)
            {
                _ = SetNewPointForMat(requestedLength, ucs, plane, mat, 1, lenChg2 - lenChg);
            }
            else if (lenChg - lenChg2 > 0.0000001)
            {
                _ = SetNewPointForMat(requestedLength, ucs, plane, mat, 2, lenChg - lenChg2);
            }

            tr.Commit();
        }

        return true;
    }

    /// <summary>
    /// Sets the cable's existing segments' end points accordingly to result of "Set Length Markers".
    /// </summary>
    /// <param name="pline"> The pline. </param>
    /// <param name="plane"> Asettaa pt oik. korkeusulottuvuudelle polylinea luodessa. </param>
    public static bool SetPointsAccordingToLengthMarkers(Polyline pline, Plane plane, ref Dictionary<ObjectId, ProductShape> objIds, Line lastAcceptedLengthMarkOnSnippet, Line lastAcceptedLengthMarkOnPrevSnippet)
    {
        // Edits the passed polyline directly, outside any transaction, except in the last case,
        // which works on the drawing's stored pieces.
        if (Application.DocumentManager.MdiActiveDocument == null)
        {
            return false;
        }

        // Onko kyseessä currently incomplete product -product toista koskeva tapaus
        if (lastAcceptedLengthMarkOnSnippet != null &&
            pline.OnSegmentAt(0, lastAcceptedLengthMarkOnSnippet.StartPoint.Convert2d(plane), 0))
        {
            pline.SetPointAt(1, lastAcceptedLengthMarkOnSnippet.StartPoint.Convert2d(plane));
            pline.SetPointAt(2, lastAcceptedLengthMarkOnSnippet.EndPoint.Convert2d(plane));
            return true;
        }

        // Onko kyseessä jo completed product -product toista koskeva tapaus
        if (lastAcceptedLengthMarkOnPrevSnippet != null &&
            pline.OnSegmentAt(0, lastAcceptedLengthMarkOnPrevSnippet.StartPoint.Convert2d(plane), 0))
        {
            pline.SetPointAt(1, lastAcceptedLengthMarkOnPrevSnippet.StartPoint.Convert2d(plane));
            pline.SetPointAt(2, lastAcceptedLengthMarkOnPrevSnippet.EndPoint.Convert2d(plane));
            return true;
        }

        // Jos kyseisen kaapelin pohjalta on jo aiemmin luotu sarja saman kaapelin eri pituuksia
        return lastAcceptedLengthMarkOnPrevSnippet != null && FindMarkerFromPolylines(plane, ref objIds, lastAcceptedLengthMarkOnPrevSnippet);
    }

    /// <summary>
    /// Gets entity collection on layer.
    /// </summary>
    /// <param name="layerName"> Name of the layer. </param>
    /// <returns>
    /// The entities on layer.
    /// </returns>
    public static ObjectIdCollection GetEntitiesOnLayer(string layerName)
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        // Collect all entities in from current document that in specified layer.
        TypedValue[] filterlist = [new((int)DxfCode.LayerName, layerName)];
        SelectionFilter filter = new(filterlist);
        PromptSelectionResult selRes = ed.SelectAll(filter);
        // Any status other than OK, including an empty selection, gives an empty collection.
        return selRes.Status == PromptStatus.OK
            ? new ObjectIdCollection(selRes.Value.GetObjectIds())
            : [];
    }

    /// <summary>
    /// Checks if the length marker is before the last marker shown. If yes, deletes everything after this marker scope.
    /// </summary>
    /// <param name="polyline"> The polyline. </param>
    /// <param name="isCalledFromOutside"> Is it a call from outside the application. </param>
    /// <param name="allowMessages"> Is showing message allowed, e.g. can we show an error messagebox if some lengths don't fill up. </param>
    /// <param name="markers"> The markers. </param>
    /// <param name="plane"> The plane. </param>
    /// <returns>
    /// false, if a marker was found and the polyline was cut to it. If no marker was found, the value of <paramref name="allowMessages"/>. True, if the polyline is null.
    /// </returns>
    public static bool BreakToLastLengthMarker(Polyline polyline, bool isCalledFromOutside, bool allowMessages,
        List<Circle> markers, Plane plane, Matrix3d ucs)
    {
        // A null polyline counts as true, the same value as "no marker found while messages are
        // allowed".
        if (polyline == null)
        {
            return true;
        }

        // Only placed markers (radius above 0.001) whose centre is on the polyline, within the
        // default point tolerance, are considered; the last such marker is the cut point.
        Circle foundMarker = markers.FindLast(m => m.Radius > 0.001 && m.Center.Equals(polyline.GetClosestPointTo(m.Center, false)));
        if (foundMarker != null)
        {
            Point3d cutPoint = polyline.GetClosestPointTo(foundMarker.Center, false);
            double arcBulgeChange = 0.0;
            for (int i = 0; i < polyline.NumberOfVertices - 1; i++)
            {
                if (!polyline.OnSegmentAt(i, cutPoint.Convert2d(plane), arcBulgeChange))
                {
                    continue;
                }

                // A first segment has no previous vertex, so its arc's own direction at the start
                // is taken before the cut.
                Vector3d firstArcTangent = i == 0 && polyline.GetSegmentType(0) == SegmentType.Arc
                    ? polyline.GetArcSegmentAt(0).GetTangent(polyline.StartPoint).Direction
                    : default;
                // The segment's end vertex moves to the cut point; for an arc segment the old
                // bulge no longer fits the new ends, so it is computed again below.
                polyline.SetPointAt(i + 1, cutPoint.Convert2d(plane));
                if (polyline.GetSegmentType(i) == SegmentType.Arc)
                {
                    try
                    {
                        Point3d arcStart = polyline.GetPoint3dAt(i);
                        Point3d arcEnd = polyline.GetPoint3dAt(i + 1);
                        // The incoming direction comes from the previous vertex.
                        Vector3d tangent = i > 0 ? polyline.GetPoint3dAt(i - 1).GetVectorTo(arcStart) : firstArcTangent;
                        // A zero incoming direction (previous vertex equal to the arc start) is
                        // replaced by the reversed tangent of the arc two segments back at vertex
                        // i - 1.
                        if (Math.Abs(tangent.X) < 0.0001 && Math.Abs(tangent.Y) < 0.0001 &&
                            Math.Abs(tangent.Z) < 0.0001)
                        {
                            if (polyline.GetSegmentType(i - 2) == SegmentType.Arc)
                            {
                                using CircularArc3d prevArc = polyline.GetArcSegmentAt(i - 2);
                                Line3d lin = prevArc.GetTangent(polyline.GetPoint3dAt(i - 1));
                                tangent = lin.Direction.MultiplyBy(-1);
                            }
                        }

                        double arcRad = GeometryUtils.ComputeAngle(arcStart, arcEnd, tangent, ucs);
                        // The bulge is computed as tan(arcRad / 2); e.g. arcRad = π/4 gives about
                        // 0.414, which is the bulge of a 90-degree arc.
                        double bulge = Math.Tan(arcRad * 0.5);
                        // Jostakin syystä hyvin pitkillä linjoilla ei toimi.
                        bulge = bulge > 1000 ? 1000 : bulge;
                        bulge = bulge < -1000 ? -1000 : bulge;
                        // If any step throws, the vertex stays moved but keeps its old bulge.
                        polyline.SetBulgeAt(i, bulge);
                    }
                    catch (Exception)
                    {
                    }
                }

                // Vertices are removed from the end until the cut vertex is the last one.
                int lastVertexIndex = polyline.NumberOfVertices - 1;
                while (lastVertexIndex > i + 1)
                {
                    polyline.RemoveVertexAt(lastVertexIndex);
                    lastVertexIndex = polyline.NumberOfVertices - 1;
                }

                // Only the first segment containing the cut point is cut.
                break;
            }
        }
        else
        {
            // The non-short-circuit & evaluates both flags; the message appears only for internal
            // calls with messages allowed.
            if (!isCalledFromOutside & allowMessages)
            {
                _ = ObneraMessage.Show(Resources.Str_Message_Error_Length);
            }

            // With no marker found the polyline is unchanged and the result simply reflects
            // allowMessages.
            return allowMessages;
        }

        // False is also returned when a marker was found but no segment contained its point,
        // leaving the polyline unchanged.
        return false;
    }
}
