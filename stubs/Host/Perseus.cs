// Stand-in for the host application's newer plug-in API (Rendario.Applications.Perseus.Base, .Base.Interfaces, .Plugin.Interfaces.Services).
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Base
{
    // A value that arrives later; ValueChanged tells when it is set.
    public class AsyncValue<T>
    {
        private T value;

        public event EventHandler<EventArgs<T>> ValueChanged;

        public T GetValue() => value;

        public void SetValue(T newValue)
        {
            value = newValue;
            ValueChanged?.Invoke(this, new EventArgs<T>(newValue));
        }
    }

    public class DiskSpace
    {
        public DiskSpace(long spaceNeeded, long availableSpace, long totalSpace)
        {
            SpaceNeeded = spaceNeeded;
        }

        public long SpaceNeeded { get; }
    }

    // Bytes of a layer's data: all of it, and the part already acquired.
    public class LayerDataSize
    {
        public LayerDataSize(long total, long acquired)
        {
            Total = total;
            Acquired = acquired;
        }

        public long Total { get; }

        public long Acquired { get; }
    }
}

namespace Rendario.Applications.Perseus.Base.Interfaces
{
    public interface IPreviewJob
    {
    }
}

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    public class PreviewGroupDescriptor
    {
        public PreviewGroupDescriptor(Guid guid, string name)
        {
        }
    }

    public interface IAcquisitionRequestService
    {
        event EventHandler<EventArgs<IEnumerable<Guid>>> AcquisitionRequested;
    }

    public enum ShowMessageButtons
    {
        YesNoCancel
    }

    public enum ShowMessageImage
    {
        Warning
    }

    public enum ShowMessageResult
    {
        Yes,
        No,
        Cancel
    }

    public interface IMessageService
    {
        ShowMessageResult ShowMessage(string message, string caption);

        ShowMessageResult ShowMessage(string message, string caption, ShowMessageButtons buttons, ShowMessageImage image);
    }
}
