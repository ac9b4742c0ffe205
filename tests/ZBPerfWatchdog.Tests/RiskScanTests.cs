/*
 * These tests call StaticRiskScanner's private static methods through CallPrivate and feed them
 * the small methods under Samples. AnalyseMethod fills a list of the private Finding type, so the
 * test builds that list by reflection and reads each Severity field in order.
 * GetHarmonyPatchTarget reads the attributes on a patch and its class and returns "Type.method" or
 * null. GetCalledMethods walks a method's IL and returns the methods it calls, in order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using SDG.Unturned;
using Xunit;

namespace ZBPerfWatchdog.Tests
{
    /// <summary>
    /// The static risk scan's rules: what scores how much, how a patch's target is read, and the IL walk
    /// that finds the calls.
    /// </summary>
    public class RiskScanTests
    {
        /// <summary>
        /// Matches non-public static methods by name only; InstrumentationRuleTests uses it too.
        /// </summary>
        internal static object CallPrivate(Type type, string method, params object[] args)
        {
            return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        /// <summary>
        /// The table reads as follows. Thread.Sleep, Provider.clients and File score 3 in a frame
        /// method, and Linq scores 1 there. In a patch, clients scores 1, File 2 and Linq nothing.
        /// A patch of PlayerLife.doDamage scores 2 even with no calls, and the same calls outside a
        /// frame method or a patch score nothing.
        /// </summary>
        [Theory]
        [InlineData(typeof(Samples.SleepEveryFrame), "Update", new[] { 3 })]
        [InlineData(typeof(Samples.ClientsEveryFrame), "FixedUpdate", new[] { 3 })]
        [InlineData(typeof(Samples.ClientsInPatch), "Prefix", new[] { 1 })]
        [InlineData(typeof(Samples.FileEveryFrame), "LateUpdate", new[] { 3 })]
        [InlineData(typeof(Samples.FileInPatch), "Postfix", new[] { 2 })]
        [InlineData(typeof(Samples.LinqEveryFrame), "Update", new[] { 1 })]
        [InlineData(typeof(Samples.LinqInPatch), "Prefix", new int[0])]
        [InlineData(typeof(Samples.HotPatchWithoutCalls), "Prefix", new[] { 2 })]
        [InlineData(typeof(Samples.NeitherFrameNorPatch), "Work", new int[0])]
        public void RiskFindingsScoreByWhatIsCalledAndWhere(Type type, string method, int[] severities)
        {
            Type finding = typeof(StaticRiskScanner).GetNestedType("Finding", BindingFlags.NonPublic);
            // The list has to be a List<Finding> so that AnalyseMethod accepts it as its parameter
            // type.
            var findings = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(finding));
            MethodInfo analysed = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            CallPrivate(typeof(StaticRiskScanner), "AnalyseMethod", type, analysed, findings);
            Assert.Equal(severities, findings.Cast<object>().Select(f => (int)finding.GetField("Severity").GetValue(f)));
        }

        [Theory]
        [InlineData(typeof(Samples.PatchTargets), "OnMethod", "PlayerLife.doDamage")]
        [InlineData(typeof(Samples.TypeOnClass), "Prefix", "PlayerLife.doDamage")]
        [InlineData(typeof(Samples.MethodBeforeClass), "Prefix", "Samples.doDamage")]
        [InlineData(typeof(Samples.PatchTargets), "NoTarget", null)]
        [InlineData(typeof(Samples.PatchTargets), "NotAPatch", null)]
        public void PatchTargetIsReadFromTheMethodThenItsClass(Type type, string method, string expected)
        {
            MethodInfo patch = type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic);
            Assert.Equal(expected, CallPrivate(typeof(StaticRiskScanner), "GetHarmonyPatchTarget", type, patch));
        }

        [Fact]
        public void CallWalkStepsOverEveryOperandSize()
        {
            // The switch, the int, long and double literals and the string give the walk operands
            // of several sizes; stepping over any of them wrongly would misalign every later
            // opcode and drop or garble the calls after it.
            var calls = (List<MethodBase>)CallPrivate(typeof(StaticRiskScanner), "GetCalledMethods", typeof(Samples).GetMethod(nameof(Samples.Operands)));
            Assert.Equal(
                new[] { "Abs(Int32)", "Abs(Int64)", "Abs(Double)", "Write(Int64)", "Write(Double)", "Write(String)" },
                calls.Select(m => $"{m.Name}({m.GetParameters()[0].ParameterType.Name})"));
        }
    }

    /// <summary>
    /// Attributes inside Samples name the nested PlayerLife below; the expected
    /// "PlayerLife.doDamage" strings and the score of 2 show the scanner reads the target by its
    /// short type name.
    /// </summary>
    public static class Samples
    {
        public static void Operands(int i)
        {
            switch (i)
            {
                case 0:
                    Math.Abs(100);
                    break;
                case 1:
                    Math.Abs(1L);
                    break;
                case 2:
                    Math.Abs(2.0);
                    break;
            }
            Console.Write(1234567890123L);
            Console.Write(0.5);
            Console.Write("text");
        }

        public static void doDamage()
        {
        }

        public class SleepEveryFrame
        {
            private void Update() => Thread.Sleep(0);
        }

        public class ClientsEveryFrame
        {
            private void FixedUpdate() => _ = Provider.clients.Count;
        }

        /// <summary>
        /// This patch targets Samples.doDamage, not PlayerLife.doDamage, so only the call itself is
        /// scored.
        /// </summary>
        [HarmonyPatch(typeof(Samples), nameof(doDamage))]
        public class ClientsInPatch
        {
            private static void Prefix() => _ = Provider.clients.Count;
        }

        public class FileEveryFrame
        {
            private void LateUpdate() => File.Exists("x");
        }

        [HarmonyPatch(typeof(Samples), nameof(doDamage))]
        public class FileInPatch
        {
            private static void Postfix() => File.Exists("x");
        }

        public class LinqEveryFrame
        {
            private void Update() => new[] { 1 }.Any();
        }

        [HarmonyPatch(typeof(Samples), nameof(doDamage))]
        public class LinqInPatch
        {
            private static void Prefix() => new[] { 1 }.Any();
        }

        [HarmonyPatch(typeof(PlayerLife), "doDamage")]
        public class HotPatchWithoutCalls
        {
            private static void Prefix()
            {
            }
        }

        public class NeitherFrameNorPatch
        {
            public void Work() => Thread.Sleep(0);
        }

        public class PatchTargets
        {
            [HarmonyPatch(typeof(PlayerLife), "doDamage"), HarmonyPrefix]
            private static void OnMethod()
            {
            }

            [HarmonyPrefix]
            private static void NoTarget()
            {
            }

            private static void NotAPatch()
            {
            }
        }

        [HarmonyPatch(typeof(PlayerLife))]
        public class TypeOnClass
        {
            [HarmonyPatch("doDamage")]
            private static void Prefix()
            {
            }
        }

        /// <summary>
        /// The class says askDamage but the method's own attribute says Samples.doDamage, and the
        /// expected result takes the method's.
        /// </summary>
        [HarmonyPatch(typeof(PlayerLife), "askDamage")]
        public class MethodBeforeClass
        {
            [HarmonyPatch(typeof(Samples), "doDamage")]
            private static void Prefix()
            {
            }
        }

        public class PlayerLife
        {
        }
    }
}
