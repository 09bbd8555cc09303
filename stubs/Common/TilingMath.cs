// Stand-in for the host's tiling geometry (Maps.Common.TilingMath: StagePositioning, PointD).
using Rendario.Types;

namespace Maps.Common.TilingMath
{
    // A grid of equal tiles centred on the origin. Neighbouring tiles overlap by the given
    // fraction of the tile size. Row 0 is the top row, and Y grows upward.
    public class StagePositioning
    {
        private readonly PointLength origin;
        private readonly uint columns;
        private readonly uint rows;
        private readonly Length tileHfw;
        private readonly Length tileVfw;
        private readonly Percentage horizontalOverlap;
        private readonly Percentage verticalOverlap;

        public StagePositioning(PointLength origin, uint columns, uint rows, Length tileHfw, Length tileVfw, Percentage horizontalOverlap, Percentage verticalOverlap)
        {
            this.origin = origin;
            this.columns = columns;
            this.rows = rows;
            this.tileHfw = tileHfw;
            this.tileVfw = tileVfw;
            this.horizontalOverlap = horizontalOverlap;
            this.verticalOverlap = verticalOverlap;
        }

        // The last four arguments are about scan rotation, which the unrotated tile areas here
        // leave out; the plug-in passes false, PointD.NULL, PointD.NULL and null.
        public StagePositioning(PointLength origin, uint columns, uint rows, Length tileHfw, Length tileVfw, Percentage horizontalOverlap, Percentage verticalOverlap, bool rotated, PointD rotationCenter, PointD rotationReference, object rotationData)
            : this(origin, columns, rows, tileHfw, tileVfw, horizontalOverlap, verticalOverlap)
        {
        }

        public RectangleLength GetTileArea_IgnoreScanRotation(uint row, uint column)
        {
            double width = tileHfw.GetValue(LinearUnit.Micrometers);
            double height = tileVfw.GetValue(LinearUnit.Micrometers);
            double stepX = width * (1 - horizontalOverlap.ToDouble());
            double stepY = height * (1 - verticalOverlap.ToDouble());
            double left = origin.X.GetValue(LinearUnit.Micrometers) - (width + ((double)columns - 1) * stepX) / 2 + column * stepX;
            double top = origin.Y.GetValue(LinearUnit.Micrometers) + (height + ((double)rows - 1) * stepY) / 2 - row * stepY;
            return new RectangleLength(new Length(left, LinearUnit.Micrometers), new Length(top, LinearUnit.Micrometers), tileHfw, tileVfw);
        }
    }

    // Only the "no point" value is used.
    public struct PointD
    {
        public static PointD NULL => default(PointD);
    }
}
