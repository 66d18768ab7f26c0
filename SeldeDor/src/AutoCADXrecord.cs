using Autodesk.AutoCAD.DatabaseServices;
using SeldeDor.Models;
using System.Collections.Generic;

namespace SeldeDor
{
    /// <summary>
    /// Keeps a placed product's data (title and value pairs) in an Xrecord of the object's
    /// extension dictionary.
    /// </summary>
    public static class AutoCADXrecord
    {
        /// <summary>
        /// Key of the record in the extension dictionary. GetData looks up this same key, so data
        /// stored under an earlier key is no longer found.
        /// </summary>
        private const string ProductDataKey = "ObneraProductData";

        /// <summary>
        /// Stores the product's data with the object. A null product, or one without data, keeps
        /// nothing and gives false.
        /// </summary>
        public static bool SetData(Product product, Transaction transaction, ObjectId objectId)
        {
            List<ProductDataItem> productData = product?.GetProductData();
            // Only null stops here. An empty list still writes an empty record and returns true.
            if (productData == null)
            {
                return false;
            }

            // Opened for write because creating the extension dictionary changes the object.
            DBObject dbObject = transaction.GetObject(objectId, OpenMode.ForWrite);
            if (dbObject.ExtensionDictionary.IsNull)
            {
                dbObject.CreateExtensionDictionary();
            }

            DBDictionary dictionary = (DBDictionary)transaction.GetObject(dbObject.ExtensionDictionary, OpenMode.ForWrite);
            List<TypedValue> values = new List<TypedValue>();
            foreach (ProductDataItem item in productData)
            {
                // Title and value alternate, as GetData reads them back in pairs. Two items give
                // four values: title1, value1, title2, value2.
                values.Add(new TypedValue((int)DxfCode.Text, item.Title));
                values.Add(new TypedValue((int)DxfCode.Text, item.Value));
            }

            Xrecord xrecord = new Xrecord { Data = new ResultBuffer(values.ToArray()) };
            // SetAt on an existing key replaces the earlier record, so storing again overwrites
            // the data rather than adding to it.
            dictionary.SetAt(ProductDataKey, xrecord);
            // Nothing is kept until the caller commits the transaction.
            transaction.AddNewlyCreatedDBObject(xrecord, true);
            return true;
        }

        /// <summary>
        /// The data kept with the object; empty when it keeps none.
        /// </summary>
        public static List<ProductDataItem> GetData(ObjectId objectId)
        {
            List<ProductDataItem> productData = new List<ProductDataItem>();
            using (Transaction transaction = objectId.Database.TransactionManager.StartTransaction())
            {
                DBObject dbObject = transaction.GetObject(objectId, OpenMode.ForRead);
                if (dbObject.ExtensionDictionary.IsNull)
                {
                    return productData;
                }

                DBDictionary dictionary = (DBDictionary)transaction.GetObject(dbObject.ExtensionDictionary, OpenMode.ForRead);
                if (!dictionary.Contains(ProductDataKey))
                {
                    return productData;
                }

                Xrecord xrecord = (Xrecord)transaction.GetObject(dictionary.GetAt(ProductDataKey), OpenMode.ForRead);
                TypedValue[] values = xrecord.Data.AsArray();
                // A trailing value without a partner is dropped: five values give two items.
                for (int i = 0; i + 1 < values.Length; i += 2)
                {
                    // The casts assume both values are strings, as SetData writes them.
                    productData.Add(new ProductDataItem { Title = (string)values[i].Value, Value = (string)values[i + 1].Value });
                }

                transaction.Commit();
            }

            return productData;
        }
    }
}
