using NLog;

using RAYLASE.SPICE3;
using RAYLASE.SPICE3.ClientLib;
using RAYLASE.SPICE3.Utils;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RAYLASE.SPICE3Apps.EndlessMotf
{
    /// <summary>
    /// Keeps the conversion results for each target list and queues lists for one run. A thread
    /// samples belt speed every 100 ms, scales laser power to it, and aborts the list when the
    /// speed scale stays outside the limits.
    /// </summary>
    public class MotfController : IDisposable
    {
        #region ControllerContext

        internal class ControllerContext
        {
            public int TargetID;
            public double MatchingBeltSpeed;
            public double PartTotalTime;
            public double PartLength;
        }

        #endregion

        #region Fields
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private bool _isInitialized;
        /// <summary>
        /// _currentContext, _contextsByIds and _contextQueue are meant to be read and changed under
        /// _contextLock.
        /// </summary>
        internal ControllerContext _currentContext;
        internal Dictionary<int, ControllerContext> _contextsByIds = new();
        internal Queue<int> _contextQueue = new();

        private ClientAPI _client;
        private readonly SemaphoreSlim _contextLock = new(1, 1);
        private int _encoderID;
        /// <summary>
        /// Also serves as the startup timeout count in LaunchControllerThread: 100 sleeps of 100
        /// ms, about 10 s.
        /// </summary>
        internal const int _samplingPeriodMs = 100;
        private int _sampleCount;

        private readonly Queue<string> _logInfos = new();
        private readonly int _maxLogCount = 64;
        private int _logCountUntilMaturity;

        internal double _measuredScale;
        internal bool _isControlling;
        private bool _isWithinLimits;

        private Thread _controllerThread;
        private CancellationTokenSource _cancellationSource;
        private CancellationToken _cancellationToken;

        #endregion

        #region Properties
        /// <summary>
        /// This property controls the IPv4 address or name of the card that this <c><see cref="MotfController"/></c> instance will connect to.
        /// </summary>
        internal string CardIP { get; set; } = "localhost";

        private double _distancePerCount = 1.0;

        private readonly Queue<TimePosition> _beltPositions = new();

        /// <summary>
        /// Speed is taken between the oldest and newest of at most 5 samples. At 100 ms spacing
        /// that is a span of about 400 ms.
        /// </summary>
        internal const int MaxMeasurements = 5;
        /// <summary>
        /// With a minimum of 1, a sample counts as valid from the first one on, while speed is
        /// still 0.0. The first scale is therefore 0 and power stays at 0.
        /// </summary>
        internal const int MinMeasurements = 1;

        /// <summary>
        /// Gets or sets the minimum <c>SpeedScale</c> value used by the MOTF controller when it monitors and adjusts the speed.
        /// <para>
        /// The value must be between <c>0.0</c> and <c>1.0</c>, inclusive.
        /// If an <c>SpeedScale</c> outside this range is required, the list will be aborted for safety.
        /// </para>
        /// </summary>
        /// <exception cref="System.ArgumentException">Thrown when the value is outside the range [0.0, 1.0].</exception>
        public double MinSpeedScale
        {
            get => _minSpeedScale;
            set
            {
                if (value < 0.0 || value > 1.0)
                {
                    throw new System.ArgumentException("Illegal lower bound for speed scale");
                }
                _minSpeedScale = value;
            }
        }
        private double _minSpeedScale = 0.1;

        /// <summary>
        /// Gets or sets the maximum <c>SpeedScale</c> value used by the MOTF controller when it monitors and adjusts the speed.
        /// <para>
        /// The value must be between <c>0.0</c> and <c>1.0</c>, inclusive.
        /// If an <c>SpeedScale</c> outside this range is required, the list will be aborted for safety.
        /// </para>
        /// </summary>
        /// <exception cref="System.ArgumentException">Thrown when the value is outside the range [0.0, 1.0].</exception>
        public double MaxSpeedScale
        {
            get => _maxSpeedScale;
            set
            {
                if (value < 0.0 || value > 1.0)
                {
                    throw new System.ArgumentException("Illegal upper bound for speed scale");
                }
                _maxSpeedScale = value;
            }
        }
        private double _maxSpeedScale = 1.0;

        public bool IsRunning => _controllerThread != null && _controllerThread.IsAlive;
        #endregion

        #region System Methods
        public void Dispose() => Shutdown();
        #endregion

        #region Constructors
        public MotfController()
        {
        }
        #endregion

        #region Methods

        #region BasicMethods
        public void Init()
        {
            if (_isInitialized)
            {
                _logger.Warn("Controller already initialized.");
                return;
            }

            _client = new(CardIP, 49374);
            // Registered once; a second Init only logs a warning.
            RegisterCallbacks();
            _isInitialized = true;
        }

        public void Shutdown()
        {
            // Runs while _client still exists, so the card aborts execution before the callbacks
            // are removed and the client is disposed.
            Stop();

            UnregisterCallbacks();
            _client?.Disconnect();
            _client?.Dispose();
            _client = null;
        }

        /// <summary>
        /// Handles an error callback from the <see cref="ClientAPI"/>.
        /// </summary>
        /// <param name="instance">The API instance that reported the error.</param>
        /// <param name="id">The error ID.</param>
        /// <param name="exception">The exception associated with the error.</param>
        private void ErrorCallback(ClientAPI instance, int id, Exception exception)
        {
            // The returned task is discarded so the client's callback thread does not block on
            // _contextLock. Exceptions inside the task are not seen by the caller.
            ErrorCallbackAsync(instance, id, exception);
        }

        /// <summary>
        /// Handles the completion of a list execution reported by the <see cref="ClientAPI"/>.
        /// </summary>
        /// <param name="instance">The API instance that reported the completion.</param>
        /// <param name="id">The ID of the completed list.</param>
        private void ListDoneCallback(ClientAPI instance, int id)
        {
            ListDoneCallbackAsync(instance, id);
        }

        private Task ErrorCallbackAsync(ClientAPI instance, int id, Exception exception)
        {
            return Task.Run(() =>
            {
                _logger.Error(exception, $"An ErrorCallback was triggered with code={id}, shutting down MOTF controller.");
                _contextLock.Wait();
                try
                {
                    TerminateControllerThread();
                }
                finally { _contextLock.Release(); }
            });
        }

        private Task ListDoneCallbackAsync(ClientAPI instance, int id)
        {
            _logger.Info($"List done for ID {id}");
            return Task.Run(() =>
            {
                _contextLock.Wait();
                try
                {
                    // Null when no run is active, because Stop or an error already cleared it.
                    if (_currentContext == null)
                    {
                        _logger.Info("Context is null, doing nothing");
                        return;
                    }
                    // On a mismatch the context stays unchanged; the exception only faults the
                    // discarded task.
                    if (_currentContext.TargetID != id)
                    {
                        var ex = new System.ArgumentException($"Expecting ListDone with ID {_currentContext.TargetID}, but got: {id}");
                        _logger.Error(ex);
                        throw ex;
                    }
                    // The controller thread keeps running across lists; only the matching belt
                    // speed of the next queued list is applied.
                    if (_contextQueue.Count > 0)
                    {
                        SwitchContext();
                    }
                    else
                    {
                        TerminateControllerThread();
                    }
                }
                finally { _contextLock.Release(); }
            });
        }

        private void RegisterCallbacks()
        {
            _client.List.RegisterErrorEventCallback(ErrorCallback);
            _client.List.RegisterListDoneCallback(ListDoneCallback);
        }
        private void UnregisterCallbacks()
        {
            _client?.List.UnregisterErrorEventCallback(ErrorCallback);
            _client?.List.UnregisterListDoneCallback(ListDoneCallback);
        }
        #endregion

        /// <summary>
        /// Resets the system to its default settings.
        /// </summary>
        /// <exception cref="SystemException">Thrown if an error occurs during the system reset operation.</exception>
        public void ResetToDefault() => _client.System.ResetToDefaults();

        public void WaitForControllerTask() => _controllerThread.Join();

        /// <summary>
        /// Transforms the given <c><see cref="CommandList"/></c> into <see cref="MotfCommandListType.Part"/>-<c><see cref="CommandList"/></c> and
        /// set the <c><see cref="CommandList"/></c> with the <c>targetListID</c>.
        /// </summary>
        /// <param name="sourceListID">The ID of the list used as the source for the Overscan List generation. Must reference a valid Inside Commands List.</param>
        /// <param name="targetListID">The ID of the list to set the overscan list to. If a list already exists for this source it will be overwritten.</param>
        public void ConvertList(int sourceListID, int targetListID)
        {
            CommandList sourceList = _client.List.Get(sourceListID);
            CommandListTransformer transformer = new(_client.Process.GetVariables());
            Point3D direction = _client.Motf.GetConfig().MainDirection;
            var newList = transformer.ConvertList(sourceList, direction);
            _contextLock.Wait();
            try
            {
                // Converting to the same target ID again replaces the earlier context.
                _contextsByIds[targetListID] = new()
                {
                    TargetID = targetListID,
                    MatchingBeltSpeed = transformer.MatchingBeltSpeed,
                    PartLength = transformer.PartLength,
                    PartTotalTime = transformer.PartTotalTime
                };
            }
            finally { _contextLock.Release(); }
            _client.List.Set(targetListID, newList);
        }

        public void DeleteList(int targetListId)
        {
            _contextLock.Wait();
            try
            {
                // The list that is currently running stays on the card. Only its lookup entry and
                // queue slot are removed, so it remains _currentContext until switched or cleared.
                if (_currentContext == null || _currentContext.TargetID != targetListId)
                {
                    _client.List.Delete(targetListId);
                }
                _contextsByIds.Remove(targetListId);
                // Queue<T> has no removal by value, so it is rebuilt without the ID.
                _contextQueue = new(_contextQueue.Where(x => x != targetListId));
            }
            finally { _contextLock.Release(); }
        }

        public void Clear()
        {
            foreach (var conversionResult in _contextsByIds.Values)
            {
                DeleteList(conversionResult.TargetID);
            }
        }

        /// <summary>
        /// Executes the specified overscan list.
        /// </summary>
        /// <param name="targetListID">The ID of the list to execute.</param>
        private void Execute(int targetListID)
        {
            _client.List.Execute(targetListID);
        }

        /// <summary>
        /// Executes the specified overscan list.
        /// This function is advanced and uses the <see cref="Motf.QuadratureDecoder"/> instead of the <see cref="Motf.ShaftEncoder"/>.
        /// </summary>
        /// <param name="targetListID">The ID of the list to execute.</param>
        public void Start(int targetListID)
        {
            var config = _client.Motf.GetConfig();
            if (config.OperatingMode != MotfOperatingMode.Continuous)
            {
                throw new InvalidOperationException($"The MOTF Operating Mode must be set to '{MotfOperatingMode.Continuous}', but it is currently set to {config.OperatingMode}");
            }
            if (!_contextsByIds.ContainsKey(targetListID))
            {
                throw new InvalidOperationException($"Trying to start execution of list with ID {targetListID} that was not converted by Endless MOTF");
            }
            _contextLock.Wait();
            try
            {
                // A dead thread also starts a new run, even if an aborted run left _currentContext
                // set.
                bool isNewRun = _currentContext == null || !IsRunning;
                if (isNewRun)
                {
                    _contextQueue.Clear();   // what was queued under an earlier run ended with it: a new run begins with its own list
                }
                // During an active run the list only queues behind the current one and becomes
                // current on ListDone.
                _contextQueue.Enqueue(targetListID);

                if (isNewRun)
                {
                    // Order matters. The factor speed is set first, then the samples are reset,
                    // and the thread is started before Execute, so the list starts only after the
                    // thread has zeroed laser power.
                    SwitchContext();
                    PrepareBeltMeasurements();
                    LaunchControllerThread();
                }

                Execute(targetListID);
            }
            finally { _contextLock.Release(); }
        }
        public void Stop()
        {
            // The card abort comes first and does not wait for the lock, so execution stops even
            // while the lock is held.
            _client?.List.AbortExecution();
            _contextLock.Wait();
            try
            {
                TerminateControllerThread();
            }
            finally { _contextLock.Release(); }
        }

        private void PrepareBeltMeasurements()
        {
            var source = _client.Motf.GetConfig().MainSource;
            if (source.SourceType != MotfSourceType.QuadratureDecoder)
            {
                throw new NotSupportedException($"The SourceType '{source.SourceType}' is not supported. Presently, only '{MotfSourceType.QuadratureDecoder}' is supported.");
            }
            _encoderID = source.ModuleID;
            
            _distancePerCount = _client.Motf.QuadratureDecoder.GetConfig().Modules[_encoderID].DistancePerCount;

            _sampleCount = 0;
            _beltPositions.Clear();
        }

        #region Controller Thread
        internal void LaunchControllerThread()
        {
            _isControlling = false;
            _isWithinLimits = true;
            _cancellationSource = new();
            _cancellationToken = _cancellationSource.Token;

            // Start new thread
            _controllerThread = new(() =>
            {
                // Any exception is logged here so it cannot end the process from this thread.
                try
                {
                    RunController();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Controller thread loop failed.");
                }
            });
            _controllerThread.Start();

            // While Start holds _contextLock the thread cannot reach the point that sets
            // _isControlling. The wait therefore ends when RunController clears _isWithinLimits,
            // after speed scale 1.0 and power 0.0 have been set.
            int timeout = _samplingPeriodMs;
            while (!_isControlling && _isWithinLimits)
            {
                Thread.Sleep(_samplingPeriodMs);
                if ((--timeout) < 0)
                {
                    throw new InvalidOperationException("Controller did not switch into active state!");
                }
            }
        }

        private void TerminateControllerThread()
        {
            // A thread that already ended leaves _currentContext untouched.
            if (!IsRunning)
            {
                return;
            }

            _logger.Info("Terminating Controller Thread...");

            // Cancellation wakes both the lock wait and the delay in RunController, even while the
            // caller holds _contextLock. Interrupt is used only if the thread has not ended after
            // 2 s.
            _cancellationSource.Cancel();
            if (!_controllerThread.Join(2000))
            {
                _logger.Warn("Controller thread did not stop in time. Forcing interruption.");
                _controllerThread.Interrupt();
                _controllerThread.Join(1000);
            }
            _currentContext = null;
        }

        /// <summary>
        /// Virtual so the card calls can be replaced without hardware.
        /// </summary>
        internal virtual void SetFactorSpeed(double speed) => _client.Motf.SetFactor1xSpeed(speed);
        internal virtual void SetPowerScale(double scale) => _client.Laser.SetPowerScale(scale);
        internal virtual void SetSpeedScale(double scale) => _client.Process.SetSpeedScale(scale);
        internal virtual int ReadQuadratureEncoderPosition(int encoderID) => _client.Motf.QuadratureDecoder.ReadEncoderPosition(encoderID);

        private void SwitchContext()
        {
            // Dequeue throws on an empty queue; both callers enqueue or check Count first.
            _currentContext = _contextsByIds[_contextQueue.Dequeue()];
            SetFactorSpeed(_currentContext.MatchingBeltSpeed);
            _logger.Info($"Switched Context to list with ID: {_currentContext.TargetID}");
        }

        private double MeasureBeltSpeed(out bool isValid)
        {
            void EnqueueLog(string info)
            {
                if (_logInfos.Count >= _maxLogCount)
                {
                    _logInfos.Dequeue();
                }
                _logInfos.Enqueue(info);
            }

            void TriggerLog()
            {
                if (_logCountUntilMaturity > 0)
                {
                    return;
                }

                // Schedules the dump far enough ahead to show samples after the trigger as well as
                // before it. For example, with 10 lines buffered the flush comes after max(54, 32)
                // = 54 more samples; with a full buffer it comes after 32.
                _logCountUntilMaturity = Math.Max(_maxLogCount - _logInfos.Count, _maxLogCount / 2);
            }

            void LogUponMaturity()
            {
                if (_logCountUntilMaturity <= 0)
                {
                    return;
                }

                if (--_logCountUntilMaturity > 0)
                {
                    return;
                }

                while (_logInfos.TryDequeue(out string info))
                {
                    _logger.Debug(info);
                }
            }

            if (_beltPositions.Count >= MaxMeasurements)
            {
                _beltPositions.Dequeue();
            }

            TimePosition curPosition = new()
            {
                Time = DateTime.Now,
                Position = ReadQuadratureEncoderPosition(_encoderID)
            };

            _beltPositions.Enqueue(curPosition);
            isValid = _beltPositions.Count >= MinMeasurements;

            double avgSpeed;
            if (_beltPositions.Count <= 1)
            {
                avgSpeed = 0.0;
            }
            else
            {
                var oldestPosition = _beltPositions.Peek();
                // The mask keeps 25 bits, so the difference is taken modulo 2^25 and survives
                // encoder wrap-around. For example, moving from 0x1FFFFF0 to 0x10 gives 0x20 = 32
                // counts.
                var counts = ((curPosition.Position - oldestPosition.Position) & 0x1FFFFFF);
                // In microseconds. Example: 4000 counts × 0.01 mm over 400,000 µs gives 0.0001
                // mm/µs.
                var deltaTimeUS = (curPosition.Time - oldestPosition.Time).TotalMilliseconds * 1000;
                avgSpeed = (counts * _distancePerCount) / deltaTimeUS;
            }

            EnqueueLog($"{_sampleCount++}; {curPosition.Time:mmss.fff}; {curPosition.Position}; {(isValid ? 1 : 0)}");
            // Logs a window around the first 10 samples and around every 512th sample.
            if (_sampleCount <= 10 || (_sampleCount & 511) == 0)
            {
                TriggerLog();
            }

            LogUponMaturity();

            return avgSpeed;
        }

        private void RunController()
        {
            _logger.Info("Launching controller thread (Rolling Average 10 New)");
            // The speed scale stays fixed at 1.0; only the power scale follows the belt. Power
            // starts at 0 until speed is measured.
            SetSpeedScale(1.0);
            SetPowerScale(0.0);

            try
            {
                // state exceeding limits consecutively
                int stateViolationsInRow = 0;
                int maxViolationsInRow = 10;

                // state within limits subsequently
                int withinLimitsInRow = 0;
                int requiredInRow = 10;

                // Clearing this releases the wait in LaunchControllerThread. Entering the
                // in-limits state then takes 10 consecutive in-limit samples.
                _isWithinLimits = false;

                while (!_cancellationToken.IsCancellationRequested)
                {
                    double velocity = MeasureBeltSpeed(out bool isValid); // [velocity] = mm/us
                    if (!isValid)
                    {
                        // wait for the number of measurements to be saturated
                        continue;
                    }

                    // Waits with the token so that a cancel while another caller holds the lock
                    // ends the loop.
                    _contextLock.Wait(_cancellationToken);
                    double matchingBeltSpeed;
                    try
                    {
                        matchingBeltSpeed = _currentContext.MatchingBeltSpeed;
                    }
                    finally { _contextLock.Release(); }

                    // Example: a belt at 0.08 mm/µs against a matching speed of 0.1 mm/µs gives a
                    // scale of 0.8.
                    double scale = _measuredScale = velocity / matchingBeltSpeed; // [scale] = 1
                    // Below 1.0 the power follows the belt speed; above 1.0 it stays at full.
                    SetPowerScale(Math.Min(scale, 1.0)); // Never can increase power. So the linking variable will always limit to 1.0

                    // The limit check has hysteresis. It takes 10 in-limit samples in a row to
                    // enter the in-limits state, and after that each in-limit sample marks the
                    // controller as controlling and resets the violation count.
                    if (scale >= MinSpeedScale && scale <= MaxSpeedScale)
                    {
                        /* in-limits-state */
                        if (_isWithinLimits)
                        {
                            _isControlling = true;
                            stateViolationsInRow = 0;
                        }
                        else
                        {
                            if (++withinLimitsInRow >= requiredInRow)
                            {
                                _isWithinLimits = true;
                            }
                        }
                    }
                    else
                    {
                        /* exceeds-limit-state */
                        withinLimitsInRow = 0;
                        // A too-slow belt before controlling starts is tolerated, while too fast
                        // always counts. 10 consecutive violations at 100 ms each abort the run
                        // after about 1 s.
                        if (scale >= MaxSpeedScale || _isControlling)
                        {
                            if (++stateViolationsInRow >= maxViolationsInRow)
                            {
                                // Abort to ensure the part's ejection from the system
                                _logger.Info($"MOTF SpeedScale {scale} was {stateViolationsInRow} consecutive times outside the limit [{MinSpeedScale}, {MaxSpeedScale}]. Aborting Execution");
                                _client.List.AbortExecution();
                                break;
                            }
                        }
                    }

                    // Waits with the token so that Stop does not have to wait out the sampling
                    // period.
                    Task.Delay(_samplingPeriodMs, _cancellationToken).Wait(_cancellationToken);
                }
            }
            catch (ThreadAbortException) { }
            catch (ThreadInterruptedException) { }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _logger.Error(ex, "MOTF controller task ended unexpectedly.");
            }

            // Cleared however the loop ended, whether by cancel, abort or exception.
            _isControlling = false;
            _logger.Info("Terminated controller thread");
        }
        #endregion

        #region Structs
        /// <summary>
        /// One encoder reading together with the local time it was taken.
        /// </summary>
        private struct TimePosition
        {
            /// <summary>
            /// The time at which <see cref="Position"/> was read.
            /// </summary>
            public DateTime Time;

            /// <summary>
            /// The encoder position read at <see cref="Time"/>.
            /// </summary>
            public int Position;

            public override string ToString() => $"t={Time}, Pos={Position}";
        }
        #endregion

        #endregion
    }
}
