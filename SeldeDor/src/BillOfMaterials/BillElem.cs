/*
 * Holds one bill-of-materials row: sort index, product number, description, cold cable length,
 * resistance and power.
 */
namespace SeldeDor.BillOfMaterials
{
    public class BillElem
    {
        public int Index { get; set; }
        public string ProdNum { get; set; }
        public string Description { get; set; }
        public double ColdCableLength { get; set; }
        public double Resistance { get; set; }
        public double Power { get; set; }
    }
}
