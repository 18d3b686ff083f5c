using System;
using System.Windows.Forms;

namespace MagPang
{
public enum Skill { Magnum, DoubleFang, Ducking, Sway, Jump }
public enum ChartTabKind { Timeline, Intervals, Trend, History }
public enum CycleViolationKind { RestartGap, ChargeToMagnum, MagnumToDouble, DoubleToRelease, ChargeHold, Sequence, ChargeOverlap, Clock, MissingJump, GoalTooEarly, GoalTooLate, Abort }
public enum LiveTimelineEventKind { Input, Break, Resume, TimeError }
public enum LiveTimelineCycleState { Running, Success, Failure, Aborted }
/// <summary>
/// Powers of two let targets combine bitwise; ChargeReleaseAndJump is Jump | ChargeRelease, value
/// 3, so one cue can name both targets.
/// </summary>
[Flags]
public enum GuideCueTarget { Jump = 1, ChargeRelease = 2, Magnum = 4, DoubleFang = 8, ChargeReleaseAndJump = Jump | ChargeRelease }
public enum RecoveryBasis { Release, Jump }

/// <summary>
/// Members take values 0 through 6 in declaration order, so Idle is the default value of any
/// unassigned CycleStage.
/// </summary>
public enum CycleStage
{
    Idle,
    AwaitMagnum,
    AwaitDouble,
    AwaitRelease,
    AwaitJump,
    AwaitRestart,
    Recovery
}
}
