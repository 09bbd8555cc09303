/*
 * Immutable event data pairing an integer tag with a message, both set once by the constructor.
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    public class InfoBoardChangedEventArgs : EventArgs
    {
        public InfoBoardChangedEventArgs(int tag, string message)
        {
            this.Tag = tag;
            this.Message = message;
        }

        public int Tag { get; private set; }
        public String Message { get; private set; }
    }
}
