/*
 * Turns requests for a reader's door strike, spare output, buzzer and LEDs into timed on/off
 * changes, each reported through its own event. Every output is a private helper with its own lock
 * and threading timers. The public methods only forward to the matching helper. The helper then
 * calls a delegate made in the constructor, and that delegate raises the event. The strike and the
 * spare output use TimedOutput; the buzzer and both LEDs use PatternOutput.
 */
using System;
using System.Threading;
using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.CardReader
{
    /// <summary>
    /// Times the door's strike, spare output, buzzer and LEDs, and raises an event with the new
    /// state each time one of them has to change; the card reader manager drives the outputs from
    /// those events.
    ///
    /// The strike and the spare output are either latched (no timer) or on for a time. The buzzer
    /// and the LEDs have a normal pattern (on, off or flashing), and a current pattern that plays
    /// for a time and then gives way to the normal one again. Flashing toggles every periodMs.
    /// </summary>
    public class AccessPointPeripheralAgent : IDisposable
    {
        /// <summary>
        /// Handlers run with that output's lock held, on the caller's thread for a direct request
        /// or on a timer thread when a time ends or a flash toggles. Each call carries the new
        /// state, and the same state can be reported twice in a row, as when Set() is called twice.
        /// </summary>
        public event EventHandler<OutputStateChangeArgs> OnStrikeStateChange;
        public event EventHandler<OutputStateChangeArgs> OnSpareOutputStateChange;
        public event EventHandler<BuzzerStateChangeArgs> OnBuzzerStateChange;
        public event EventHandler<LedStateChangeArgs> OnRedLedStateChange;
        public event EventHandler<LedStateChangeArgs> OnGreenLedStateChange;

        private readonly TimedOutput strike;
        private readonly TimedOutput spareOutput;
        private readonly PatternOutput buzzer;
        private readonly PatternOutput redLed;
        private readonly PatternOutput greenLed;

        public AccessPointPeripheralAgent()
        {
            // Each callback reads the event into a local once, so the null check and the call use
            // the same delegate even if a handler is removed in between.
            strike = new TimedOutput(delegate(bool state)
            {
                EventHandler<OutputStateChangeArgs> handler = OnStrikeStateChange;
                if (handler != null)
                {
                    handler(this, new OutputStateChangeArgs(state));
                }
            });
            spareOutput = new TimedOutput(delegate(bool state)
            {
                EventHandler<OutputStateChangeArgs> handler = OnSpareOutputStateChange;
                if (handler != null)
                {
                    handler(this, new OutputStateChangeArgs(state));
                }
            });
            buzzer = new PatternOutput(delegate(bool state)
            {
                EventHandler<BuzzerStateChangeArgs> handler = OnBuzzerStateChange;
                if (handler != null)
                {
                    handler(this, new BuzzerStateChangeArgs(state));
                }
            });
            redLed = new PatternOutput(delegate(bool state)
            {
                EventHandler<LedStateChangeArgs> handler = OnRedLedStateChange;
                if (handler != null)
                {
                    handler(this, new LedStateChangeArgs(state));
                }
            });
            greenLed = new PatternOutput(delegate(bool state)
            {
                EventHandler<LedStateChangeArgs> handler = OnGreenLedStateChange;
                if (handler != null)
                {
                    handler(this, new LedStateChangeArgs(state));
                }
            });
        }

        /// <summary>
        /// True while the strike is latched on with no timer.
        /// </summary>
        public bool StrikeWithoutTimer
        {
            get
            {
                return strike.WithoutTimer;
            }
        }

        /// <summary>
        /// Energizes the strike until ClearStrike.
        /// </summary>
        public void SetStrike()
        {
            strike.Set();
        }

        /// <summary>
        /// Energizes the strike for milliseconds (0 or less releases it).
        /// </summary>
        public void SetStrike(int milliseconds)
        {
            // Goes through Clear when milliseconds is 0 or less, so a running time is cancelled
            // and a latched strike is released as well.
            strike.Set(milliseconds);
        }

        public void ClearStrike()
        {
            strike.Clear();
        }

        public void SetSpareOutput()
        {
            spareOutput.Set();
        }

        public void SetSpareOutput(int milliseconds)
        {
            spareOutput.Set(milliseconds);
        }

        public void ClearSpareOutput()
        {
            spareOutput.Clear();
        }

        public void SetNormalBuzzer(CardReaderBuzzerType type, int durationMs, int periodMs)
        {
            // Takes effect at once only while no current pattern plays; otherwise it is stored and
            // applied when the current pattern ends.
            buzzer.SetNormal((PatternMode)type, periodMs);
        }

        /// <summary>
        /// Plays type for durationMs, then the normal pattern again. A duration of 0 ends the
        /// current pattern at once.
        /// </summary>
        public void SetCurrentBuzzer(CardReaderBuzzerType type, int durationMs, int periodMs)
        {
            buzzer.SetCurrent((PatternMode)type, durationMs, periodMs);
        }

        public void SetNormalRedLed(CardReaderLedType type, int durationMs, int periodMs)
        {
            redLed.SetNormal((PatternMode)type, periodMs);
        }

        public void SetCurrentRedLed(CardReaderLedType type, int durationMs, int periodMs)
        {
            // As with the buzzer, a new current pattern replaces one still playing and its time
            // starts again from now.
            redLed.SetCurrent((PatternMode)type, durationMs, periodMs);
        }

        public void SetNormalGreenLed(CardReaderLedType type, int durationMs, int periodMs)
        {
            greenLed.SetNormal((PatternMode)type, periodMs);
        }

        public void SetCurrentGreenLed(CardReaderLedType type, int durationMs, int periodMs)
        {
            greenLed.SetCurrent((PatternMode)type, durationMs, periodMs);
        }

        /// <summary>
        /// Disposes the timers of all five helpers; a timer callback already running may still
        /// raise an event after this returns.
        /// </summary>
        public void Dispose()
        {
            strike.Dispose();
            spareOutput.Dispose();
            buzzer.Dispose();
            redLed.Dispose();
            greenLed.Dispose();
        }

        /// <summary>
        /// The values of CardReaderBuzzerType and CardReaderLedType.
        /// </summary>
        private enum PatternMode
        {
            On = 0,
            Off = 1,
            Flash = 2
        }

        /// <summary>
        /// An output that is latched on, on for a time, or off.
        /// </summary>
        private class TimedOutput : IDisposable
        {
            /// <summary>
            /// Serializes the public calls and the timer callback, so WithoutTimer, offAt and the
            /// reported state always change together.
            /// </summary>
            private readonly object sync = new object();
            private readonly Action<bool> change;
            private readonly Timer timer;
            /// <summary>
            /// The Environment.TickCount64 time at which the running pulse should end, so
            /// timer_Elapsed can tell its own expiry from a stale one.
            /// </summary>
            private long offAt;

            public TimedOutput(Action<bool> change)
            {
                this.change = change;
                timer = new Timer(timer_Elapsed, null, Timeout.Infinite, Timeout.Infinite);
            }

            public bool WithoutTimer { get; private set; }

            public void Set()
            {
                lock (sync)
                {
                    // Disarming first stops a pending timed pulse from switching the latched
                    // output off, and WithoutTimer makes any tick already queued do nothing.
                    timer.Change(Timeout.Infinite, Timeout.Infinite);
                    WithoutTimer = true;
                    change(true);
                }
            }

            public void Set(int milliseconds)
            {
                lock (sync)
                {
                    if (milliseconds <= 0)
                    {
                        // Clear takes the same lock again; Monitor locks are re-entrant, so this
                        // does not block.
                        Clear();
                        return;
                    }
                    WithoutTimer = false;
                    // A new time replaces the old one rather than adding to it: Set(1000) at 0 ms
                    // and then Set(500) at 200 ms end the pulse at 700 ms.
                    offAt = Environment.TickCount64 + milliseconds;
                    timer.Change(milliseconds, Timeout.Infinite);
                    change(true);
                }
            }

            public void Clear()
            {
                lock (sync)
                {
                    timer.Change(Timeout.Infinite, Timeout.Infinite);
                    WithoutTimer = false;
                    change(false);
                }
            }

            /// <summary>
            /// Example: Set(1000) at 0 ms and Set(3000) at 900 ms make offAt 3900. If the first
            /// tick still runs at 1000 ms, 1000 is less than 3900 and the output stays on until the
            /// second tick.
            /// </summary>
            private void timer_Elapsed(object state)
            {
                lock (sync)
                {
                    // A late tick of an earlier time is ignored.
                    if (!WithoutTimer && Environment.TickCount64 >= offAt)
                    {
                        change(false);
                    }
                }
            }

            public void Dispose()
            {
                timer.Dispose();
            }
        }

        /// <summary>
        /// An output with a normal pattern and a current pattern played for a time.
        /// </summary>
        private class PatternOutput : IDisposable
        {
            private readonly object sync = new object();
            private readonly Action<bool> change;
            private readonly Timer toggleTimer;
            private readonly Timer durationTimer;
            /// <summary>
            /// The normal pattern and period to return to; they are applied only while no current
            /// pattern plays.
            /// </summary>
            private PatternMode normalMode = PatternMode.Off;
            private int normalPeriod;
            /// <summary>
            /// currentActive and currentEndsAt mark a current pattern in progress and the tick time
            /// at which it should end.
            /// </summary>
            private bool currentActive;
            private long currentEndsAt;
            /// <summary>
            /// activeMode is the pattern actually playing, and state is the last value reported,
            /// which the flash toggle inverts.
            /// </summary>
            private PatternMode activeMode = PatternMode.Off;
            private bool state;

            public PatternOutput(Action<bool> change)
            {
                this.change = change;
                toggleTimer = new Timer(toggleTimer_Elapsed, null, Timeout.Infinite, Timeout.Infinite);
                durationTimer = new Timer(durationTimer_Elapsed, null, Timeout.Infinite, Timeout.Infinite);
            }

            public void SetNormal(PatternMode mode, int periodMs)
            {
                lock (sync)
                {
                    normalMode = mode;
                    normalPeriod = periodMs;
                    // While a current pattern plays, the new normal pattern is only stored;
                    // durationTimer_Elapsed applies it when the current pattern ends.
                    if (!currentActive)
                    {
                        apply(mode, periodMs);
                    }
                }
            }

            public void SetCurrent(PatternMode mode, int durationMs, int periodMs)
            {
                lock (sync)
                {
                    if (durationMs <= 0)
                    {
                        // Also disarms the duration timer; a tick already queued then finds
                        // currentActive false and does nothing.
                        currentActive = false;
                        durationTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        apply(normalMode, normalPeriod);
                        return;
                    }
                    currentActive = true;
                    currentEndsAt = Environment.TickCount64 + durationMs;
                    durationTimer.Change(durationMs, Timeout.Infinite);
                    apply(mode, periodMs);
                }
            }

            /// <summary>
            /// Callers hold sync. Flashing is stopped first so that a toggle of the old pattern
            /// cannot follow the new state.
            /// </summary>
            private void apply(PatternMode mode, int periodMs)
            {
                toggleTimer.Change(Timeout.Infinite, Timeout.Infinite);
                activeMode = mode;
                setState(mode != PatternMode.Off);
                // On and Flash both start on. A flash with a 500 ms period is on at 0 ms, off at
                // 500 ms and on at 1000 ms. With a period of 0 or less the toggle is never armed,
                // so a flash just stays on.
                if (mode == PatternMode.Flash && periodMs > 0)
                {
                    toggleTimer.Change(periodMs, periodMs);
                }
            }

            private void setState(bool newState)
            {
                state = newState;
                change(newState);
            }

            private void toggleTimer_Elapsed(object timerState)
            {
                lock (sync)
                {
                    // A toggle tick that runs after a switch to On or Off is dropped here.
                    if (activeMode == PatternMode.Flash)
                    {
                        setState(!state);
                    }
                }
            }

            /// <summary>
            /// Example: SetCurrent(Flash, 2000, p) at 0 ms and then SetCurrent(On, 5000, p) at 1500
            /// ms make currentEndsAt 6500. A late tick of the first call at 2000 ms is ignored, and
            /// the normal pattern returns at 6500 ms.
            /// </summary>
            private void durationTimer_Elapsed(object timerState)
            {
                lock (sync)
                {
                    // A late tick of an earlier current pattern is ignored.
                    if (currentActive && Environment.TickCount64 >= currentEndsAt)
                    {
                        currentActive = false;
                        apply(normalMode, normalPeriod);
                    }
                }
            }

            public void Dispose()
            {
                toggleTimer.Dispose();
                durationTimer.Dispose();
            }
        }
    }
}
