/*
 * These tests reach the watchdog's private IL helpers through CallPrivate and drive SlotTimers
 * directly. The two collection tests hand one sample method's body to CollectInvokeTargets or
 * CollectDelegateTargets and compare what lands in the set they pass. SlotTimers keeps static
 * state shared across tests, so each timer test calls Reset and then Initialize before
 * CreateTimers hands out prefix/postfix pairs, one per owner type in slot order. Time runs a pair
 * by reflection around a measured spin, giving a lower bound that the recorded totals are checked
 * against.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

namespace ZBPerfWatchdog.Tests
{
    /// <summary>
    /// How the plugin finds what to time in another plugin's IL, and the slot timers that time it.
    /// </summary>
    public class InstrumentationRuleTests
    {
        [Fact]
        public void InvokeTargetsAreTheLiteralsHandedToInvokeAndInvokeRepeating()
        {
            var targets = new HashSet<string>();
            // Only string literals passed to Invoke and InvokeRepeating count, so "NotScheduled"
            // (passed to Console.Write) and "Cancelled" (passed to CancelInvoke) must not appear;
            // the long literal gives the walk an eight-byte operand to step over between them.
            RiskScanTests.CallPrivate(typeof(ZBPerfWatchdogPlugin), "CollectInvokeTargets", typeof(Scheduler).GetMethod("Schedule", BindingFlags.Instance | BindingFlags.NonPublic), targets);
            Assert.Equal(new[] { "First", "Second" }, targets.OrderBy(t => t));
        }

        [Fact]
        public void DelegateTargetsAreOwnMethodsHandedToAnEventOrASink()
        {
            var handlers = new HashSet<MethodInfo>();
            // OnHappened is added to an event and OnCombined goes through Delegate.Combine, so
            // both are expected; Console.WriteLine lies outside the given assembly, and OnCalled
            // is only invoked, never handed on.
            RiskScanTests.CallPrivate(typeof(ZBPerfWatchdogPlugin), "CollectDelegateTargets", typeof(Subscriber).GetMethod("Subscribe", BindingFlags.Static | BindingFlags.NonPublic), typeof(Subscriber).Assembly, handlers);
            Assert.Equal(new[] { "OnCombined", "OnHappened" }, handlers.Select(h => h.Name).OrderBy(n => n));
        }

        [Fact]
        public void SlotTimersAccountPerOwnerAndOnlyDrainClears()
        {
            SlotTimers.Reset();
            SlotTimers.Initialize();
            (MethodInfo Prefix, MethodInfo Postfix)[] timers = SlotTimers.CreateTimers(new[] { typeof(string), typeof(int), typeof(string) });
            double first = Time(timers[0]);
            double third = Time(timers[2]);
            var peeked = new Dictionary<Type, double>();
            SlotTimers.PeekInto(peeked, 1.0);
            // Both string slots sum into one entry; the int slot recorded nothing.
            Assert.Equal(new[] { typeof(string) }, peeked.Keys);
            // Each pair's own span encloses the span Time measured, so the string total is at
            // least first + third, with no upper bound.
            Assert.InRange(peeked[typeof(string)], first + third, double.MaxValue);
            var drained = new Dictionary<Type, double>();
            SlotTimers.DrainInto(drained, 1.0);
            Assert.Equal(peeked, drained);
            var after = new Dictionary<Type, double>();
            SlotTimers.DrainInto(after, 1.0);
            Assert.Empty(after);
        }

        [Fact]
        public void SlotTimersIgnoreOtherThreadsAndKeepCountsWhenGrowing()
        {
            SlotTimers.Reset();
            SlotTimers.Initialize();
            SlotTimers.CreateTimers(new[] { typeof(string) });
            // This Add of 5000 ticks comes from another thread and must be dropped; only the 1000
            // ticks added on the test's thread should count.
            var other = new Thread(() => SlotTimers.Add(0, Stopwatch.GetTimestamp() - 5000));
            other.Start();
            other.Join();
            SlotTimers.Add(0, Stopwatch.GetTimestamp() - 1000);
            // 300 new slots force the table to grow, and the string slot's 1000 ticks must survive
            // it, so the range 1000 to 4999 excludes both a lost count and the other thread's
            // 5000.
            SlotTimers.CreateTimers(Enumerable.Repeat(typeof(int), 300).ToList());
            var drained = new Dictionary<Type, double>();
            SlotTimers.DrainInto(drained, 1.0);
            Assert.InRange(drained[typeof(string)], 1000, 4999);
        }

        /// <summary>
        /// Runs one emitted prefix/postfix pair around a short wait and returns the ticks it took at least.
        /// </summary>
        private static double Time((MethodInfo Prefix, MethodInfo Postfix) timer)
        {
            // MethodInfo.Invoke copies by-ref results back into this array, so whatever the prefix
            // stores in the one long reaches the postfix through the same array.
            object[] state = { 0L };
            timer.Prefix.Invoke(null, state);
            long start = Stopwatch.GetTimestamp();
            Thread.SpinWait(10000);
            long took = Stopwatch.GetTimestamp() - start;
            timer.Postfix.Invoke(null, state);
            return took;
        }
    }

    /// <summary>
    /// Sample body for the invoke-target test; each switch case adds a different call to the IL.
    /// </summary>
    public class Scheduler : MonoBehaviour
    {
        private void Schedule(int mode)
        {
            switch (mode)
            {
                case 0:
                    Invoke("First", 1f);
                    break;
                case 1:
                    InvokeRepeating("Second", 1f, 2f);
                    break;
                case 2:
                    Console.Write(1234567890123L);
                    break;
            }
            Console.Write("NotScheduled");
            CancelInvoke("Cancelled");
        }
    }

    /// <summary>
    /// Sample body for the delegate-target test; it mixes own handlers, a foreign method and a
    /// direct call.
    /// </summary>
    public static class Subscriber
    {
        public static event Action Happened;

        private static void Subscribe()
        {
            Happened += OnHappened;
            Happened += Console.WriteLine;
            Happened = (Action)Delegate.Combine(Happened, new Action(OnCombined));
            Action called = OnCalled;
            called();
        }

        private static void OnHappened()
        {
        }

        private static void OnCombined()
        {
        }

        private static void OnCalled()
        {
        }
    }
}
