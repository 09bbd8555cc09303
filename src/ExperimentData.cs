using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// Experiment data that should be persisted should be marked with DataContractAttribute and
    /// the required members marked with DataMemberAttribute. Classes that contain references
    /// to experiment data (LayerData is one of them) should have IsReference property set to
    /// true on its DataContractAttribute;
    /// 
    /// It is the responsibility of plugin developer to make sure that (de)serialization works and
    /// to make sure that old project files can be opened.
    /// </summary>
    [DataContract(IsReference = true)]
    [Serializable]
    public class ExperimentData : INotifyPropertyChanged
    {
        /// <summary>
        /// NonSerialized on the backing field keeps subscribers out of binary serialization.
        /// </summary>
        [field:NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
