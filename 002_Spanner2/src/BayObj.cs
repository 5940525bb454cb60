using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Spanner2
{
    public class BayObj : PhysicalObj, INotifyPropertyChanged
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
        public BayObj(PlanogramObj planogram)
        {
        }
    }
}
