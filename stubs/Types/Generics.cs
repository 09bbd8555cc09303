// Stand-in for the host's generic value holders (Rendario.Applications.Perseus.Base.Types: Limits<T>, EventArgs<T>).
namespace Rendario.Applications.Perseus.Base.Types
{
    public class Limits<T>
    {
        public T Min { get; set; }

        public T Max { get; set; }
    }

    public class EventArgs<T> : System.EventArgs
    {
        public EventArgs(T data)
        {
            Data = data;
        }

        public T Data { get; }
    }
}
