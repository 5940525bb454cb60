using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Spanner2
{
    public class PointOfSaleObj : PhysicalObj, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }
        public PointOfSaleObj(PlanogramObj planogram)
        {
        }
        public PointOfSaleObj(long x, long y, long z, long height, long width, long depth, string colour, string borderColour, long borderThickness)
        {
        }
    }
}
