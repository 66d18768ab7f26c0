namespace ConstsAndEnums
{
    /// <summary>
    /// Shape of a drawn piece of a product. Straight, Arc, Cable and Compound tag the pieces of a
    /// mat layout; MatStraight, MatArc and Loop tell a jig which drawing to return to.
    /// </summary>
    public enum ProductShape
    {
        Straight,
        Arc,
        Cable,
        Compound,
        Loop,
        MatStraight,
        MatArc
    }
}
