namespace SeldeDor.Models
{
    /// <summary>
    /// Thickness is never filled by the database reader, which builds Cable objects for mats too.
    /// </summary>
    internal class Mat : Product
    {
        /// <summary>
        /// Gets or sets the mat thickness.
        /// </summary>
        public double Thickness { get; set; }
    }
}
