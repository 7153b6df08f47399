// Stand-in for the scanner card and its client library: the card is not to be had here. Its list memory
// is the folder card/ under the current directory, it times a list's run from its moves and sleeps, and
// its belt moves at a constant speed past a quadrature decoder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using RAYLASE.SPICE3.Utils;

namespace RAYLASE.SPICE3.ClientLib
{
    public class ClientAPI : IDisposable
    {
        public ClientAPI(string host, int port)
        {
            List = new ListPart(this);
        }

        public ListPart List { get; }
        public ProcessPart Process { get; } = new();
        public MotfPart Motf { get; } = new();
        public LaserPart Laser { get; } = new();
        public SystemPart System { get; } = new();

        /// <summary>The stand-in holds no connection: there is nothing to close.</summary>
        public void Disconnect() { }

        public void Dispose() => List.AbortExecution();
    }

    /// <summary>The scales that the card keeps, shared by every client of the one card.</summary>
    internal static class CardScales
    {
        internal static double Factor1xSpeed = 0.0;
        internal static double PowerScale = 1.0;
        internal static double SpeedScale = 1.0;
    }

    public class SystemPart
    {
        public void ResetToDefaults()
        {
            CardScales.Factor1xSpeed = 0.0;
            CardScales.PowerScale = 1.0;
            CardScales.SpeedScale = 1.0;
        }
    }

    public class LaserPart
    {
        public double PowerScale => CardScales.PowerScale;
        public void SetPowerScale(double scale) => CardScales.PowerScale = scale;
    }

    public class ProcessPart
    {
        public double SpeedScale => CardScales.SpeedScale;
        public void SetSpeedScale(double scale) => CardScales.SpeedScale = scale;
        public ProcessVariables GetVariables() => new();
    }

    public class MotfPart
    {
        public QuadratureDecoderPart QuadratureDecoder { get; } = new();

        public double Factor1xSpeed => CardScales.Factor1xSpeed;
        public void SetFactor1xSpeed(double speed) => CardScales.Factor1xSpeed = speed;

        public MotfConfig GetConfig() => new()
        {
            OperatingMode = MotfOperatingMode.Continuous,
            MainDirection = new Point3D(-1, 0, 0),
            MainSource = new MotfSource { SourceType = MotfSourceType.QuadratureDecoder, ModuleID = 0 },
        };
    }

    /// <summary>The belt: a conveyor at a constant speed, counted by the decoder's one module.</summary>
    public class QuadratureDecoderPart
    {
        private const double _beltSpeed = 0.0005; // [mm/µs]
        private readonly Stopwatch _sinceCreated = Stopwatch.StartNew();

        public QuadratureDecoderConfig GetConfig() => new()
        {
            Modules = new[] { new QuadratureDecoderModule { DistancePerCount = 0.001 } },
        };

        public int ReadEncoderPosition(int moduleIndex)
        {
            var module = GetConfig().Modules[moduleIndex];
            return unchecked((int)(long)(_sinceCreated.Elapsed.TotalMicroseconds * _beltSpeed / module.DistancePerCount));
        }
    }

    public class ListPart
    {
        private const string _memoryFolder = "card";

        private readonly ClientAPI _client;
        private readonly object _lock = new();
        private readonly Queue<int> _queue = new();
        private readonly List<Action<ClientAPI, int>> _listDoneCallbacks = new();
        private readonly List<Action<ClientAPI, int, Exception>> _errorCallbacks = new();
        private CancellationTokenSource _abort = new();
        private Thread _worker;

        internal ListPart(ClientAPI client)
        {
            _client = client;
        }

        private static string PathOf(int listID) => Path.Combine(_memoryFolder, $"{listID}.txt");

        public CommandList Get(int listID)
        {
            var list = new CommandList();
            list.AddRange(File.ReadAllLines(PathOf(listID)).Where(line => !string.IsNullOrWhiteSpace(line)).Select(Command.Parse));
            return list;
        }

        public void Set(int listID, CommandList list)
        {
            Directory.CreateDirectory(_memoryFolder);
            File.WriteAllLines(PathOf(listID), list.Select(command => command.ToString()));
        }

        public void Delete(int listID) => File.Delete(PathOf(listID));

