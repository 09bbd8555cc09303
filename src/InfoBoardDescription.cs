/*
 * Immutable info board entry holding an integer tag, a label and an active flag, all fixed by the
 * constructor.
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    public class InfoBoardDescription
    {
        public InfoBoardDescription(int tag, String label, bool active)
        {
            this.Tag = tag;
            this.Label = label;
            this.Active = active;
        }

        public int Tag { get; private set; }
        public String Label { get; private set; }
        public bool Active { get; private set; }
    }
}
