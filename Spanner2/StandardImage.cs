namespace Spanner2
{
    /// <summary>
    /// The sides of a product's standard images, numbered as the image keys use them (1 to 6,
    /// opposite sides adding up to 7).
    /// </summary>
    public enum StandardImage
    {
        FRONT = 1,
        RIGHT = 2,
        UP = 3,
        LEFT = 5,
        BACK = 6
    }
}
