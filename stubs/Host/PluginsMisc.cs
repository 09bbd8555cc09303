// Stand-in for small host plug-in helpers (Maps.Plugins.ViewModels.MeasurementShape, Maps.Plugins.Adapters).
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.ViewModels.MeasurementShape
{
    public enum MeasurementShapeOption
    {
        Square
    }
}

namespace Maps.Plugins.Adapters
{
    public static class Adapters
    {
        // The host stores a legacy project layer through an adapter; here the layer serves as its own.
        public static object CreateAdapter(TileLayer tileLayer) => tileLayer;
    }
}
