/*
 * Rewrites a scanner command list so that a part on a moving belt can be marked repeatedly, with
 * the belt's motion folded into every move as relative scanner motion. ConvertList drives a fixed
 * sequence: it rejects curve commands, flattens nested loops through LoopCommand and SimpleCommand
 * into a list whose only loop commands are the outside loop and the re-emitted loops, and extracts
 * absolute positions, speeds, delays and loop multipliers into _trajectory. It then derives a belt
 * velocity from the looped section's length and duration, and re-emits each move as a relative
 * jump or mark with the belt offset added. Branch targets are finally translated from source
 * indices to output indices through an occurrence map and an index map gathered along the way. The
 * steps share _trajectory and the ProcessVariables instance, whose speeds and delays are
 * overwritten as set-commands are read.
 */
using RAYLASE.SPICE3;
using RAYLASE.SPICE3.ClientLib;
using RAYLASE.SPICE3.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace RAYLASE.SPICE3Apps.EndlessMotf
{
  /// <summary>
  /// PartLength, PartTotalDelay, PartTotalTime and MatchingBeltSpeed only hold values for a list
  /// after ConvertList has run through CalculateMatchingSpeed.
  /// </summary>
  class CommandListTransformer
  {
    /// <summary>
    /// Kind of a trajectory entry; SetDelay chooses the pause after an item from this kind and the
    /// kind of the item that follows.
    /// </summary>
    internal enum MoveType
    {
      Jump, Mark, Sleep
    }


    internal int _sourceListID;
    internal int _targetListID;

    /// <summary>
    /// Shared with the caller; ExtractTrajectory overwrites its speeds and delays as it reads
    /// set-commands, so after a conversion it holds the last values seen in the list.
    /// </summary>
    private ProcessVariables _processVariables;
    /// <summary>
    /// Set by CalculateMatchingSpeed and passed to UnwrapTrajectory as the belt velocity added to
    /// every move.
    /// </summary>
    private Point3D _matchingBeltVelocity;

    internal CommandListTransformer(ProcessVariables processVariables)
    {
      _processVariables = processVariables;
    }

    /// <summary>
    /// One entry per jump, JumpSpeed, mark or sleep command of the transformed list, in list order;
    /// UnwrapTrajectory consumes it by position, so its order must match the commands it walks.
    /// </summary>
    internal List<TrajectoryItem> _trajectory = new List<TrajectoryItem>();


    /// <summary>
    /// Distance from the start of the measured section (the item just before the first looped item,
    /// or the first item if there is no such transition) to the last item.
    /// </summary>
    public double PartLength { get; private set; }

    /// <summary>
    /// Sum of the delays of the measured section, each multiplied by its item's loop multiplier.
    /// </summary>
    public double PartTotalDelay { get; private set; }

    /// <summary>
    /// Duration of the measured section: travel time plus delay of each item, times its loop
    /// multiplier.
    /// </summary>
    public double PartTotalTime { get; private set; }

    public double MatchingBeltSpeed { get { return _matchingBeltVelocity.Magnitude; } }


    /// <summary>
    /// Every branch code; positions of these commands are checked against the outside loop and
    /// their targets are rewritten after unwrapping.
    /// </summary>
    static readonly HashSet<CommandCode> _branchCommandCodes = new HashSet<CommandCode>
    {
      CommandCode.BranchRel,
      CommandCode.BranchRel2,
      CommandCode.BranchRel3,
      CommandCode.BranchAbs,
      CommandCode.BranchAbs2
    };

    // A relative branch counts its target from its own index.
    static readonly HashSet<CommandCode> _relativeBranchCommandCodes = new HashSet<CommandCode>
    {
      CommandCode.BranchRel,
      CommandCode.BranchRel2,
      CommandCode.BranchRel3
    };

    /// <summary>
    /// Keeps the first LoopStart and every LoopEnd not consumed by a nested loop as they are, but
    /// replaces each further LoopStart with the flattened output of a LoopCommand that consumes the
    /// whole nested loop up to its matching LoopEnd. Because nested bodies are re-emitted, the same
    /// Command instance can appear more than once in the result; the occurrence map records every
    /// position so branch remapping can detect this.
    /// </summary>
    private static CommandList TransformToRelativeRepresentation(CommandList list, out Dictionary<Command, List<int>> occurrences)
    {
      var result = new CommandList();
      bool hasOutsideLoop = false;
      var branchPositions = new List<int>();
      // Both stay -1 when the list has no loop, so the range check below never matches a
      // non-negative position.
      int outsideLoopStart = -1;
      int outsideLoopEnd = -1;

      for (int i = 0; i < list.Count; i++)
      {
        Command command = list[i];
        var reader = new CommandValueReader(command);
        if (command.CmdCode == CommandCode.LoopStart)
        {
          if (!hasOutsideLoop)
          {
            hasOutsideLoop = true;
            outsideLoopStart = i;
            result.Add(command);
          }
          else
          {
            var nestedLoopCount = reader.AsInt32;
            var nestedLoopID = reader.AsInt32;

            // Parses the nested loop recursively; nestedLoopEnd returns the index of its LoopEnd
            // and the scan resumes after it, so neither the nested LoopStart nor its LoopEnd is
            // emitted.
            var nestedLoop = new LoopCommand(list, i, out int nestedLoopEnd, nestedLoopID, nestedLoopCount);

            result.AddRange(nestedLoop);
            i = nestedLoopEnd;
          }
        }
        else if (command.CmdCode == CommandCode.LoopEnd)
        {
          // Overwritten by every top-level LoopEnd, so the range ends at the last one.
          outsideLoopEnd = i;
          result.Add(command);
        }
        else if (_branchCommandCodes.Contains(command.CmdCode))
        {
          branchPositions.Add(i);
          result.Add(command);
        }
        else
        {
          result.Add(command);
        }
      }

      foreach (var position in branchPositions)
      {
        // Targets are read from the source list and refer to source positions; a relative target
        // is made absolute by adding the branch's own index, e.g. offset 3 at index 10 gives 13.
        var target = new CommandValueReader(list[position]).AsInt32;
        if (_relativeBranchCommandCodes.Contains(list[position].CmdCode))
        {
          target += position;
        }

        // Rejects only a branch that both sits in and lands in the outside loop's index range;
        // branches entering or leaving that range pass.
        if (position >= outsideLoopStart &&
            position <= outsideLoopEnd &&
            target >= outsideLoopStart &&
            target <= outsideLoopEnd)
        {
          throw new ArgumentException($"Branch command at index {position} is jumping to target {target} inside the outside loop, which is defined as [{outsideLoopStart},{outsideLoopEnd}]");
        }
      }

      // Build occurrence map: Command -> sorted indices in 'result' where this command instance was emitted
      occurrences = new Dictionary<Command, List<int>>(ReferenceEqualityComparer.Instance);
      // A command from a nested loop with a count above 1 gets two indices here, one in the
      // repeated body and one in the prefix or suffix.
      for (int i = 0; i < result.Count; i++)
      {
        var item = result[i];
        if (!occurrences.TryGetValue(item, out var indices))
        {
          indices = new List<int>();
          occurrences.Add(item, indices);
        }
        indices.Add(i);
      }

      return result;
    }


    /// <summary>
    /// Walks the transformed list once, turning moves and sleeps into TrajectoryItems with absolute
    /// positions and tagging each with a loop multiplier, while set-commands update
    /// _processVariables so later items pick up the new speeds and delays. The delay of each item
    /// is fixed only once its successor is known, through SetDelay.
    /// </summary>
    private void ExtractTrajectory(CommandList list)
    {
      #region SetDelay
      // After a jump the pause is JumpDelay; after a mark it is MarkDelay if a jump follows or
      // PolyDelay if a mark follows; a mark before a sleep and every sleep keep their existing
      // Delay.
      void SetDelay(TrajectoryItem previousItem, TrajectoryItem currentItem)
      {
        var previousMoveType = previousItem.MoveType;
        var currentMoveType = currentItem.MoveType;

        switch (previousMoveType)
        {
          case MoveType.Jump:
            previousItem.Delay = _processVariables.JumpDelay;
            break;

          case MoveType.Mark:
            if (currentMoveType == MoveType.Jump)
            {
              previousItem.Delay = _processVariables.MarkDelay;
            }
            else if (currentMoveType == MoveType.Mark)
            {
              previousItem.Delay = _processVariables.PolyDelay;
            }
            break;
        }
      }
      #endregion


      _trajectory.Clear();
      Point3D prevNominalPosition = Point3D.Zero;
      var loopCountStack = new Stack<int>();
      var loopItemsStack = new Stack<int>();
      // 0 tags items before any loop; the first LoopStart raises it to 1 and nested loops multiply
      // into it, so a mark inside a LoopStart with count 2 within the outside loop gets LoopCount
      // 1 * 2 = 2.
      int lastLoopCount = 0;

      foreach (Command item in list)
      {
        var valueReader = new CommandValueReader(item);

        if (item.CmdCode == CommandCode.LoopStart)
        {
          if (lastLoopCount == 0)
          {
            lastLoopCount = 1;
          }

          var loopCount = valueReader.AsInt32;
          loopItemsStack.Push(_trajectory.Count);

          loopCountStack.Push(loopCount);
          // The first pushed loop is the outside loop and does not multiply; a count of -1 never
          // multiplies.
          if (loopCount != -1 &&
              loopCountStack.Count != 1)
          {
            lastLoopCount *= loopCount;
          }

          continue;
        }

        if (item.CmdCode == CommandCode.LoopEnd)
        {
          var loopCount = loopCountStack.Pop();
          var loopItemPosition = loopItemsStack.Pop();

          // Gives the loop's last item the delay it needs before the loop repeats from the item
          // recorded at its LoopStart; this needs at least one item inside the loop.
          SetDelay(_trajectory.Last(), _trajectory[loopItemPosition]);

          // The outside loop's count is divided out here too; e.g. with an outside count of 5 the
          // multiplier 1 becomes 1 / 5 = 0 in integer division, so later items are tagged 0.
          if (loopCount != -1 &&
              loopCount != 0)
          {
            lastLoopCount /= loopCount;
          }

          continue;
        }

        if (item.IsJumpCommand ||
            item.CmdCode == CommandCode.JumpSpeed)
        {
          // 2D targets are lifted to 3D with z = 0.
          var targetPoint = item.Is3DCommand ?
            valueReader.AsPoint3D :
            valueReader.AsPoint2DCast3D(0d);

          // Relative targets are offset by the last nominal position so every item holds an
          // absolute position, e.g. relative (5,0,0) after (10,2,0) gives (15,2,0).
          if (item.IsRelCommand)
          {
            targetPoint = targetPoint + prevNominalPosition;
          }

          prevNominalPosition = targetPoint;

          var trajectoryItem = new TrajectoryItem
          {
            MoveType = MoveType.Jump,
            Position = targetPoint,
            Speed = _processVariables.JumpSpeed,
            LoopCount = lastLoopCount,
          };

          _trajectory.Add(trajectoryItem);

          // Each new item fixes the delay of the one before it.
          if (_trajectory.Count > 1)
          {
            SetDelay(_trajectory[_trajectory.Count - 2], _trajectory[_trajectory.Count - 1]);
          }

          continue;
        }

        if (item.IsMarkCommand)
        {
          var targetPoint = item.Is3DCommand ?
            valueReader.AsPoint3D :
            valueReader.AsPoint2DCast3D(0d);

          if (item.IsRelCommand)
          {
            targetPoint = targetPoint + prevNominalPosition;
          }

          prevNominalPosition = targetPoint;

          var trajectoryItem = new TrajectoryItem
          {
            MoveType = MoveType.Mark,
            Position = targetPoint,
            Speed = _processVariables.MarkSpeed,
            LoopCount = lastLoopCount,
          };

          _trajectory.Add(trajectoryItem);

          if (_trajectory.Count > 1)
          {
            SetDelay(_trajectory[_trajectory.Count - 2], _trajectory[_trajectory.Count - 1]);
          }

          continue;
        }

        if (item.CmdCode == CommandCode.Sleep)
        {
          // Keeps the current position, so the sleep adds no travel; its Delay is the sleep time,
          // and speed 1.0 makes its zero distance divide to zero travel time later on.
          var trajectoryItem = new TrajectoryItem
          {
            MoveType = MoveType.Sleep,
            Position = prevNominalPosition,
            Speed = 1.0,
            Delay = valueReader.AsDouble,
            LoopCount = lastLoopCount,
          };

          _trajectory.Add(trajectoryItem);

          if (_trajectory.Count > 1)
          {
            SetDelay(_trajectory[_trajectory.Count - 2], _trajectory[_trajectory.Count - 1]);
          }

          continue;
        }

        // Speed and delay changes apply only to items appended after this point; earlier items
        // keep the values they were given.
        if (item.CmdCode == CommandCode.SetJumpSpeed)
        {
          _processVariables.JumpSpeed = valueReader.AsDouble;
          continue;
        }

        if (item.CmdCode == CommandCode.SetJumpDelay)
        {
          _processVariables.JumpDelay = valueReader.AsDouble;
          continue;
        }

        if (item.CmdCode == CommandCode.SetMarkSpeed)
        {
          _processVariables.MarkSpeed = valueReader.AsDouble;
          continue;
        }

        if (item.CmdCode == CommandCode.SetMarkPolyDelay)
        {
          _processVariables.PolyDelay = valueReader.AsDouble;
          continue;
        }

        if (item.CmdCode == CommandCode.SetMarkDelay)
        {
          _processVariables.MarkDelay = valueReader.AsDouble;
          continue;
        }
      }

      // Closes the cycle: the last item's delay is chosen as if the second item followed it, since
      // the first item is the initial positioning jump; this needs at least two items.
      SetDelay(_trajectory[_trajectory.Count - 1], _trajectory[1]);

      // The initial jump carries no delay.
      _trajectory[0].Delay = 0;
    }


    /// <summary>
    /// Wraps one command so plain commands and nested loops can sit in one body list and be
    /// flattened by enumeration; IsTrajectoryItem is set for jumps, marks and JumpSpeed commands,
    /// but not for sleeps.
    /// </summary>
    class SimpleCommand : IEnumerable<Command>
    {
      public bool IsTrajectoryItem;

      public Command RawCommand { get; set; }

      public SimpleCommand(Command cmd)
      {
        RawCommand = cmd;
        IsTrajectoryItem = RawCommand.IsJumpCommand ||
                           RawCommand.IsMarkCommand ||
                           RawCommand.CmdCode == CommandCode.JumpSpeed;
      }

      public IEnumerator<Command> GetEnumerator()
      {
        if (RawCommand == null)
        {
          throw new ArgumentException("Command is set to null !");
        }

        yield return RawCommand;
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }
    }

    /// <summary>
    /// Holds one nested loop body and, when enumerated, emits an equivalent command sequence in
    /// which the repeated part starts right after the body's first move and ends on it.
    /// </summary>
    class LoopCommand : IEnumerable<Command>
    {
      public int LoopCount { get; set; }

      public List<IEnumerable<Command>> TrajectoryItems = new List<IEnumerable<Command>>();

      /// <summary>
      /// Scans from the command after startPosition; inner LoopStarts become nested LoopCommands,
      /// and the first LoopEnd at this level ends the body and reports its index, so a body with no
      /// LoopEnd throws.
      /// </summary>
      public LoopCommand(CommandList sourceList, int startPosition, out int loopEndPosition, int loopID, int loopCount)
      {
        loopEndPosition = -1;

        LoopCount = loopCount;

        for (int i = startPosition + 1; i < sourceList.Count; i++)
        {
          var item = sourceList[i];
          var valueReader = new CommandValueReader(item);

          if (item.CmdCode == CommandCode.LoopStart)
          {
            var nestedLoopCount = valueReader.AsInt32;
            var nestedLoopID = valueReader.AsInt32;

            var nestedLoop = new LoopCommand(sourceList, i, out int nestedLoopEnd, nestedLoopID, nestedLoopCount);
            TrajectoryItems.Add(nestedLoop);
            i = nestedLoopEnd;
            continue;
          }

          if (item.CmdCode == CommandCode.LoopEnd)
          {
            loopEndPosition = i;
            return;
          }

          TrajectoryItems.Add(new SimpleCommand(item));
        }

        throw new ArgumentException($"No LOOP_END found for LoopItem starting at ${startPosition}");
      }

      /// <summary>
      /// Emits the body LoopCount times as a prefix, LoopCount - 1 rotated repetitions, then a
      /// suffix. Example: body A,B,C with A as first move and LoopCount 3 gives A, LoopStart(2),
      /// B,C,A, LoopEnd, B,C, which runs ABC three times. A LoopCount of 0 or 1 emits the body once
      /// without loop commands.
      /// </summary>
      public IEnumerator<Command> GetEnumerator()
      {
        var resultList = new CommandList();

        // A nested loop also counts as a move here; the index is -1 when the body has none, which
        // leaves the prefix empty and starts the rotation at index 0.
        var firstSimpleCommandPosition = TrajectoryItems.FindIndex(item => item is LoopCommand ||
                                                                           (item is SimpleCommand simpleCommand) &&
                                                                           simpleCommand.IsTrajectoryItem);


        foreach (var entry in TrajectoryItems.Take(firstSimpleCommandPosition + 1))
        {
          resultList.AddRange(entry);
        }

        if (LoopCount > 1)
        {
          resultList.AppendLoopStart(LoopCount - 1);
          for (int idx = 0; idx < TrajectoryItems.Count; idx++)
          {
            // Rotates the body to begin just after the first move and wrap around to end on it.
            int realIdx = (idx + firstSimpleCommandPosition + 1) % TrajectoryItems.Count;
            resultList.AddRange(TrajectoryItems[realIdx]);
          }
          resultList.AppendLoopEnd();
        }

        for (int i = (firstSimpleCommandPosition + 1); i < TrajectoryItems.Count; i++)
        {
          resultList.AddRange(TrajectoryItems[i]);
        }

        return resultList.GetEnumerator();
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }
    }


    /// <summary>
    /// Rebuilds the list for the moving belt: each move becomes a relative jump or mark whose
    /// vector is the nominal step plus the belt's travel during that step, and each delay becomes a
    /// further move that only follows the belt. Other commands are copied, except set-commands and
    /// Jump3_Pos_Step, which are dropped. One trajectory item is consumed per move, JumpSpeed or
    /// sleep command, in the same order ExtractTrajectory produced them.
    /// </summary>
    private CommandList UnwrapTrajectory(Point3D beltVelocity, CommandList list, out Dictionary<int, int> transformedToTargetIndexMap)
    {
      var targetList = new CommandList();

      // The list's jump, poly and mark delays are zeroed because every delay is re-emitted as an
      // explicit timed move.
      targetList.AppendJumpDelay(0);
      targetList.AppendPolyDelay(0);
      targetList.AppendMarkDelay(0);

      var prevTrajectoryPosition = 0;

      Point3D prevNominalPosition = _trajectory.First().Position;

      // loopStartPosition advances only for items outside loops, while scannerEndPosition advances
      // by every step times its loop multiplier, so their final difference is the net scanner
      // drift over the looped section.
      Point3D loopStartPosition = prevNominalPosition;
      Point3D scannerEndPosition = prevNominalPosition;

      bool isLaserOn = false;
      bool isFirstMoveCopied = false;

      transformedToTargetIndexMap = new Dictionary<int, int>();

      for (int x = 0; x < list.Count; x++)
      {
        Command command = list[x];

        var targetListCountBefore = targetList.Count;

        #region AppendMove
        void AppendMove(TrajectoryItem targetItem, double time)
        {
          // Example: belt velocity (-50,0,0) and a mark of (10,0,0) taking 0.1 s give (10,0,0) +
          // (-5,0,0) = (5,0,0), emitted at speed 5 / 0.1 = 50.
          var relativeScannerMovement = targetItem.Position - prevNominalPosition + beltVelocity * time;

          var magnitude = relativeScannerMovement.Magnitude;
          // A step shorter than 0.01 becomes a plain sleep of the same time, added to the end
          // position without the loop multiplier; a zero-time short step emits nothing.
          if(magnitude < 0.01 && command.CmdCode != CommandCode.StopMotf && command.CmdCode != CommandCode.JumpSpeed) 
          {
            if(time == 0)
            {
              return;
            }

            // we are basically truncating the effects of an almost nil
            // interpolation-value
            scannerEndPosition = scannerEndPosition + relativeScannerMovement;

            targetList.AppendSleep(time);
            prevNominalPosition = targetItem.Position;
            return;
          }

          var scannerSpeed = magnitude / time;

          #region AppendJump
          void AppendJump()
          {
            targetList.AppendJumpSpeed(scannerSpeed);
            targetList.AppendJumpRel(relativeScannerMovement);
            isLaserOn = false;
          }
          #endregion

          #region AppendMark
          void AppendMark()
          {
            targetList.AppendMarkSpeed(scannerSpeed);
            targetList.AppendMarkRel(relativeScannerMovement);
            isLaserOn = true;
          }
          #endregion

          // Emits a StopMotf at the accumulated absolute scanner position, preceded by the item's
          // own speed.
          if (command.CmdCode == CommandCode.StopMotf ||
              command.CmdCode == CommandCode.JumpSpeed)
          {
            targetList.AppendJumpSpeed(targetItem.Speed);
            targetList.AppendStopMotf(scannerEndPosition + relativeScannerMovement);
            isLaserOn = false;
          }
          else if (command.IsJumpCommand)
          {
            AppendJump();
          }
          else if (command.IsMarkCommand)
          {
            AppendMark();
          }
          else if (command.CmdCode == CommandCode.Sleep)
          {
            if (!isLaserOn)
            {
              AppendJump();
            }
            else
            {
              AppendMark();
            }
          }

          prevNominalPosition = targetItem.Position;

          var targetLoopCount = targetItem.LoopCount;

          // Items outside loops count once and also move the loop start position, so that position
          // ends where the scanner enters the looped section.
          if (targetLoopCount == 0)
          {
            targetLoopCount = 1;
            loopStartPosition = loopStartPosition + relativeScannerMovement;
          }

          // E.g. a step of (1,0,0) with loop multiplier 3 moves the end position by (3,0,0).
          scannerEndPosition = scannerEndPosition + (relativeScannerMovement * targetLoopCount);
        }
        #endregion


        if (command.IsMarkCommand ||
            command.IsJumpCommand ||
            command.CmdCode == CommandCode.JumpSpeed ||
            command.CmdCode == CommandCode.Sleep)
        {
          // The n-th move command of this list takes the n-th trajectory item.
          var item = _trajectory[prevTrajectoryPosition];

          // Travel time of the nominal step at the item's speed; for the first move it is 0, since
          // prevNominalPosition starts at the first item.
          var time = (item.Position - prevNominalPosition).Magnitude / item.Speed;

          // The first move is copied unchanged, preceded by its speed.
          if (!isFirstMoveCopied)
          {
            targetList.AppendJumpSpeed(item.Speed);
            targetList.Add(command);

            isFirstMoveCopied = true;
          }
          else
          {
            AppendMove(item, time);
          }

          // A positive delay becomes a second move of the same item: its nominal step is then
          // essentially zero, so the scanner only travels with the belt for the delay time.
          if ((time = item.Delay) > 0)
          {
            AppendMove(item, time);
          }

          prevTrajectoryPosition++;
        }
        else if (command.CmdCode == CommandCode.SetJumpSpeed ||
                 command.CmdCode == CommandCode.SetJumpDelay ||
                 command.CmdCode == CommandCode.SetMarkDelay ||
                 command.CmdCode == CommandCode.SetMarkPolyDelay ||
                 command.CmdCode == CommandCode.SetMarkSpeed ||
                 command.CmdCode == CommandCode.Jump3_Pos_Step)
        {
          // Dropped: every emitted move carries its own speed, and delays are emitted as moves.
          continue;
        }
        else
        {
          targetList.Add(command);
        }

        // Records where each move or kept command landed in the output; dropped commands have
        // no entry, so branch targets can be remapped.
        if (targetList.Count > targetListCountBefore)
        {
          transformedToTargetIndexMap[x] = targetListCountBefore;
        }
      }

      #region AssertTrajectoryIsClosed
      void AssertTrajectoryIsClosed()
      {
        // A gap above 1.0 means the looped section does not bring the scanner back to its loop
        // start at the chosen belt speed, and the list is rejected.
        var diff = (scannerEndPosition - loopStartPosition).Magnitude;

        if (diff > 1.0)
        {
          throw new ArithmeticException("The 'unwrapped' trajectory should be closed: " +
                                        $"However, start ({loopStartPosition}) and end point ({scannerEndPosition}) differ by {diff}");
        }
      }
      #endregion

      AssertTrajectoryIsClosed();

      return targetList;
    }


    /// <summary>
    /// Runs the steps in the order they depend on each other: the trajectory is extracted before it
    /// is validated and timed, and the matching belt velocity exists before unwrapping.
    /// beltDirection is compared with a normalized vector, so it must be of unit length to match.
    /// </summary>
    public CommandList ConvertList(CommandList sourceList, Point3D beltDirection)
    {
      #region ValidateList
      // Only straight jumps, marks and sleeps are turned into trajectory items, so curve commands
      // are refused before any work is done.
      static void ValidateList(CommandList list)
      {
        var curveCommand = list.Find(cmd => cmd.IsCurveCommand);
        if (curveCommand != null)
        {
          throw new InvalidOperationException($"Curve command {curveCommand} is not allowed within the endless-motf context");
        }
      }
      #endregion

      ValidateList(sourceList);
      CommandList transformedList = TransformToRelativeRepresentation(sourceList, out var occurrences);

      ExtractTrajectory(transformedList);

      #region ValidateTrajectory
      // Requires a leading jump, at least one mark, and a first-to-last distance of at least 1e-6,
      // so the part has a length to match the belt to.
      void ValidateTrajectory()
      {
        if (!_trajectory.Any())
        {
          throw new ArgumentException("Empty trajectory: The list does not contain any 'Jump' or 'Mark' commands");
        }

        if (_trajectory.First().MoveType != MoveType.Jump)
        {
          throw new ArgumentException("Invalid trajectory: The list must begin with a 'Jump'");
        }

        if (!_trajectory.Any(n => n.MoveType == MoveType.Mark))
        {
          throw new ArgumentException("Invalid trajectory: The list must contain at least one 'Mark'");
        }

        var diff = (_trajectory.Last().Position - _trajectory.First().Position).Magnitude;

        if (diff < 1.0e-6)
        {
          throw new ArgumentException($"Invalid trajectory: The part is too small (length={diff})");
        }
      }
      #endregion

      ValidateTrajectory();

      #region CalculateMatchingSpeed
      // Totals restart at the first item tagged 1 that follows an item tagged 0, counting from
      // that earlier item, and each item adds (distance / speed + delay) times its multiplier.
      // Example: section length 100 and total time 2 give belt speed 50, so the belt carries the
      // part its own length in one pass.
      void CalculateMatchingSpeed(Point3D beltDirection)
      {
        var prevPosition = _trajectory.First().Position;

        PartTotalDelay = 0;
        PartTotalTime = 0;

        int startIndex = 0;

        for (int i = 0; i < _trajectory.Count; i++)
        {
          var item = _trajectory[i];

          if (i > 0 &&
              item.LoopCount == 1 &&
              _trajectory[i - 1].LoopCount == 0)
          {
            PartTotalDelay = 0;
            PartTotalTime = 0;
            startIndex = i - 1;
          }

          var move = (item.Position - prevPosition).Magnitude;

          // Items outside loops (tagged 0) count once.
          var loopCount = item.LoopCount == 0 ? 1 : item.LoopCount;
          var itemTime = ((move / item.Speed) + item.Delay) * loopCount;

          PartTotalTime += itemTime;
          PartTotalDelay += item.Delay * loopCount;

          prevPosition = item.Position;
        }

        var markingDirection = (_trajectory.Last().Position - _trajectory[startIndex].Position).Normalize();

        // The marking direction must point against the belt within 1e-2, e.g. marking along +x
        // needs belt direction (-1,0,0).
        if (!markingDirection.Equals(-beltDirection, 1.0e-2))
        {
          throw new ArgumentException("Belt direction is not alligning with the marking direction");
        }

        PartLength = (_trajectory.Last().Position - _trajectory[startIndex].Position).Magnitude;
        _matchingBeltVelocity = PartLength / PartTotalTime * beltDirection;
      }
      #endregion

      CalculateMatchingSpeed(beltDirection);

      var result = UnwrapTrajectory(_matchingBeltVelocity, transformedList, out var transformedToTargetIndexMap);

      // Branch targets are rewritten last, once every output index is known.
      RemapBranchTargets(sourceList, occurrences, result, transformedToTargetIndexMap, transformedList.Count);
      return result;
    }

    /// <summary>
    /// Maps a source index to an output index in two hops: the source command instance to its
    /// single position in the transformed list through the occurrence map, then forward through the
    /// transformed list to the first command that produced output. Targets with no occurrence or
    /// several occurrences are rejected.
    /// </summary>
    private static int ResolveBranchTargetPosition(int sourceIndex, CommandList sourceList, Dictionary<Command, List<int>> sourceToTransformedOccurrences, Dictionary<int, int> transformedToTargetIndexMap, int transformedCount)
    {
      if (sourceIndex < 0 || sourceIndex >= sourceList.Count)
      {
        throw new ArgumentException($"Branch target position {sourceIndex} lies outside the source list (0..{sourceList.Count - 1}).");
      }

      Command target = sourceList[sourceIndex];
      if (!sourceToTransformedOccurrences.TryGetValue(target, out var transformedIndices) || transformedIndices.Count == 0)
      {
        throw new ArgumentException(
          $"Branch target position {sourceIndex} ({target}) has no equivalent position after eMOTF unwrapping " +
          $"(it is likely a nested loop's boundary command, which is restructured away).");
      }

      if (transformedIndices.Count > 1)
      {
        throw new ArgumentException(
          $"Branch target position {sourceIndex} ({target}) falls inside a nested loop body, which is duplicated " +
          $"during eMOTF unwrapping. Branching into repeated loop content is not supported.");
      }

      int transformedIndex = transformedIndices[0];

      // Skip-forward semantics: if the exact target command was removed, target the
      // next command after it that survived the transformation (downloaded list)
      for (int i = transformedIndex; i < transformedCount; i++)
      {
        // E.g. a dropped SetMarkSpeed at transformed index 4 followed by a mark at 5 whose output
        // starts at index 9 resolves to 9.
        if (transformedToTargetIndexMap.TryGetValue(i, out var targetIndex))
        {
          return targetIndex;
        }
      }

      throw new ArgumentException(
        $"Branch target position {sourceIndex} ({target}) does not correspond to any command remaining after eMOTF unwrapping.");
    }

    /// <summary>
    /// Rewrites every branch found in the output: a relative offset is made absolute with the
    /// branch's index in sourceList, resolved, then turned back into an offset from the branch's
    /// index in the output. Example: offset 3 at source index 10 targets 13; if that lands at
    /// output 20 and the branch sits at output 15, the new offset is 5.
    /// </summary>
    private static void RemapBranchTargets(CommandList sourceList, Dictionary<Command, List<int>> sourceToTransformedOccurrences, CommandList targetList, Dictionary<int, int> transformedToTargetIndexMap, int transformedCount)
    {
      var branchJumps = targetList.Where(command => _branchCommandCodes.Contains(command.CmdCode));

      foreach (Command branchJump in branchJumps)
      {
        var sourceTargetIndex = new CommandValueReader(branchJump).AsInt32;
        bool isRelative = _relativeBranchCommandCodes.Contains(branchJump.CmdCode);
        if (isRelative)
        {
          // Found by reference, so the match is this exact instance rather than an equal command.
          sourceTargetIndex += sourceList.FindIndex(command => ReferenceEquals(command, branchJump));
        }
        var remappedTargetIndex = ResolveBranchTargetPosition(sourceTargetIndex, sourceList, sourceToTransformedOccurrences, transformedToTargetIndexMap, transformedCount);
        if (isRelative)
        {
          remappedTargetIndex -= targetList.FindIndex(command => ReferenceEquals(command, branchJump));
        }

        // The target index, or a relative branch's offset, is written back into the command in the output list in place.
        new CommandValueReader(branchJump).AsInt32 = remappedTargetIndex;
      }
    }

    /// <summary>
    /// One step of the nominal path: absolute target position, the speed used to time the travel,
    /// the pause after it, and the loop multiplier telling how often it runs (0 outside any loop).
    /// </summary>
    internal class TrajectoryItem
    {
      public MoveType MoveType { get; set; }

      public Point3D Position { get; set; }

      public double Speed { get; set; }

      public double Delay { get; set; }

      public int LoopCount { get; set; }

      public override string ToString()
      {
        return $"{MoveType}: P={Position}, v={Speed}, Delay={Delay}, LoopCount={LoopCount}";
      }
    }
  }
}
