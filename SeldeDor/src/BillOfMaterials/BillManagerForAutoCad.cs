/*
 * Builds a bill of materials from drawing entities in AutoCAD. GetBill collects the entities on a
 * fixed layer and reads each one's stored title/value pairs through AutoCADXrecord.GetData. The
 * Valid* predicates then pick each field by its English or German title. Unit suffixes are trimmed
 * and numbers are parsed with the invariant culture. Entities whose data cannot be read are
 * dropped, and the rows come back sorted by index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using SeldeDor.Models;

namespace SeldeDor.BillOfMaterials
{
    public class BillManagerForAutoCad : BillManager
    {
        public bool ValidIndex(string title)
        {
            return title.Equals("Product index") || title.Equals("Produkt index");
        }
        public bool ValidDescription(string description)
        {
            return description.Equals("Description") || description.Equals("Beschreibung");
        }
        public bool ValidNumber(string number)
        {
            return number.Equals("Product number") || number.Equals("Produkt nummer");
        }
        public bool ValidColdCable(string cable)
        {
            return cable.Equals("Cold cable length") || cable.Equals("Kabellänge, kalt");
        }
        public bool ValidPower(string power)
        {
            // Uses Contains instead of Equals, so a title with extra text around it, such as a
            // voltage suffix like " @ 230V~", still matches.
            return power.Contains("Output power") || power.Contains("Ausgangsleistung");
        }
        public bool ValidResistance(string resistance)
        {
            return resistance.Equals("Resistance") || resistance.Equals("Widerstand");
        }

        public override List<BillElem> GetBill()
        {
            var billList = new List<BillElem>();
            var entityIdList = AutoCadCommon.GetEntitiesOnLayer("Obnera plugin products");
            var entityArray = new ObjectId[entityIdList.Count];
            entityIdList.CopyTo(entityArray, 0);

            foreach (var entityId in entityArray)
            {
                try
                {
                    var productData = AutoCADXrecord.GetData(entityId);

                    // Single throws when a title is missing or appears twice, and the catch below
                    // then skips the entity. An index that does not parse becomes 0 and so sorts
                    // first.
                    int.TryParse(productData.Single(item => ValidIndex(item.Title)).Value, out var index);
                    var productDescription = productData.Single(item => ValidDescription(item.Title)).Value;
                    var productNumber = productData.Single(item => ValidNumber(item.Title)).Value;

                    var cablelengthString = productData.Single(item => ValidColdCable(item.Title)).Value;
                    // TrimEnd removes every trailing 'm', so "2.5m" becomes "2.5".
                    cablelengthString = cablelengthString.TrimEnd('m');
                    // A parse failure leaves the value at 0 instead of skipping the product. The
                    // values are stored with a decimal point whatever the locale.
                    double.TryParse(cablelengthString, NumberStyles.Float, CultureInfo.InvariantCulture, out var cablelengthDecimal);

                    var powerString = productData.Single(item => ValidPower(item.Title)).Value;
                    powerString = powerString.TrimEnd('W');
                    double.TryParse(powerString, NumberStyles.Float, CultureInfo.InvariantCulture, out var powerDecimal);

                    var resistanceString = productData.Single(item => ValidResistance(item.Title)).Value;
                    // TrimEnd treats O, h and m as separate characters and removes any run of them
                    // at the end. So "40Ohm" gives "40", while "44.1Ω" is left unchanged and fails
                    // to parse.
                    resistanceString = resistanceString.TrimEnd("Ohm".ToCharArray());

                    if (!double.TryParse(resistanceString, NumberStyles.Float, CultureInfo.InvariantCulture, out var resistanceDecimal))
                    {
                        // Second attempt for values ending in Ω: "44.1Ω" trims to "44.1" and
                        // parses. If this also fails, the resistance stays 0.
                        resistanceString = resistanceString.TrimEnd("Ω".ToCharArray());
                        double.TryParse(resistanceString, NumberStyles.Float, CultureInfo.InvariantCulture, out resistanceDecimal);
                    }

                    billList.Add(new BillElem
                    {
                        Index = index,
                        Description = productDescription,
                        ProdNum = productNumber,
                        ColdCableLength = cablelengthDecimal,
                        Resistance = resistanceDecimal,
                        Power = powerDecimal
                    });
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            // OrderBy is stable, so entities with equal indexes keep the layer's enumeration
            // order. This includes every entity whose index failed to parse.
            return billList.OrderBy(elem => elem.Index).ToList();
        }
    }
}
