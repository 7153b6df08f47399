// Stand-in for the scanner card's client library: the card's settings and the exception that its library throws.
using System;

namespace RAYLASE.SPICE3
{
    /// <summary>Units: mm, µs and mm/µs.</summary>
    public class ProcessVariables
    {
        public double JumpSpeed { get; set; } = 0.01;
        public double MarkSpeed { get; set; } = 0.001;
        public double JumpDelay { get; set; } = 100;
        public double MarkDelay { get; set; } = 100;
        public double PolyDelay { get; set; } = 10;
    }

    public enum MotfOperatingMode
    {
        Continuous,
    }

    public enum MotfSourceType
    {
        QuadratureDecoder,
    }

    public class MotfSource
    {
        public MotfSourceType SourceType { get; set; }
        public int ModuleID { get; set; }
    }

    public class MotfConfig
    {
        public MotfOperatingMode OperatingMode { get; set; }
        public Point3D MainDirection { get; set; }
        public MotfSource MainSource { get; set; }
    }

    public class QuadratureDecoderModule
    {
        public double DistancePerCount { get; set; } // [mm]
    }

    public class QuadratureDecoderConfig
    {
        public QuadratureDecoderModule[] Modules { get; set; }
    }

    public class NotConnectedException : Exception
    {
        public NotConnectedException() : base("Not connected") { }
    }
}
