/*
 * Holds z-stack settings that a bound view can edit: the z-stack mode, the modes offered, plane
 * spacing, plane count and focus start. Defaults are 1 µm spacing, 10 planes and a 15000 µm focus
 * start, and the mode starts at its enum default. Each setter stores a value and raises
 * PropertyChanged only when the value differs from the current one, so assigning an equal value
 * notifies nobody. The interface exposes the offered modes read-only even though the class has a
 * setter.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    public class ZStackSettings : IZStackSettings
    {
        private ZStackOption zStackOption;
        private IList<ZStackOption> availableZStackOptions;
        private Length spacing = Length.FromMicrometers(1);
        private int planes = 10;
        private Length focusStart = Length.FromMicrometers(15000);

        public ZStackSettings()
        {
            // The offered modes are None, Relative and Absolute, in that order, wrapped read-only
            // so binders cannot add or remove modes.
            AvailableZStackOptions = new List<ZStackOption>(new ZStackOption[]
                                       {
                                           ZStackOption.None,
                                           ZStackOption.Relative,
                                           ZStackOption.Absolute
                                       }).AsReadOnly();
        }

        public ZStackOption ZStackOption
        {
            get
            {
                return zStackOption;
            }
            set
            {
                if(zStackOption != value)
                {
                    zStackOption = value;
                    OnPropertyChanged("ZStackOption");
                }
            }
        }

        public IList<ZStackOption> AvailableZStackOptions
        {
            get 
            {
                return availableZStackOptions;
            }
            set
            {
                // The comparison is by reference, so assigning a new list with equal contents
                // still raises a change.
                if (availableZStackOptions != value)
                {
                    availableZStackOptions = value;
                    OnPropertyChanged("AvailableZStackOptions");
                }
            }
        }

        public Length Spacing
        {
            get
            {
                return spacing;
            }
            set
            {
                if (spacing != value)
                {
                    spacing = value;
                    OnPropertyChanged("Spacing");
                }
            }
        }

        public int Planes
        {
            get
            {
                return planes;
            }
            set
            {
                // Any int is accepted, including zero or negative values.
                if (planes != value)
                {
                    planes = value;
                    OnPropertyChanged("Planes");
                }
            }
        }

        public Length FocusStart
        {
            get
            {
                return focusStart;
            }
            set
            {
                if (value != focusStart)
                {
                    focusStart = value;
                    OnPropertyChanged("FocusStart");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // null check and the call cannot cause a NullReferenceException.
            PropertyChangedEventHandler handler = PropertyChanged;
            if(handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    public interface IZStackSettings: INotifyPropertyChanged
    {
        ZStackOption ZStackOption { get; set; }
        IList<ZStackOption> AvailableZStackOptions { get; }
        Length Spacing { get; set; }
        int Planes { get; set; }
        Length FocusStart { get; set; }
    }
}
