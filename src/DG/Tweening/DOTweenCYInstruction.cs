/*
 * Coroutine yield instructions that keep a Unity coroutine suspended until one tween reaches a
 * given state. Each one holds a single tween and re-checks keepWaiting every frame. Every
 * condition also requires t.active, so killing the tween ends any of these waits.
 */
using UnityEngine;
using DG.Tweening.Core;
using DG.Tweening.Core.Enums;
using DG.Tweening;

namespace DG.Tweening
{
    public static class DOTweenCYInstruction
    {
        public class WaitForCompletion : CustomYieldInstruction
        {
            readonly Tween t;
            /// <summary>
            /// The wait ends as soon as the tween completes or stops being active.
            /// </summary>
            public override bool keepWaiting { get { return t.active && !t.IsComplete(); } }
            public WaitForCompletion(Tween tween)
            {
                t = tween;
            }
        }

        public class WaitForRewind : CustomYieldInstruction
        {
            readonly Tween t;
            /// <summary>
            /// The wait ends once the tween has played at least once and its position, scaled by
            /// completed loops plus one, has dropped to zero or below, which means it is back at
            /// its start.
            /// </summary>
            public override bool keepWaiting { get { return t.active && (!t.playedOnce || t.position * (t.CompletedLoops() + 1) > 0); } }
            public WaitForRewind(Tween tween)
            {
                t = tween;
            }
        }

        public class WaitForKill : CustomYieldInstruction
        {
            readonly Tween t;
            public override bool keepWaiting { get { return t.active; } }
            public WaitForKill(Tween tween)
            {
                t = tween;
            }
        }

        public class WaitForElapsedLoops : CustomYieldInstruction
        {
            readonly Tween t;
            readonly int elapsedLoops;
            /// <summary>
            /// With elapsedLoops 3, this keeps waiting while CompletedLoops returns 0, 1 or 2.
            /// </summary>
            public override bool keepWaiting { get { return t.active && t.CompletedLoops() < elapsedLoops; } }
            public WaitForElapsedLoops(Tween tween, int elapsedLoops)
            {
                t = tween;
                this.elapsedLoops = elapsedLoops;
            }
        }

        public class WaitForPosition : CustomYieldInstruction
        {
            readonly Tween t;
            readonly float position;
            /// <summary>
            /// The position is multiplied by completed loops plus one before it is compared. At
            /// position 0.5 after one completed loop this gives 1.0, which ends a wait for a target
            /// of 0.8.
            /// </summary>
            public override bool keepWaiting { get { return t.active && t.position * (t.CompletedLoops() + 1) < position; } }
            public WaitForPosition(Tween tween, float position)
            {
                t = tween;
                this.position = position;
            }
        }

        public class WaitForStart : CustomYieldInstruction
        {
            readonly Tween t;
            /// <summary>
            /// The wait ends once playedOnce turns true, that is, once the tween has started
            /// playing.
            /// </summary>
            public override bool keepWaiting { get { return t.active && !t.playedOnce; } }
            public WaitForStart(Tween tween)
            {
                t = tween;
            }
        }
    }
}
