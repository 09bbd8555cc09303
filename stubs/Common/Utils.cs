// Stand-in for the host's serialization helper (Maps.Common.Utils.DataContractSerializer).
using System.IO;

namespace Maps.Common.Utils
{
    public static class DataContractSerializer
    {
        // Typed by the static type, so that a null graph is written and read back as null.
        public static void Serialize<T>(Stream stream, T graph, bool closeStream)
        {
            new System.Runtime.Serialization.DataContractSerializer(typeof(T)).WriteObject(stream, graph);
            if (closeStream)
            {
                stream.Dispose();
            }
        }

        public static T Deserialize<T>(Stream stream)
        {
            return (T)new System.Runtime.Serialization.DataContractSerializer(typeof(T)).ReadObject(stream);
        }
    }
}
