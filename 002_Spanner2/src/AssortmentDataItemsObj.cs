using System;

namespace Spanner2
{
    public class AssortmentDataItemsObj
    {
        public AssortmentDataItemsObj(string definition)
        {
        }
    }
}
