/*
 * Exposes default gamma values by string key, with changes reported through
 * INotifyPropertyChanged.
 */
using System.Collections.Generic;
using Rendario.Types;
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    public interface ILaMicroscopeSettings : INotifyPropertyChanged
    {
        IDictionary<string, double> GammaDefaults { get; }
    }
}
