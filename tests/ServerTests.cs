using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using RAYLASE.SPICE3;
using RAYLASE.SPICE3.ClientLib;
using RAYLASE.SPICE3Apps.EndlessMotf;

using Xunit;

namespace EndlessMotf.Tests
{
    /// <summary>
    /// Drives a <see cref="Server"/>, with its <see cref="MotfController"/> and the stand-in card, over TCP on loopback.
    /// Every test starts a server on port 49375, so they all stay in this one class and run one after another.
    /// </summary>
    public sealed class ServerTests : IDisposable
    {
        private const double _beltSpeed = 0.0005; // [mm/µs], the stand-in belt's

        private readonly Server _server = new();
        private readonly ClientAPI _card = new("localhost", 49374); // reads the card's lists and scales
        private readonly TcpClient _connection;
        private readonly StreamReader _answers;

        /// <summary>
        /// Each test gets a fresh server and one connection, and every answer is read through this
        /// single reader so that no buffered line is lost between Send calls.
        /// </summary>
        public ServerTests()
        {
            _server.Start();
            _connection = new TcpClient("127.0.0.1", 49375);
            _answers = new StreamReader(_connection.GetStream(), Encoding.ASCII);
        }

        /// <summary>
        /// The connection closes before Stop because an open client keeps the server's Stop
        /// waiting.
        /// </summary>
        public void Dispose()
        {
            _connection.Dispose();
            _server.Stop();
            _server.Dispose();
            _card.Dispose();
        }

        #region Helpers
        private MotfController Controller => _server._controller;

        /// <summary>
        /// Each command is one ASCII line and each answer is exactly one line, so a command that
        /// got no answer line would block ReadLine here.
        /// </summary>
        private string Send(string command)
        {
            _connection.GetStream().Write(Encoding.ASCII.GetBytes(command + "\n"));
            return _answers.ReadLine();
        }

        /// <summary>
        /// '|' separates the commands, giving one command per line as Command.Parse reads it, for
        /// example "MarkAbs 10 0".
        /// </summary>
        private static void WriteList(int listID, string commands)
        {
            Directory.CreateDirectory("card");
            File.WriteAllLines($"card/{listID}.txt", commands.Split('|'));
        }

        private CommandList ReadList(int listID) => _card.List.Get(listID);

        /// <summary>Marks 10 mm, jumps 10 mm on: a cycle of 10000 + 100 + 1000 + 100 µs for a part of 20 mm.</summary>
        private static string Part(int loopCount, string beforeMark = "") =>
            $"JumpAbs 0 0|LoopStart {loopCount} 1|{beforeMark}MarkAbs 10 0|JumpAbs 20 0|LoopEnd";

        /// <summary>
        /// The number after "OK speed " is the belt speed the converted list is made for, in mm/µs,
        /// and it is parsed with the invariant culture.
        /// </summary>
        private double Convert(int source, int target)
        {
            string answer = Send($"convertlist {source} {target}");
            Assert.StartsWith("OK speed ", answer);
            return double.Parse(answer["OK speed ".Length..], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Waits without holding a thread of the pool: the tests run on the pool, and the controller's timer and
        /// callbacks need it too.
        /// </summary>
        private async Task WaitForController(int seconds = 10)
        {
            var ended = new TaskCompletionSource();
            // The wait runs on a background thread, so a controller that never ends cannot keep
            // the test process alive.
            new Thread(() => { Controller.WaitForControllerTask(); ended.SetResult(); }) { IsBackground = true }.Start();
            // WhenAny returns whichever task ends first, so the assert fails once the timeout
            // wins.
            Assert.True(await Task.WhenAny(ended.Task, Task.Delay(TimeSpan.FromSeconds(seconds))) == ended.Task, "The controller thread did not end.");
        }

        /// <summary>A short list runs with its own belt speed, and to its end only when the card runs nothing else.</summary>
        private async Task AssertCardRunsNoList()
        {
            // This overwrites lists 1 and 2. If an earlier list were still running or queued on
            // the card, this one would wait behind it and the 5 s wait would fail.
            WriteList(1, Part(10));
            double speed = Convert(1, 2);
            Assert.Equal("OK ", Send("execute 2"));
            // The belt factor must already equal the converted speed by the time execute answers.
            Assert.Equal(speed, _card.Motf.Factor1xSpeed);
            await WaitForController(5);
        }

        /// <summary>
        /// The check accepts ±5 %, so an expected 0.28 passes anything from 0.266 to 0.294.
        /// </summary>
        private static void AssertNear(double expected, double actual) => Assert.InRange(actual, expected * 0.95, expected * 1.05);
        #endregion

        [Fact]
        public void Version_AnswersTheAssemblyVersion()
        {
            Assert.Equal($"OK {typeof(Server).Assembly.GetName().Version}", Send("version?"));
        }

        [Fact]
        public void Start_OnAPortInUse_Throws()
        {
            using var second = new Server();

            // The fixture's server already holds port 49375, so the second Start fails with the
            // socket error.
            Assert.Throws<SocketException>(second.Start);
        }

        [Fact]
        public void CtrlC_StopsTheProgram_AlsoWhenPressedTwice()
        {
            _connection.Dispose();
            _server.Stop(); // the program takes the port
            // The built program runs from the test output folder, and its console lines tell when
            // it listens and when it has taken the connection.
            using var program = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "EndlessMotf.dll")) { RedirectStandardOutput = true });
            while (!program.StandardOutput.ReadLine().Contains("Starting the server."))
            {
            }
            Thread.Sleep(500);
            using var idle = new TcpClient("127.0.0.1", 49375); // keeps the server's Stop waiting for it
            while (!program.StandardOutput.ReadLine().Contains("Opened connection"))
            {
            }

