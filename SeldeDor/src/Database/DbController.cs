/*
 * Loads product data from a local Qbase database kept in a Qbase folder beside the executing
 * assembly. The constructor locates the .ddq and .qpd files. GetProductList then opens the
 * database and takes a read lock. It reads each family record that passes a filter into a
 * ProductFamily and fills each family with Mat or Cable products by looking up its variant ids. It
 * then writes record attachments as .dxf files to the temp folder and closes the database. Every
 * attribute read goes through GetDbValue, which picks a typed getter from the numeric range of the
 * attribute id, and failures end as error messages rather than leaving the public members.
 */
using SeldeDor.Models;
using SeldeDor.Properties;
using Qbase;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace SeldeDor.Database
{
  public class DbController
  {
    private readonly CQbaseFile obneraDb;
    /// <summary>
    /// Shared by the private helpers during one GetProductList call, and replaced by a fresh list
    /// on each call once the database is open and locked.
    /// </summary>
    private List<ProductFamily> productFamilies;

    /// <summary>
    /// If this setup fails, only an error is shown. obneraDb then stays null, and GetProductList
    /// fails into its own error path.
    /// </summary>
    public DbController()
    {
      try
      {
        // Example: an assembly in C:\App gives C:\App\, so path becomes C:\App\Qbase\. If the
        // directory name is null, the concatenation treats null as empty and path is the relative
        // "Qbase\".
        string directoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (directoryName != null && !directoryName.EndsWith("\\"))
          directoryName += "\\";
        string path = directoryName + "Qbase\\";
        DdqFile = path + "DorreviaQpd.ddq";
        // When no .qpd file exists, files is empty and files[0] throws an
        // IndexOutOfRangeException, which the catch below turns into the error message. When
        // several exist, whichever GetFiles lists first is used.
        string[] files = Directory.GetFiles(path, "*.qpd", SearchOption.TopDirectoryOnly);
        if (!string.IsNullOrEmpty(files[0]))
          QpdFile = files[0];
        else
          throw new Exception();
        obneraDb = new CQbaseFile();
      }
      catch (Exception ex)
      {
        ObneraMessage.ShowError("Cannot open local database file.");
      }
    }

    /// <summary>
    /// Get-only auto properties, so DdqFile and QpdFile can be set only in the constructor.
    /// </summary>
    private string DdqFile { get; }

    private string QpdFile { get;}

    public List<ProductFamily> GetProductList()
    {
      try
      {
        // The single | evaluates both operands, so lockForRead is called even when openDatabase
        // returns false. Either failure is reported through the catch.
        if (!obneraDb.openDatabase(DdqFile, QpdFile, false) | !obneraDb.lockForRead())
          throw new Exception();
        // A new list is created only after opening and locking succeed. If they fail, the method
        // returns whatever the field already held: null on a first call, or the list from an
        // earlier call.
        productFamilies = new List<ProductFamily>();
        // Families and variants are read before the attachment pass, because that pass resets the
        // filters that the family read depends on.
        GetProductListFromDatabase();
        GetAllAttachmentsFromDatabase();
        obneraDb.endLock();
        obneraDb.closeDatabase();
      }
      catch (Exception ex)
      {
        // The message adds the exception text and the .qpd path. For attribute failures the text
        // comes from GetDbValue and names the family and the attribute id.
        ObneraMessage.ShowError("Get products from database failed." + Environment.NewLine + ex.Message + Environment.NewLine + QpdFile);
      }
      return productFamilies;
    }

    /// <summary>
    /// Maps an attribute id to a storage type by its offset within a block of 1000, for blocks 1000
    /// through 9000. Examples: 1150 is 1000+150, giving "int". 1310 gives "float", 1401 gives
    /// "double", 1584 and 9553 give "string", and 1604 gives "string[]_record". Offsets 50–99 and
    /// 900–999, and ids outside the blocks, fall through to "unknown".
    /// </summary>
    private static string GetTypeByAttributeId(short attributeId)
    {
      for (int index = 1000; index <= 9000; index += 1000)
      {
        if (attributeId >= index && attributeId <= index + 49)
          return "byte";
        if (attributeId >= index + 100 && attributeId <= index + 199)
          return "int";
        if (attributeId >= index + 200 && attributeId <= index + 249)
          return "long";
        if (attributeId >= index + 250 && attributeId <= index + 299)
          return "date";
        if (attributeId >= index + 300 && attributeId <= index + 399)
          return "float";
        if (attributeId >= index + 400 && attributeId <= index + 449)
          return "double";
        if (attributeId >= index + 450 && attributeId <= index + 499)
          return "point";
        if (attributeId >= index + 500 && attributeId <= index + 599)
          return "string";
        if (attributeId >= index + 600 && attributeId <= index + 899)
          return "string[]_record";
      }
      return "unknown";
    }

    private void GetAllAttachmentsFromDatabase()
    {
      // Clearing the filters lets the loop visit every record, not only the filtered family
      // records.
      obneraDb.resetFilters();
      bool flag = obneraDb.fetchFirstRec();
      while (flag)
      {
        string obnera_code = string.Empty;
        // Records without an object id are skipped. The id names the temp file, e.g. an id ABC
        // gives <temp>\ABC.dxf.
        if (obneraDb.getObjId(ref obnera_code))
        {
          string path = Path.GetTempPath() + obnera_code + ".dxf";
          // Any existing file is deleted first, so a record with no attachment leaves no stale
          // file from an earlier run.
          if (File.Exists(path))
            File.Delete(path);
          MemoryStream attachment = new MemoryStream();
          if (obneraDb.getAttachment(ref attachment))
          {
            using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write))
              attachment.CopyTo((Stream) fileStream);
          }
        }
        flag = obneraDb.fetchNextRec();
      }
    }

    private void GetProductListFromDatabase()
    {
      obneraDb.resetFilters();
      // Only records whose attribute 1150 (an "int" id) equals 2 are read as families. If the
      // filter cannot be set, the exception aborts the whole load.
      if (!obneraDb.setFilter((short) 1150, "=", 2))
        throw new Exception();
      bool flag = obneraDb.fetchFirstRec();
      // An empty result counts as a failure, so GetProductList reports an error rather than
      // returning an empty list.
      if (!flag)
        throw new Exception();
      while (flag)
      {
        productFamilies.Add(GetObjectFromFamily());
        flag = obneraDb.fetchNextRec();
      }
      // Variants are looked up only after the family loop ends. fetchEqualRec moves the current
      // record to a variant, and fetchNextRec advances from the current record.
      foreach (ProductFamily productFamily in productFamilies)
        GetObjectsFromVariants(productFamily);
    }

    /// <summary>
    /// Only families whose ProductType string equals the enum name TwinMat or TwinCable get
    /// products. Any other type returns with the family left empty. A variant id with no matching
    /// record throws and aborts the load.
    /// </summary>
    private void GetObjectsFromVariants(ProductFamily family)
    {
      string productType1 = family.ProductType;
      ProductFamily.EProductType eproductType1 = ProductFamily.EProductType.TwinMat;
      string toString1 = eproductType1.ToString();

      if (productType1 == toString1)
      {
        foreach (string variantId in family.VariantIdList)
        {
          if (!obneraDb.fetchEqualRec(3159345U, variantId))
            throw new Exception(Resources.Str_Error_Database_MatProductNotFound + " " + family.FamilyDescription);
          // Values are read from the variant record just fetched. Length is scaled by 0.001, e.g.
          // 2500 gives 2.5. CableLength is multiplied by 1000 and then by 0.001, so its magnitude
          // stays the same.
          Mat mat = new Mat()
          {
            Code = GetDbValue<string>((short) 1584, family.FamilyDescription),
            VariantDescriptionType = GetDbValue<string>((short) 1562, family.FamilyDescription),
            VariantDescriptionGer = GetDbValue<string>((short) 9553, family.FamilyDescription),
            VariantDescriptionEng = GetDbValue<string>((short) 9552, family.FamilyDescription),
            LoadWatts = GetDbValue<double>((short) 1310, family.FamilyDescription),
            Resistance = GetDbValue<double>((short) 1535, family.FamilyDescription),
            Length = GetDbValue<double>((short) 1401, family.FamilyDescription) * 0.001,
            CableLength = GetDbValue<double>((short) 1534, family.FamilyDescription) * 1000.0 * 0.001
          };
          List<ProductDataItem> productDataItemList = new List<ProductDataItem>();
          productDataItemList.Add(new ProductDataItem()
          {
            Title = Resources.Str_ProductInfo_Title_ProductNumber,
            Value = mat.Code
          });
          productDataItemList.Add(new ProductDataItem()
          {
            Title = Resources.Str_ProductInfo_Title_ProductDescription,
            Value = mat.VariantDescr
          });
          List<ProductDataItem> productDataItemList1 = productDataItemList;
          ProductDataItem productDataItem1 = new ProductDataItem();
          // Example: VoltageV 230 gives a title ending "@ 230V~". Numbers use the invariant
          // culture, so 12.5 is shown as "12.5W" on every locale.
          productDataItem1.Title = Resources.Str_ProductInfo_Title_OutputPower + " @ " + (object) family.VoltageV + "V~";
          productDataItem1.Value = (object) mat.LoadWatts.ToString((IFormatProvider) CultureInfo.InvariantCulture) + "W";
          productDataItemList1.Add(productDataItem1);
          productDataItemList.Add(new ProductDataItem()
          {
            Title = Resources.Str_ProductInfo_Title_Resistance,
            Value = (object) mat.Resistance.ToString((IFormatProvider) CultureInfo.InvariantCulture) + "Ohm"
          });
          productDataItemList.Add(new ProductDataItem()
          {
            Title = Resources.Str_ProductInfo_Title_ColdCableLength,
            Value = (object) family.ColdCableLengthM.ToString((IFormatProvider) CultureInfo.InvariantCulture) + "m"
          });
          // Mats get a sixth entry for the mat cable length. The cable branch below builds the
          // same list without it.
          productDataItemList.Add(new ProductDataItem()
          {
            Title = Resources.Str_ProductInfo_Title_MatCableLength,
            Value = (object) mat.CableLength.ToString((IFormatProvider) CultureInfo.InvariantCulture) + "m"
          });
          mat.SetProductData(productDataItemList);
          family.AddProduct(mat);
        }
      }
      else
      {
        string productType2 = family.ProductType;
        ProductFamily.EProductType eproductType2 = ProductFamily.EProductType.TwinCable;
        string toString2 = eproductType2.ToString();
        if (!(productType2 == toString2))
          return;
        foreach (string variantId in family.VariantIdList)
        {
          if (!obneraDb.fetchEqualRec(3159345U, variantId))
            throw new Exception(Resources.Str_Error_Database_CableProductNotFound + " " + family.FamilyDescription);
          // Reads the same attributes with the same scaling as the mat branch above.
          Cable cable = new Cable()
          {
            Code = GetDbValue<string>((short) 1584, family.FamilyDescription),
            VariantDescriptionType = GetDbValue<string>((short) 1562, family.FamilyDescription),
            VariantDescriptionGer = GetDbValue<string>((short) 9553, family.FamilyDescription),
            VariantDescriptionEng = GetDbValue<string>((short) 9552, family.FamilyDescription),
            LoadWatts = GetDbValue<double>((short) 1310, family.FamilyDescription),
            Resistance = GetDbValue<double>((short) 1535, family.FamilyDescription),
            Length = GetDbValue<double>((short) 1401, family.FamilyDescription) * 0.001,
            CableLength = GetDbValue<double>((short) 1534, family.FamilyDescription) * 1000.0 * 0.001
          };
          List<ProductDataItem> productDataItemList = new List<ProductDataItem>();
          productDataItemList.Add(new ProductDataItem()
          {
            Title = Resources.Str_ProductInfo_Title_ProductNumber,
            Value = cable.Code
          });
          productDataItemList.Add(new ProductDataItem()
          {
            Title = Resources.Str_ProductInfo_Title_ProductDescription,
            Value = cable.VariantDescr
          });
          List<ProductDataItem> productDataItemList1 = productDataItemList;
          ProductDataItem productDataItem1 = new ProductDataItem();
          productDataItem1.Title = Resources.Str_ProductInfo_Title_OutputPower + " @ " + (object) family.VoltageV + "V~";
          productDataItem1.Value = (object) cable.LoadWatts.ToString((IFormatProvider) CultureInfo.InvariantCulture) + "W";
          productDataItemList1.Add(productDataItem1);
          productDataItemList.Add(new ProductDataItem()
          {
            Title = Resources.Str_ProductInfo_Title_Resistance,
            Value = (object) cable.Resistance.ToString((IFormatProvider) CultureInfo.InvariantCulture) + "Ohm"
          });
          productDataItemList.Add(new ProductDataItem()
          {
            Title = Resources.Str_ProductInfo_Title_ColdCableLength,
            Value = (object) family.ColdCableLengthM.ToString((IFormatProvider) CultureInfo.InvariantCulture) + "m"
          });
          cable.SetProductData(productDataItemList);
          family.AddProduct(cable);
        }
      }
    }

    /// <summary>
    /// Chooses the getter from GetTypeByAttributeId and converts the raw value to T with
    /// Convert.ChangeType. Any getter failure or conversion error is rethrown as a new exception
    /// carrying the family description and the attribute id, without the original message.
    /// </summary>
    private T GetDbValue<T>(short attributeId, string familyDescr)
    {
      try
      {
        string typeByAttributeId = GetTypeByAttributeId(attributeId);
        switch (typeByAttributeId)
        {
          case "byte":
            byte x1 = 0;
            if (!obneraDb.getByte(attributeId, ref x1))
              throw new Exception();
            else
              return (T) Convert.ChangeType((object) x1, typeof (T));
          // The "int" range is read with getShort into a short, and the "long" range with getLong
          // into an int.
          case "int":
            short x2 = 0;
            if (!obneraDb.getShort(attributeId, ref x2))
              throw new Exception();
            else
              return (T) Convert.ChangeType((object) x2, typeof (T));
          case "long":
            int x3 = 0;
            if (!obneraDb.getLong(attributeId, ref x3))
              throw new Exception();
            else
              return (T) Convert.ChangeType((object) x3, typeof (T));
          case "float":
            float x4 = 0.0f;
            if (!obneraDb.getFloat(attributeId, ref x4))
              throw new Exception();
            else
              return (T) Convert.ChangeType((object) x4, typeof (T));
          case "double":
            double x5 = 0.0;
            if (!obneraDb.getDouble(attributeId, ref x5))
              throw new Exception();
            else
              return (T) Convert.ChangeType((object) x5, typeof (T));
          // A string attribute can be asked for as a double. If TryParse fails, the result is 0
          // and not an exception. The stored text has a decimal point on every locale.
          case "string":
            string x6 = string.Empty;
            if (typeof (T) == typeof (double))
            {
              if (!obneraDb.getStr(attributeId, ref x6))
                throw new Exception();
              else
              {
                double x7;
                double.TryParse(x6, NumberStyles.Float, CultureInfo.InvariantCulture, out x7);
                return (T) Convert.ChangeType((object) x7, typeof (T));
              }
            }
            else if (typeof (T) == typeof (string))
            {
              if (!obneraDb.getStr(attributeId, ref x6))
                throw new Exception();
              else
                return (T) Convert.ChangeType((object) x6, typeof (T));
            }
            else
              return (T) Convert.ChangeType((object) 0, typeof (T));
          case "string[]_record":
            string[] x8 = new string[0];
            if (!obneraDb.getStrArray(attributeId, ref x8))
              throw new Exception();
            else
              return (T) Convert.ChangeType((object) x8, typeof (T));
          // "date" and "unknown" ids also land here, with no database read. For T = string this
          // yields "0".
          default:
            return (T) Convert.ChangeType((object) 0, typeof (T));
        }
      }
      catch (Exception ex)
      {
        throw new Exception("Could not fetch the database attribute from " + familyDescr + " family: " + attributeId.ToString());
      }
    }

    /// <summary>
    /// Reads the current family record. Most attributes with numeric meaning lie in the "string"
    /// range and are requested as double, so they are parsed from text.
    /// </summary>
    private ProductFamily GetObjectFromFamily()
    {
      // The English description is read first with an empty family name, so an error here names no
      // family. Every later read passes this description for its error message.
      string dbValue1 = GetDbValue<string>((short) 9552, string.Empty);
      string dbValue2 = GetDbValue<string>((short) 9553, dbValue1);
      string dbValue3 = GetDbValue<string>((short) 1529, dbValue1);
      string dbValue4 = GetDbValue<string>((short) 1536, dbValue1);
      // The factors 1000 and 0.001 cancel, so the stored number is kept as read.
      double resistanceCableMeter = GetDbValue<double>((short) 1537, dbValue1) * 1000.0 * 0.001;
      double dbValue5 = GetDbValue<double>((short) 1533, dbValue1) * 0.001;
      // The short is scaled by 0.001 and then by 10, e.g. 50 gives 0.5.
      double matWidth = GetDbValue<short>((short) 1113, dbValue1) * 0.001 * 10.0;
      double cableThicknessM = GetDbValue<double>((short) 1531, dbValue1) * 0.001;
      double num = GetDbValue<double>((short) 1532, dbValue1) * 0.001;
      // Unlike the neighbouring lengths, the cold cable length is used without scaling.
      double coldCableLengthM = GetDbValue<double>((short) 1530, dbValue1);
      short dbValue6 = GetDbValue<short>((short) 1159, dbValue1);
      // The variant ids from this record are later passed to fetchEqualRec, one at a time, in
      // GetObjectsFromVariants.
      string[] dbValue7 = GetDbValue<string[]>((short) 1604, dbValue1);
      ProductFamily productFamily = new ProductFamily()
      {
        FamilyDescriptionEng = dbValue1,
        FamilyDescriptionGer = dbValue2,
        ProductType = dbValue3,
        ApplicationArea = dbValue4,
        CablePerMatMeter = resistanceCableMeter,
        MatWidth = matWidth,
        CableThicknessM = cableThicknessM,
        MatThicknessM = dbValue5,
        ColdCableLengthM = coldCableLengthM,
        VoltageV = dbValue6
      };
      // The value from attribute 1532, scaled by 0.001, goes only to SetSafetyDistance and is not
      // set as a property.
      productFamily.SetSafetyDistance(num);
      foreach (string str in dbValue7)
        productFamily.VariantIdList.Add(str);
      return productFamily;
    }
  }
}
