/*
 * Serializable settings object that holds a dictionary of gamma defaults keyed by name. Only
 * gammaDefaults is a data member, so it is the state that DataContract serialization saves, and
 * PropertyChanged is kept out of binary serialization. Initialize runs from both the constructor
 * and the OnDeserialized callback, because DataContract deserialization does not call the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.La.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    [DataContract(IsReference = true)]
    [Serializable]
    public class LaMicroscopeSettings : ILaMicroscopeSettings, INotifyPropertyChanged
    {
        public LaMicroscopeSettings()
        {
            this.Initialize();
        }

        private void Initialize()
        {
        }

        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            this.Initialize();
        }

        /// <summary>
        /// Returns the live dictionary, so callers change the settings directly and no
        /// PropertyChanged is raised.
        /// </summary>
        public IDictionary<String, double> GammaDefaults
        {
            get
            {
                return this.gammaDefaults;
            }
        }

        #region INotifyPropertyChanged members
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(String propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Private data
        [DataMember]
        Dictionary<String, double> gammaDefaults = new Dictionary<string, double>();

        #endregion
    }
}
