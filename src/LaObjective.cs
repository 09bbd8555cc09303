/*
 * Immutable record of one objective: magnification colour, magnification text, immersion type and
 * integer index, all set by the constructor. ZSteps is the only collection, and it starts empty.
 */
using System;
using System.Windows.Media;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Types;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Manager;
using System.Collections.Generic;
using System.Windows;
using LogSeverity = Maps.Common.Utils.Logging.LogSeverity;
using Length = Rendario.Applications.Perseus.Base.Types.Length;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.La.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    public class LaObjective
    {
        public LaObjective(Color magColor, string magnification, ObjectiveImmersion immersion, int index)
        {
            this.MagColor = magColor;
            this.Magnification = magnification;
            this.Immersion = immersion;
            this.Index = index;
            // Always a new empty list; the setter is private, but callers can still add entries
            // through the IList.
            this.ZSteps = new List<Length>();
        }

        public Color MagColor { get; private set; }
        public String Magnification { get; private set; }
        public ObjectiveImmersion Immersion { get; private set; }

        /// <summary>
        /// Stored as given, with no range check.
        /// </summary>
        public int Index { get; private set; }

        /// <summary>
        /// Z steps in pixels. Currently not used.
        /// </summary>
        public IList<Length> ZSteps { get; private set; }
    }
}
