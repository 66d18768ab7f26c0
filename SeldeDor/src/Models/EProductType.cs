/*
 * Three product kinds: Accessory (0), TwinMat (1) and TwinCable (2).
 */
namespace SeldeDor.Models
{
    public enum EProductType
    {
        Accessory,
        TwinMat,
        TwinCable,
    }
}
