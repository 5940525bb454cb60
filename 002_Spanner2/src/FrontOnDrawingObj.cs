using System;

namespace Spanner2
{
    public class FrontOnDrawingObj
    {
        public FrontOnDrawingObj(PhysicalObj physicalObj, int sideIndex = 0)
        {
        }
    }
}
