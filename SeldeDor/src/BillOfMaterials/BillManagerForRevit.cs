/*
 * GetBill returns a new, empty bill-of-materials list on every call.
 */
using System.Collections.Generic;

namespace SeldeDor.BillOfMaterials
{
    public class BillManagerForRevit : BillManager
    {
        public override List<BillElem> GetBill()
        {
            return new List<BillElem>();
        }
    }
}
