// Stand-in for the host's stage position value type (Rendario.Applications.Perseus.Base.Types.Position).
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Base.Types
{
    // The plug-in reads only X and Y; z and the angles are taken for the host's constructor
    // shape and not kept.
    [DataContract]
    public struct Position
    {
        [DataMember]
        private Length? x;

        [DataMember]
        private Length? y;

        public Position(Length x, Length y)
        {
            this.x = x;
            this.y = y;
        }

        public Position(Length? x, Length? y, Length? z, Angle? r, Angle? t, Angle? b)
        {
            this.x = x;
            this.y = y;
        }

        public Length? X => x;

        public Length? Y => y;

        public static bool operator ==(Position a, Position b) => a.x == b.x && a.y == b.y;

        public static bool operator !=(Position a, Position b) => !(a == b);

        public override bool Equals(object obj) => obj is Position other && this == other;

        public override int GetHashCode() => x.GetHashCode() * 31 + y.GetHashCode();
    }
}
