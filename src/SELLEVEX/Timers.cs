/*
 * Drives many lightweight Timer objects from one 300 ms System.Timers.Timer. Each elapsed event
 * advances a shared tick counter and fires every registered Timer that is due. A Timer is due once
 * its last Arm is more than MinWaitTicks old, or its first Arm since being disarmed is more than
 * MaxWaitTicks old. Repeated arming therefore postpones firing, but never beyond the maximum. All
 * list access is guarded by a lock on fTimers. Removals are queued and applied at the start of the
 * next tick, and the main timer stops when the list empties and restarts when a timer is created.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace SELLEVEX
{
    public static class Timers
    {
        /// <summary>
        /// Starts at 1 so that any tick Arm records is non-zero, which lets 0 mean disarmed.
        /// </summary>
        public static ulong Tick { get; private set; } = 1;
        public const double MainTimerResolutionInMillieSeconds = 300;
        public const ulong DefaultMinWaitTicks = 3; // Applicable if user is busy. e.g. effectively between 0.9 and 1.8 seconds
        public const ulong DefaultMaxWaitTicks = 33; // Applicable if user is always busy. effectively normally less than 10 seconds.

        internal static readonly System.Collections.Generic.List<Timer> fTimers = new();
        /// <summary>
        /// Removal requests are collected here so that nothing changes fTimers while the tick
        /// handler enumerates it. This includes removals made by a timer's own action or by
        /// one-shot timers that have just fired.
        /// </summary>
        internal static readonly System.Collections.Generic.List<Timer> fRemoveTimers = new();
        internal static readonly System.Timers.Timer fMainTimer;

        static Timers()
        {
            fMainTimer = new System.Timers.Timer(MainTimerResolutionInMillieSeconds) { AutoReset = true };
            fMainTimer.Elapsed += HandleMainTimerTick;
        }

        public static void Init() { fMainTimer.Start(); }
        public static void Pause() { fMainTimer.Stop(); }
        public static void Resume() { fMainTimer.Start(); }

        // Method to create and arm a timer.
        public static Timer CreateTimer(Action<Timer> aAction, bool aPreArm = false, bool aRepeat = false, double aMinWaitMS = 900, double aMaxWaitMS = 9900)
        {
            var lTimer = new Timer(aAction, aRepeat, aMinWaitMS, aMaxWaitMS);

            lock (fTimers)
            {
                // Restarts the main timer if an earlier tick stopped it after the list emptied.
                if ((fTimers.Count == 0) && (!fMainTimer.Enabled))
                    fMainTimer.Start();

                fTimers.Add(lTimer);
            }

            if (aPreArm) lTimer.Arm();
            return lTimer;
        }

        // Method to one time create and arm a timer.
        public static void CreateTimerOnce(Action<Timer> aAction, double aDelayMS)
        {
            var lTimer = new Timer(aAction, false, aDelayMS, aDelayMS);
            // Minimum and maximum waits are equal, and RunOnce makes the tick handler queue the
            // timer for removal right after it fires.
            lTimer.RunOnce = true;

            lock (fTimers)
            {
                if ((fTimers.Count == 0) && (!fMainTimer.Enabled))
                    fMainTimer.Start();

                fTimers.Add(lTimer);
            }
            lTimer.Arm();
        }

        public static void RemoveTimer(Timer aTimer)
        {
            if (fTimers == null)
                return;

            lock (fTimers)
            {
                fRemoveTimers.Add(aTimer);
            }
        }

        public static ulong MillieSecondsToTicks(double aNumberOfMillieSeconds)
        {
            // Rounds to the nearest whole tick: 900 ms gives 3, 1000 ms gives 3 and 9900 ms gives
            // 33.
            return Convert.ToUInt64(aNumberOfMillieSeconds / MainTimerResolutionInMillieSeconds);
        }

        private static void HandleMainTimerTick(Object sender, System.Timers.ElapsedEventArgs e)
        {
            Tick++;

            lock (fTimers)
            {
                // Handle pending remove timers.
                if (fRemoveTimers.Count > 0)
                {
                    foreach (Timer lTimer in fRemoveTimers)
                        fTimers.Remove(lTimer);
                    fRemoveTimers.Clear();

                    // Stops the main timer only after removals leave the list empty; CreateTimer
                    // and CreateTimerOnce start it again.
                    if ((fTimers.Count == 0) && (fMainTimer != null) && (fMainTimer.Enabled))
                        fMainTimer.Stop();
                }

                // Normal execution.
                foreach (var lTimer in fTimers)
                {
                    if (lTimer.IsDue(Tick))
                    {
                        // Fire runs the action on this timer thread while the lock is held.
                        lTimer.Fire(Tick);

                        if (lTimer.RunOnce)
                            fRemoveTimers.Add(lTimer);
                    }
                }
            }
        }
    }

    public class Timer
    {
        public Action<Timer> Action;
        public bool Repeat;
        internal bool RunOnce;
        public ulong MinWaitTicks = Timers.DefaultMinWaitTicks;
        public ulong MaxWaitTicks = Timers.DefaultMaxWaitTicks;
        private ulong fFirstFireAtTick;
        private ulong fLastFireAtTick;

        internal Timer() { }

        internal Timer(Action<Timer> aAction, bool aRepeat = false, double aMinWaitMS = 900, double aMaxWaitMS = 9900)
        {
            Action = aAction;
            MinWaitTicks = Timers.MillieSecondsToTicks(aMinWaitMS);
            MaxWaitTicks = Timers.MillieSecondsToTicks(aMaxWaitMS);
            Repeat = aRepeat;
        }
 
        ~Timer()
        {
            Cancel();
        }

        // Method to stop and remove a timer.
        public void Cancel()
        {
            Disarm();
            Timers.RemoveTimer(this);
        }

        public void Arm()
        {
            ulong lTick = Timers.Tick;
            // Only the first Arm after a disarm records fFirstFireAtTick. Later calls move the
            // minimum wait forward but not the maximum deadline.
            if (fFirstFireAtTick == 0)
                fFirstFireAtTick = lTick;
            fLastFireAtTick = lTick;
        }

        public void Arm(double aMinWaitMS, double aMaxWaitMS)
        {
            MinWaitTicks = Timers.MillieSecondsToTicks(aMinWaitMS);
            MaxWaitTicks = Timers.MillieSecondsToTicks(aMaxWaitMS);
            this.Arm();
        }
        public void Disarm() { fFirstFireAtTick = 0; fLastFireAtTick = 0; }
        public bool IsArmed
        {
            get { return fFirstFireAtTick != 0; }
            set { if (value) Arm(); else Disarm(); }
        }
        public bool IsDue(ulong aTick)
        {
            // Example with MinWaitTicks 3 and MaxWaitTicks 33, armed at tick 10: left alone it is
            // due at tick 14. If it is re-armed every tick, it is still due at tick 44, the first
            // tick above 10 + 33.
            return (fFirstFireAtTick > 0) && ((aTick > fLastFireAtTick + MinWaitTicks) || (aTick > fFirstFireAtTick + MaxWaitTicks));
        }
        public void Fire(ulong aTick)
        {
            if (Repeat)
            {
                // A repeating timer re-arms itself at the firing tick, and a one-shot timer is
                // disarmed. Both happen before the action runs, so the action can arm the timer
                // again.
                fFirstFireAtTick = aTick;
                fLastFireAtTick = aTick;
            }
            else
                Disarm();

            Action?.Invoke(this);
        }
    }
}
