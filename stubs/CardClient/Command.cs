// Stand-in for the scanner card's client library: one command of a list, its code and its values.
using System;
using System.Globalization;
using System.Linq;

namespace RAYLASE.SPICE3
{
    public enum CommandCode
    {
        JumpAbs, JumpRel, MarkAbs, MarkRel,             // x y
        JumpAbs3D, JumpRel3D, MarkAbs3D, MarkRel3D,     // x y z
        ArcAbs, ArcRel,                                 // curves
        JumpSpeed,                                      // a jump move: x y
        StopMotf,                                       // x y z
        Jump3_Pos_Step,
        Sleep,                                          // time [µs]
        LoopStart,                                      // count (-1 repeats without end), id
        LoopEnd,
        BranchAbs, BranchAbs2, BranchRel, BranchRel2, BranchRel3, // target index, counted from the branch for BranchRel…
        SetJumpSpeed, SetMarkSpeed, SetJumpDelay, SetMarkDelay, SetMarkPolyDelay, // one value
    }

    public class Command
    {
        public CommandCode CmdCode { get; }

        public double[] Values { get; }

        public Command(CommandCode code, params double[] values)
        {
            CmdCode = code;
            Values = values;
        }

        public bool IsJumpCommand => CmdCode is CommandCode.JumpAbs or CommandCode.JumpRel or CommandCode.JumpAbs3D or CommandCode.JumpRel3D;

        public bool IsMarkCommand => CmdCode is CommandCode.MarkAbs or CommandCode.MarkRel or CommandCode.MarkAbs3D or CommandCode.MarkRel3D;

        public bool IsCurveCommand => CmdCode is CommandCode.ArcAbs or CommandCode.ArcRel;

        public bool IsRelCommand => CmdCode is CommandCode.JumpRel or CommandCode.MarkRel or CommandCode.JumpRel3D or CommandCode.MarkRel3D or CommandCode.ArcRel;

        public bool Is3DCommand => CmdCode is CommandCode.JumpAbs3D or CommandCode.JumpRel3D or CommandCode.MarkAbs3D or CommandCode.MarkRel3D or CommandCode.StopMotf;

        /// <summary>Reads a line as <see cref="ToString"/> writes it.</summary>
        public static Command Parse(string line)
        {
            string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var code = Enum.Parse<CommandCode>(parts[0], ignoreCase: true);
            return new Command(code, parts.Skip(1).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray());
        }

        public override string ToString() =>
            string.Join(" ", Values.Select(v => v.ToString(CultureInfo.InvariantCulture)).Prepend(CmdCode.ToString()));
    }
}
