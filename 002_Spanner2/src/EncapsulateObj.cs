using System;

namespace Spanner2
{
    public class EncapsulateObj
    {
        public EncapsulateObj(PhysicalObj physicalObj)
        {
        }
    }
}