            // Two SIGINTs go out 300 ms apart while a client is still connected. The program must
            // print "Exiting..." and exit with code 0 within 10 s, and the kill command ties this
            // test to a Unix-like system.
            Process.Start("kill", $"-INT {program.Id}").WaitForExit();
            Thread.Sleep(300);
            Process.Start("kill", $"-INT {program.Id}").WaitForExit();

            Assert.True(program.WaitForExit(10000));
            Assert.Contains("Exiting...", program.StandardOutput.ReadToEnd());
            Assert.Equal(0, program.ExitCode);
        }

        [Fact]
        public void SpeedScaleLimits_ReadBackAsSet_AndAnIllegalBoundChangesNeither()
        {
            Assert.Equal("OK ", Send("setspeedscalelimit 0.2 0.9"));
            Assert.Equal("OK 0.2, 0.9", Send("getspeedscalelimit"));

            // An upper bound of 1.5 and a lower bound of -0.1 are both refused, and the read-back
            // shows the earlier pair is kept.
            Assert.StartsWith("ERROR Message=\"Illegal upper bound", Send("setspeedscalelimit 0.5 1.5"));
            Assert.StartsWith("ERROR Message=\"Illegal lower bound", Send("setspeedscalelimit -0.1 0.5"));
            Assert.Equal("OK 0.2, 0.9", Send("getspeedscalelimit"));
        }

        [Fact]
        public void BadCommands_AnswerOneErrorLineEach_AndTheConnectionGoesOn()
        {
            // Each error is one line starting ERROR Message="…", and a thrown exception adds a
            // Stacktrace. The final version? shows the same connection still serves commands.
            Assert.StartsWith("ERROR Message=\"Unknown command: 'bogus'\"", Send("bogus"));
            Assert.StartsWith("ERROR Message=\"Not enough arguments", Send("convertlist 1"));
            Assert.StartsWith("ERROR Message=\"Argument 0 cannot be parsed as type 'i'\"", Send("execute x"));
            Assert.StartsWith("ERROR Message=\"Forcing an exception|Bad argument\" Stacktrace=\"", Send("forceex"));
            Assert.StartsWith("OK ", Send("version?"));
        }

        [Fact]
        public void ConvertList_StoresAClosedEndlessList_AndAnswersTheMatchingSpeed()
        {
            WriteList(1, Part(-1));

            // A 20 mm part per 11200 µs cycle gives 20 / 11200 ≈ 0.0017857 mm/µs, compared to 12
            // decimal places.
            Assert.Equal(20.0 / 11200.0, Convert(1, 2), 12);

            var converted = ReadList(2);
            // This sums the relative moves from the first LoopStart to the next LoopEnd. A sum
            // near zero means each pass of the endless loop ends where it began.
            var loop = converted.SkipWhile(c => c.CmdCode != CommandCode.LoopStart).TakeWhile(c => c.CmdCode != CommandCode.LoopEnd);
            var travel = loop.Where(c => c.CmdCode is CommandCode.JumpRel3D or CommandCode.MarkRel3D)
                             .Aggregate(Point3D.Zero, (sum, c) => sum + new Point3D(c.Values[0], c.Values[1], c.Values[2]));
            Assert.True(travel.Magnitude < 1e-9, $"The loop travels {travel}");
        }

