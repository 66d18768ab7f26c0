using Autodesk.AutoCAD.DatabaseServices;

namespace SeldeDor
{
    /// <summary>
    /// Layer helpers.
    /// </summary>
    public static class AutoCADLayer
    {
        /// <summary>
        /// Puts the entity on the named layer, adding the layer to the drawing when it lacks it.
        /// Returns the layer's id.
        /// </summary>
        public static ObjectId SetLayer(Entity entity, Transaction transaction, Autodesk.AutoCAD.DatabaseServices.Database database, string layerName)
        {
            LayerTable layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            if (!layerTable.Has(layerName))
            {
                layerTable.UpgradeOpen();
                LayerTableRecord layer = new LayerTableRecord { Name = layerName };
                layerTable.Add(layer);
                transaction.AddNewlyCreatedDBObject(layer, true);
            }

            entity.Layer = layerName;
            return layerTable[layerName];
        }
    }
}
