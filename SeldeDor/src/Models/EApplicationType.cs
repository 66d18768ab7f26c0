/*
 * Two-valued application type: Indoor is 0 and Outdoor is 1.
 */
namespace SeldeDor.Models
{
    public enum EApplicationType
    {
        Indoor,
        Outdoor
    }
}