        [Fact]
        public void ConvertList_UnrollsANestedLoop_LeadInThenRotatedBodyThenTail()
        {
            // Body A B C = Sleep, up 5, down 5, three times: A B, then twice C A B, then C.
            WriteList(1, "JumpAbs 0 0|LoopStart -1 1|MarkAbs 10 0|LoopStart 3 2|Sleep 50|MarkRel 0 5|MarkRel 0 -5|LoopEnd|JumpAbs 20 0|LoopEnd");
            Convert(1, 2);

            // The first five converted commands are skipped. The rest keeps loop brackets with
            // their counts and the marks that move in y, so the Sleep and the x moves drop out.
            var shape = ReadList(2).Skip(5).Select(c => c.CmdCode switch
            {
                CommandCode.LoopStart => $"[{c.Values[0]}",
                CommandCode.LoopEnd => "]",
                CommandCode.MarkRel3D when c.Values[1] != 0 => c.Values[1].ToString(CultureInfo.InvariantCulture),
                _ => null,
            }).Where(s => s != null);
            // The endless loop holds A B as the lead-in (5), then an inner loop of 2 passes of C A
            // B (-5 5), then C as the tail (-5).
            Assert.Equal("[-1 5 [2 -5 5 ] -5 ]", string.Join(" ", shape));
        }

        [Fact]
        public void ConvertList_AppliesSetCommandsToTheMovesAfterThem()
        {
            // Mark 10 mm at 0.001, poly delay 10, mark 10 mm at 0.002, mark delay 100, jump 10 mm at 0.01, jump delay 300.
            WriteList(1, "JumpAbs 0 0|LoopStart -1 1|MarkAbs 10 0|SetMarkSpeed 0.002|MarkAbs 20 0|SetJumpDelay 300|JumpAbs 30 0|LoopEnd");

            // The cycle totals 16410 µs for 30 mm, which is about 0.0018282 mm/µs.
            Assert.Equal(30.0 / (10000 + 10 + 5000 + 100 + 1000 + 300), Convert(1, 2), 12);
        }

        [Fact]
        public void ConvertList_RemapsBranchTargets_ToAMoveAndToALoopStart_AndARelativeOneByItsOffset()
        {
            // In the source, BranchAbs 4 points at JumpAbs 5 0, while BranchAbs 5 and BranchRel 2
            // (from index 3) point at the LoopStart.
            WriteList(1, "JumpAbs 0 0|BranchAbs 4|BranchAbs 5|BranchRel 2|JumpAbs 5 0|" + "LoopStart -1 1|MarkAbs 10 0|JumpAbs 20 0|LoopEnd");
            Convert(1, 2);

            var converted = ReadList(2);
            var branches = converted.Where(c => c.CmdCode == CommandCode.BranchAbs).Select(c => (int)c.Values[0]).ToArray();
            // After conversion, the first branch lands on the SetJumpSpeed just before the
            // relative jump to x = 5.
            Assert.Equal(CommandCode.SetJumpSpeed, converted[branches[0]].CmdCode);
            Assert.Equal(CommandCode.JumpRel3D, converted[branches[0] + 1].CmdCode);
            Assert.True(converted[branches[0] + 1].Values[0] > 0, "The branch must land on the jump to x = 5");
            Assert.Equal(CommandCode.LoopStart, converted[branches[1]].CmdCode);

            int relative = converted.FindIndex(c => c.CmdCode == CommandCode.BranchRel);
            // A relative target is the branch's own index plus its value, here the LoopStart
            // again.
            Assert.Equal(CommandCode.LoopStart, converted[relative + (int)converted[relative].Values[0]].CmdCode);
        }

        [Theory]
        [InlineData("JumpAbs 0 0|LoopStart -1 1|ArcAbs 5 5 90|JumpAbs 20 0|LoopEnd", "Curve command")]
        [InlineData("MarkAbs 0 0|LoopStart -1 1|MarkAbs 10 0|JumpAbs 20 0|LoopEnd", "The list must begin with a 'Jump'")]
        [InlineData("JumpAbs 0 0|LoopStart -1 1|JumpAbs 10 0|JumpAbs 20 0|LoopEnd", "at least one 'Mark'")]
        [InlineData("JumpAbs 20 0|LoopStart -1 1|MarkAbs 10 0|JumpAbs 0 0|LoopEnd", "Belt direction is not alligning")]
        [InlineData("JumpAbs 0 0|LoopStart -1 1|MarkAbs 10 0|BranchAbs 3|JumpAbs 20 0|LoopEnd", "inside the outside loop")]
        [InlineData("JumpAbs 0 0|LoopStart -1 1|MarkAbs 10 0|LoopStart 3 2|MarkRel 3 0|LoopEnd|JumpAbs 20 0|LoopEnd", "should be closed")]
        public void ConvertList_RefusesAListThatCannotRunEndlessly(string list, string reason)
        {
            // The rows in order are: an arc in the loop; a Mark first; a loop with no Mark; a part
            // drawn toward -x, unlike the +x of the accepted lists; a branch inside the loop; and
            // an inner loop that moves 3 mm per pass instead of returning.
            WriteList(1, list);

            string answer = Send("convertlist 1 2");

            Assert.StartsWith("ERROR Message=\"", answer);
            Assert.Contains(reason, answer);
        }

