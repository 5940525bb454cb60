namespace Spanner2
{
    /// <summary>
    /// Facing types of a 3D face or model as the animation window reads them: a face's facingType
    /// is -1 for the front-on block, 0 for a linear facing, 1 for a front cap and 2 for a side cap.
    /// Tray, Case and Other name the packings that have their own images, past the facing types.
    /// </summary>
    public enum FacingTypeIndex { FrontOn = -1, Unit = 0, Front = 1, Side = 2, Tray = 3, Case = 4, Other = 5 }

    /// <summary>
    /// The typeIndex of the object a 3D model belongs to: bay 1, fitting 2, position 3, point of
    /// sale 4, and 5 for text shown in the 3D scene.
    /// </summary>
    public enum ObjectOf3DImageIndex { Bay = 1, Fitting = 2, Position = 3, PointOfSale = 4, Text = 5 }
}
