using System;
using System.Collections.ObjectModel;

namespace Spanner2
{
    public class AssortmentProductListObj
    {
        public class RoutineObj
        {
        }
        public ObservableCollection<AssortmentDataItemsObj> Line { get; set; } = new ObservableCollection<AssortmentDataItemsObj>();
        public AssortmentProductListObj(string definition)
        {
        }
    }
}