        public void RegisterListDoneCallback(Action<ClientAPI, int> callback) { lock (_lock) _listDoneCallbacks.Add(callback); }
        public void UnregisterListDoneCallback(Action<ClientAPI, int> callback) { lock (_lock) _listDoneCallbacks.Remove(callback); }
        public void RegisterErrorEventCallback(Action<ClientAPI, int, Exception> callback) { lock (_lock) _errorCallbacks.Add(callback); }
        public void UnregisterErrorEventCallback(Action<ClientAPI, int, Exception> callback) { lock (_lock) _errorCallbacks.Remove(callback); }

        /// <summary>Queues the list; the card runs queued lists one after another on a thread of its own.</summary>
        public void Execute(int listID)
        {
            lock (_lock)
            {
                _queue.Enqueue(listID);
                if (_worker == null)
                {
                    _worker = new Thread(RunQueuedLists) { IsBackground = true };
                    _worker.Start();
                }
            }
        }

        /// <summary>Stops the running list and drops the queued ones.</summary>
        public void AbortExecution()
        {
            lock (_lock)
            {
                _queue.Clear();
                _abort.Cancel();
                _abort = new();
            }
        }

        private void RunQueuedLists()
        {
            while (true)
            {
                int listID;
                CancellationToken abort;
                lock (_lock)
                {
                    if (_queue.Count == 0)
                    {
                        _worker = null;
                        return;
                    }
                    listID = _queue.Dequeue();
                    abort = _abort.Token;
                }

                try
                {
                    Run(Get(listID), abort);
                    if (!abort.IsCancellationRequested)
                    {
                        foreach (var callback in Snapshot(_listDoneCallbacks))
                        {
                            callback(_client, listID);
                        }
                    }
                }
                catch (Exception ex)
                {
                    foreach (var callback in Snapshot(_errorCallbacks))
                    {
                        callback(_client, listID, ex);
                    }
                }
            }
        }

        private List<T> Snapshot<T>(List<T> callbacks)
        {
            lock (_lock) return callbacks.ToList();
        }

        /// <summary>
        /// Runs the list in real time: each move takes its length over the speed in force, each sleep its time [µs].
        /// </summary>
        private static void Run(CommandList list, CancellationToken abort)
        {
            var defaults = new ProcessVariables();
            double jumpSpeed = defaults.JumpSpeed;
            double markSpeed = defaults.MarkSpeed;
            Point3D position = Point3D.Zero;
            var loops = new Stack<(int Start, int Remaining)>();
            var clock = Stopwatch.StartNew();
            double elapsedUs = 0;

            for (int i = 0; i < list.Count && !abort.IsCancellationRequested; i++)
            {
                Command command = list[i];
                var values = new CommandValueReader(command);
                switch (command.CmdCode)
                {
                    case CommandCode.SetJumpSpeed:
                        jumpSpeed = values.AsDouble;
                        break;
                    case CommandCode.SetMarkSpeed:
                        markSpeed = values.AsDouble;
                        break;
                    case CommandCode.Sleep:
                        elapsedUs += values.AsDouble;
                        break;
                    case CommandCode.LoopStart:
                        loops.Push((i, values.AsInt32));
                        break;
                    case CommandCode.LoopEnd:
                        if (loops.Count == 0)
                        {
                            throw new InvalidOperationException($"LoopEnd at index {i} without a LoopStart");
                        }
                        var (start, remaining) = loops.Pop();
                        if (remaining == -1 || --remaining > 0)
                        {
                            loops.Push((start, remaining));
                            i = start;
                        }
                        break;
                    // Delays, branches, arcs and the other codes take no time and move nothing in
                    // this stub, unlike a real card, which waits its set delays and follows
                    // branches.
                    default:
                        if (command.IsJumpCommand || command.IsMarkCommand ||
                            command.CmdCode == CommandCode.JumpSpeed || command.CmdCode == CommandCode.StopMotf)
                        {
                            Point3D target = command.Is3DCommand ? values.AsPoint3D : values.AsPoint2DCast3D(0);
                            if (command.IsRelCommand)
                            {
                                target = target + position;
                            }
                            elapsedUs += (target - position).Magnitude / (command.IsMarkCommand ? markSpeed : jumpSpeed);
                            position = target;
                        }
                        break;
                }

                double aheadMs = elapsedUs / 1000 - clock.Elapsed.TotalMilliseconds;
                if (aheadMs >= 1)
                {
                    abort.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(aheadMs));
                }
            }
        }
    }
}
