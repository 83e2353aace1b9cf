/*
 * Runs callbacks later on System.Timers.Timer threads: RunOnce fires once, and RunMany repeats
 * until its callback returns false.
 */
using System;
using System.Timers;

namespace Gardanix.Galileo.Library
{
    public class TimedAction
    {
        public static void RunOnce(Action action, int delayMilliseconds)
        {
            Timer timer = new Timer();
            timer.Interval = delayMilliseconds;
            timer.Elapsed += (s, ev) =>
            {
                // Stopping and disposing before action runs makes the timer fire only once, even
                // if action is slow or throws.
                timer.Stop();
                timer.Dispose();
                action();
            };
            timer.Enabled = true;
            timer.Start();
        }

        public static void RunMany(Func<bool> action, int delayMilliseconds, bool executeImmediately = false)
        {
            if (action == null)
                action = () => false;

            Func<Timer, bool> actionWrapper = (t) =>
             {
                 var result = action();

                 if (!result)
                 {
                     t.Stop();
                     t.Dispose();
                 }

                 return result;
             };

            var timer = new Timer();
            timer.Interval = delayMilliseconds;
            timer.Elapsed += (s, ev) => actionWrapper(timer);

            // With executeImmediately set, the first call runs on the caller's thread, and the
            // timer starts only if that call returns true. A null action returns false, so it ends
            // at its first call.
            if (executeImmediately && actionWrapper(timer))
            {
                timer.Start();
            }
            else if (!executeImmediately)
                timer.Start();
        }
    }
}
