/*
 * Implements INotifyPropertyChanged for derived classes: a setter calls NotifyPropertyChanged, and
 * the compiler fills in the calling property's name.
 */
using System.ComponentModel;
using DotSpatial.Projections.Transforms;


namespace SELLEVEX
{
    public class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
