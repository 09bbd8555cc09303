// Stand-in for the host's length geometry types (Rendario.Types: SizeLength, PointLength, RectangleLength).
using Rendario.Applications.Perseus.Base.Types.Conversions;

namespace Rendario.Types
{
    public class SizeLength
    {
        public SizeLength(double width, double height, LinearUnit unit)
        {
            Width = new Length(width, unit);
            Height = new Length(height, unit);
        }

        public SizeLength(Rendario.Applications.Perseus.Base.Types.Length width, Rendario.Applications.Perseus.Base.Types.Length height)
        {
            Width = width.ToRendarioType();
            Height = height.ToRendarioType();
        }

        public Length Width { get; }

        public Length Height { get; }
    }

    public class PointLength
    {
        public PointLength(Length x, Length y)
        {
            X = x;
            Y = y;
        }

        public Length X { get; }

        public Length Y { get; }
    }

    // Y grows upward, so Top is the larger Y of the rectangle.
    public class RectangleLength
    {
        public RectangleLength(Length left, Length top, Length width, Length height)
        {
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        public Length Left { get; }

        public Length Top { get; }

        public Length Width { get; }

        public Length Height { get; }

        public Length Right => new Length(Left.GetValue(LinearUnit.Micrometers) + Width.GetValue(LinearUnit.Micrometers), LinearUnit.Micrometers);
    }
}
