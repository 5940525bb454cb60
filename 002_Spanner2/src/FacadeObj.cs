using System;

namespace Spanner2
{
    public class FacadeObj
    {
        public FacadeObj()
        {
        }
        public FacadeObj(string[] parts)
        {
        }
    }
}
