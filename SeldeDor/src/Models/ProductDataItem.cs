namespace SeldeDor.Models
{
    /// <summary>
    /// Holds product data (title and value pair)
    /// </summary>
    public class ProductDataItem
    {
        /// <summary>
        /// Title carries the localised label; the bill builder matches these labels in both
        /// languages.
        /// </summary>
        public string Title { get; set; }
        public string Value { get; set; }
    }
}
