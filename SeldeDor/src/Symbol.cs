using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace SeldeDor
{
    /// <summary>
    /// The index symbol of a placed product: a circle with the product index at the start of the
    /// product's first polyline.
    /// </summary>
    public static class Symbol
    {
        private const string SymbolLayerName = "Obnera plugin symbols";
        private const double SymbolRadius = 0.1;

        /// <summary>
        /// Adds the symbol of a product being placed to model space and returns its entities, the
        /// circle first. The product index is one above the highest index on the symbol layer.
        /// </summary>
        public static List<Entity> CreateSymbolForPolylines(Transaction transaction, List<Polyline> polylines, Plane plane, Matrix3d ccs, out int productIndex)
        {
            productIndex = 0;
            List<Entity> symbol = [];
            Autodesk.AutoCAD.DatabaseServices.Database database = HostApplicationServices.WorkingDatabase;
            BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            foreach (ObjectId id in modelSpace)
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is DBText text && text.Layer == SymbolLayerName &&
                    int.TryParse(text.TextString, out int index) && index > productIndex)
                {
                    productIndex = index;
                }
            }

            productIndex++;
            if (polylines.Count == 0)
            {
                return symbol;
            }

            Point3d center = polylines[0].StartPoint;
            double rotation = Vector3d.XAxis.TransformBy(ccs).AngleOnPlane(plane);
            symbol.Add(new Circle(center, plane.Normal, SymbolRadius));
            symbol.Add(new DBText
            {
                Position = GeometryUtils.GetPolarPoint(center, rotation + 5 * System.Math.PI / 4, SymbolRadius * 0.7),
                Height = SymbolRadius,
                TextString = productIndex.ToString(),
                Rotation = rotation
            });
            foreach (Entity entity in symbol)
            {
                AutoCADLayer.SetLayer(entity, transaction, database, SymbolLayerName);
                modelSpace.AppendEntity(entity);
                transaction.AddNewlyCreatedDBObject(entity, true);
            }

            return symbol;
        }
    }
}
