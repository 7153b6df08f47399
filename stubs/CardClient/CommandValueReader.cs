// Stand-in for the scanner card's client library: reads a command's values in order.
namespace RAYLASE.SPICE3.Utils
{
    public class CommandValueReader
    {
        private readonly Command _command;
        private int _position;

        public CommandValueReader(Command command)
        {
            _command = command;
        }

        /// <summary>Reads the next value; setting it writes the value into the command in place.</summary>
        public int AsInt32
        {
            get => (int)Next();
            set => _command.Values[_position++] = value;
        }

        public double AsDouble => Next();

        public Point3D AsPoint3D => new(Next(), Next(), Next());

        public Point3D AsPoint2DCast3D(double z) => new(Next(), Next(), z);

        private double Next() => _command.Values[_position++];
    }
}