        [Fact]
        public void DeleteListAndClear_RemoveConvertedListsFromCardAndController()
        {
            WriteList(1, Part(-1));
            Convert(1, 2);
            Convert(1, 3);

            // Deleting list 2 removes its card file and makes execute 2 fail, while list 3 stays
            // until clear removes it too.
            Assert.Equal("OK ", Send("deletelist 2"));
            Assert.False(File.Exists("card/2.txt"));
            Assert.StartsWith("ERROR", Send("execute 2"));
            Assert.True(File.Exists("card/3.txt"));

            Assert.Equal("OK ", Send("clear"));
            Assert.False(File.Exists("card/3.txt"));
            Assert.StartsWith("ERROR", Send("execute 3"));
        }

        [Fact]
        public async Task Execute_ScalesThePowerToTheBelt_SwitchesListsOnListDone_AndEndsAfterTheLast()
        {
            WriteList(1, Part(60));
            // List 4 marks at 0.002 mm/µs, so 5000 + 100 + 1000 + 100 = 6200 µs per 20 mm gives
            // about 0.003226 mm/µs, against list 2's 0.0017857.
            WriteList(4, Part(200, "SetMarkSpeed 0.002|"));
            double firstSpeed = Convert(1, 2);
            double secondSpeed = Convert(4, 3);

            Assert.Equal("OK ", Send("execute 2"));
            Assert.Equal("OK ", Send("execute 3"));
            await Task.Delay(400);
            // List 2 has 60 cycles of 11200 µs, so 400 ms in it is still running and the power
            // scale is near 0.0005 / 0.0017857 = 0.28.
            AssertNear(_beltSpeed / firstSpeed, _card.Laser.PowerScale);

            await WaitForController();
            // Once both lists have run, the card keeps list 3's belt factor and a power scale near
            // 0.0005 / 0.003226 ≈ 0.155.
            Assert.Equal(secondSpeed, _card.Motf.Factor1xSpeed);
            AssertNear(_beltSpeed / secondSpeed, _card.Laser.PowerScale);
            // List 9 was never converted.
            Assert.StartsWith("ERROR", Send("execute 9"));
        }

        [Fact]
        public async Task Execute_OfAListTooSlowForTheBelt_AbortsTheCardByItself()
        {
            // 2 mm in about 10300 µs: the belt is 2.6 times faster, above the upper limit.
            WriteList(5, "JumpAbs 0 0|LoopStart -1 1|SetMarkSpeed 0.0001|MarkAbs 1 0|JumpAbs 2 0|LoopEnd");
            Convert(5, 6);

            Assert.Equal("OK ", Send("execute 6"));
            Assert.Equal("OK ", Send("execute 6")); // queued behind the first, and dropped with it

            // The controller aborts the card by itself and ends, and the following check shows
            // that nothing of list 6 still runs or waits in the queue.
            await WaitForController();
            await AssertCardRunsNoList();
        }

        [Fact]
        public async Task Abort_StopsTheCardAndTheController()
        {
            WriteList(1, Part(-1));
            Convert(1, 2);
            Assert.Equal("OK ", Send("execute 2"));
            Assert.Equal("OK ", Send("execute 2")); // queued behind the first, and dropped with it
            // The delay lets list 2 start before the abort.
            await Task.Delay(300);

            Assert.Equal("OK ", Send("abort"));

            // The controller has already stopped by the time abort answers.
            Assert.False(Controller.IsRunning);
            await AssertCardRunsNoList();
        }

        [Fact]
        public async Task ErrorCallback_EndsTheControllerThread()
        {
            WriteList(1, Part(-1));
            Convert(1, 2);
            File.Delete("card/2.txt"); // the card reports the missing list through its error callback

            Assert.Equal("OK ", Send("execute 2"));

            await WaitForController();
        }

        [Fact]
        public void ResetToDefault_ResetsTheCard()
        {
            _card.Laser.SetPowerScale(0.3);
            _card.Process.SetSpeedScale(0.5);
            _card.Motf.SetFactor1xSpeed(0.002);

            Controller.ResetToDefault();

            Assert.Equal(1.0, _card.Laser.PowerScale);
            Assert.Equal(1.0, _card.Process.SpeedScale);
            Assert.Equal(0.0, _card.Motf.Factor1xSpeed);
        }
    }
}
