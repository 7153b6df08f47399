// Stand-in for the scanner card's client library: a list of commands and its Append… helpers.
using System.Collections.Generic;

namespace RAYLASE.SPICE3.ClientLib
{
    public class CommandList : List<Command>
    {
        public void AppendJumpSpeed(double speed) => Add(new Command(CommandCode.SetJumpSpeed, speed));
        public void AppendMarkSpeed(double speed) => Add(new Command(CommandCode.SetMarkSpeed, speed));
        public void AppendJumpDelay(double delay) => Add(new Command(CommandCode.SetJumpDelay, delay));
        public void AppendMarkDelay(double delay) => Add(new Command(CommandCode.SetMarkDelay, delay));
        public void AppendPolyDelay(double delay) => Add(new Command(CommandCode.SetMarkPolyDelay, delay));

        public void AppendJumpRel(Point3D offset) => Add(new Command(CommandCode.JumpRel3D, offset.X, offset.Y, offset.Z));
        public void AppendMarkRel(Point3D offset) => Add(new Command(CommandCode.MarkRel3D, offset.X, offset.Y, offset.Z));
        public void AppendStopMotf(Point3D position) => Add(new Command(CommandCode.StopMotf, position.X, position.Y, position.Z));

        public void AppendSleep(double time) => Add(new Command(CommandCode.Sleep, time));
        public void AppendLoopStart(int count) => Add(new Command(CommandCode.LoopStart, count, 0));
        public void AppendLoopEnd() => Add(new Command(CommandCode.LoopEnd));
    }
}
