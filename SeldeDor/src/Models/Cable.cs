/*
 * Concrete Product subtype with no members of its own beyond Product.
 */
namespace SeldeDor.Models
{
    internal class Cable : Product
    {

    }
}
