/*
 * Ranks the loaded Rocket plugins by static risk and logs the result. ScanAndReport walks the
 * types and declared methods of each plugin assembly and passes every method to AnalyseMethod,
 * which adds Finding records to that plugin's list. AnalyseMethod asks GetHarmonyPatchTarget for a
 * "Type.Method" target to look up in HotNativeMethods. Only for frame callbacks and patches does
 * it use GetCalledMethods to walk the IL and match each callee by simple type and method name. A
 * plugin's severities are summed into a score that orders and colours the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Rocket.API;
using Rocket.Core;
using Rocket.Core.Logging;

namespace ZBPerfWatchdog
{
    /// <summary>
    /// Answers "which loaded plugins could ever get heavy?" from the plugins' *code* (IL bytes, attributes
    /// and signatures), so it works even while nobody is online.
    ///
    /// Severities are *risk*, not a promise of cost. Flagged patterns: Harmony patches on methods the server
    /// calls per player or per event, blocking waits, iterating all clients, disk/DB IO, and LINQ in
    /// per-frame methods.
    /// </summary>
    public static class StaticRiskScanner
    {
        /// <summary>
        /// One flagged pattern. A plugin's risk score is the plain sum of its findings' severities.
        /// </summary>
        private sealed class Finding
        {
            /// <summary>
            /// 3 prints as HIGH and 2 as MEDIUM; any other value prints as LOW.
            /// </summary>
            public int Severity;
            public string Text;
        }

        /// <summary>
        /// Per-event native methods the server fires constantly that plugins love to patch. Hitting one of
        /// these is the single most reliable static predictor that a plugin scales with population.
        /// </summary>
        private static readonly Dictionary<string, (int Severity, string Why)> HotNativeMethods = new Dictionary<string, (int Severity, string Why)>(StringComparer.OrdinalIgnoreCase)
        {
            { "PlayerAnimator.ReceiveGestureRequest", (3, "fires on EVERY gesture of EVERY player (opening the inventory, waving, drinking...) - cost multiplies directly with population") },
            { "PlayerInventory.ReceiveDragItem", (3, "fires on every item drag by any player") },
            { "PlayerInventory.ReceiveSwapItem", (3, "fires on every item swap by any player") },
            { "PlayerMovement.FixedUpdate", (3, "runs for every player on every physics tick") },
            { "PlayerLook.FixedUpdate", (3, "runs for every player on every physics tick") },
            { "PlayerInventory.sendStorage", (2, "fires every time any player opens a storage") },
            { "PlayerInventory.openStorage", (2, "fires when a storage is opened") },
            { "PlayerInventory.closeStorage", (2, "fires when a storage is closed") },
            { "PlayerLife.doDamage", (2, "fires on every player damage (PvP/raid = burst of calls)") },
            { "PlayerLife.askDamage", (2, "fires on every player damage") },
            { "BarricadeManager.damage", (2, "fires on every barricade damage - a whole raid goes through here") },
            { "StructureManager.damage", (2, "fires on every structure damage - a whole raid goes through here") },
            { "InteractableStorage.checkStore", (2, "fires on every storage interaction") },
            { "ItemManager.onTakeItemRequested", (2, "fires on every item picked up from the ground") }
        };

        public static void ScanAndReport()
        {
            Logger.Log("========== [ZBPerfWatchdog] STATIC RISK SCAN (reading each plugin's real code) ==========", ConsoleColor.Magenta);
            Logger.Log("This measures RISK, not cost. Per-player cost only shows with players online (see HEARTBEAT).", ConsoleColor.DarkGray);

            var results = new List<(string Name, int Score, List<Finding> Findings)>();
            foreach (IRocketPlugin plugin in R.Plugins.GetPlugins())
            {
                // The watchdog's own plugin is excluded, so its own timing and patching code is
                // never scored.
                if (plugin == null || plugin.GetType() == typeof(ZBPerfWatchdogPlugin))
                {
                    continue;
                }
                Type entry = plugin.GetType();
                string displayName = entry.Name;
                var findings = new List<Finding>();
                Type[] types;
                try
                {
                    // Every type in the assembly is scanned, not just the entry type, so helper
                    // and patch classes count toward the plugin.
                    types = entry.Assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException rtle)
                {
                    // The exception still carries the types that did load, with null entries for
                    // the failures. Dropping the nulls lets a partly broken assembly be scanned as
                    // far as possible.
                    types = rtle.Types.Where(t => t != null).ToArray();
                }
                catch
                {
                    // Any other failure skips the whole plugin without a log line.
                    continue;
                }

                foreach (Type type in types)
                {
                    if (type == null || type.IsGenericTypeDefinition)
                    {
                        continue;
                    }
                    MethodInfo[] methods;
                    try
                    {
                        // DeclaredOnly keeps inherited methods out, so each method is analysed
                        // once, under the type that declares it.
                        methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                    }
                    catch
                    {
                        continue;
                    }
                    foreach (MethodInfo method in methods)
                    {
                        AnalyseMethod(type, method, findings);
                    }
                }

                // Plugins without any finding are left out of the report.
                if (findings.Count > 0)
                {
                    int score = findings.Sum(f => f.Severity);
                    results.Add((displayName, score, findings));
                }
            }

            if (results.Count == 0)
            {
                Logger.Log("[ZBPerfWatchdog] No risk pattern found in any loaded plugin.", ConsoleColor.Green);
                return;
            }

            // Highest total comes first. For example, a HIGH patch finding (3) plus a MEDIUM IO
            // finding (2) gives risk 5, printed in yellow.
            foreach ((string name, int score, List<Finding> findings) in results.OrderByDescending(e => e.Score))
            {
                // Scores of 6 and above print red, 3 to 5 yellow, and 1 to 2 gray.
                ConsoleColor color = score >= 6 ? ConsoleColor.Red : score >= 3 ? ConsoleColor.Yellow : ConsoleColor.Gray;
                Logger.Log($"[ZBPerfWatchdog] >> {name}  (risk {score})", color);
                // At most six findings are printed per plugin, highest severity first; the score
                // still counts all of them.
                foreach (Finding f in findings.OrderByDescending(f => f.Severity).Take(6))
                {
                    string tag = f.Severity == 3 ? "HIGH  " : f.Severity == 2 ? "MEDIUM" : "LOW   ";
                    Logger.Log($"[ZBPerfWatchdog]      [{tag}] {f.Text}", color);
                }
            }
            Logger.Log("========== [ZBPerfWatchdog] end of scan - HIGH risk = 'this is where the cost would be, if any' ==========", ConsoleColor.Magenta);
        }

        private static void AnalyseMethod(Type declaring, MethodInfo m, List<Finding> findings)
        {
            // Frame callbacks are recognised by name alone, whatever the declaring type.
            bool everyFrame = m.Name == "Update" || m.Name == "FixedUpdate" || m.Name == "LateUpdate";
            string patchTarget = GetHarmonyPatchTarget(declaring, m);
            bool isPatch = patchTarget != null;

            // The lookup ignores case, and the target carries only the simple type name, so any
            // patched type named PlayerLife matches "PlayerLife.doDamage" whatever its namespace.
            if (isPatch && HotNativeMethods.TryGetValue(patchTarget, out var hot))
            {
                findings.Add(new Finding { Severity = hot.Severity, Text = "Harmony-patches " + patchTarget + " -> " + hot.Why });
            }

            // Only frame callbacks and recognised patches get their IL read; every other method
            // stops here.
            if (!everyFrame && !isPatch)
            {
                return;
            }

            List<MethodBase> calls = GetCalledMethods(m);
            if (calls.Count == 0)
            {
                return;
            }
            // A method that is both a frame callback and a patch is labelled as running every
            // frame and gets the every-frame severities.
            string where = everyFrame ? declaring.Name + "." + m.Name + "() (runs every frame)" : declaring.Name + "." + m.Name + "() (patch)";

            foreach (MethodBase cm in calls)
            {
                string calledName = cm.Name;
                string calledType = cm.DeclaringType?.Name ?? "";

                // Only Sleep is tied to Thread; get_Result, Wait, GetResult and RunSynchronously
                // match on any declaring type. Each branch ends in continue, so one call adds at
                // most one finding.
                if ((calledType == "Thread" && calledName == "Sleep") || calledName == "get_Result" || calledName == "Wait" || calledName == "GetResult" || calledName == "RunSynchronously")
                {
                    findings.Add(new Finding { Severity = 3, Text = where + " calls " + calledType + "." + calledName + " - BLOCKS the main thread; the whole server freezes while it waits" });
                    continue;
                }
                if (calledType == "Provider" && calledName == "get_clients")
                {
                    // Reading Provider.clients in a frame callback rates 3, but inside a patch
                    // only 1.
                    findings.Add(new Finding { Severity = everyFrame ? 3 : 1, Text = where + " iterates Provider.clients - cost grows directly with player count" });
                    continue;
                }
                // StartsWith also matches longer names with these prefixes. File and Directory
                // match by simple type name, so any call on those types counts.
                if (calledType == "File" || calledType == "Directory" || calledName.StartsWith("ExecuteNonQuery") || calledName.StartsWith("ExecuteReader"))
                {
                    findings.Add(new Finding { Severity = everyFrame ? 3 : 2, Text = where + " does disk/DB IO (" + calledType + "." + calledName + ") on the hot path" });
                    continue;
                }
                // LINQ is flagged only in frame callbacks; Enumerable calls from patch methods add
                // nothing.
                if (everyFrame && calledType == "Enumerable")
                {
                    findings.Add(new Finding { Severity = 1, Text = where + " uses LINQ (" + calledName + ") every frame - creates GC garbage" });
                }
            }
        }

        /// <summary>
        /// "Type.Method" of the patched target when the method is a Harmony patch, otherwise null.
        /// Harmony attributes are read from the method itself and from its declaring type alike
        /// (the common "[HarmonyPatch(typeof(X), "Method")] static class Patcher" layout); without both a
        /// target type and a method name the result is null too.
        /// </summary>
        private static string GetHarmonyPatchTarget(Type declaring, MethodInfo m)
        {
            bool isPatch = false;
            string typeName = null;
            string methodName = null;
            // The method is read before its declaring type, so a target named on the method wins.
            // The ?? assignments below keep the first type and the first string seen across both.
            MemberInfo[] carriers = { m, declaring };
            foreach (MemberInfo carrier in carriers)
            {
                IList<CustomAttributeData> attrs;
                try
                {
                    attrs = CustomAttributeData.GetCustomAttributes(carrier);
                }
                catch
                {
                    continue;
                }
                foreach (CustomAttributeData cad in attrs)
                {
                    string attrName = cad.AttributeType.Name;
                    // Attributes are matched by simple class name, whichever assembly defines
                    // them.
                    if (attrName == "HarmonyPrefix" || attrName == "HarmonyPostfix" || attrName == "HarmonyFinalizer" || attrName == "HarmonyTranspiler")
                    {
                        isPatch = true;
                    }
                    if (attrName == "HarmonyPatch")
                    {
                        isPatch = true;
                        // Only constructor arguments are read. For example,
                        // [HarmonyPatch(typeof(PlayerLife), "doDamage")] yields "PlayerLife" and
                        // "doDamage", while arguments of other types are ignored.
                        foreach (CustomAttributeTypedArgument arg in cad.ConstructorArguments)
                        {
                            if (arg.ArgumentType == typeof(Type))
                            {
                                if (arg.Value is Type t)
                                {
                                    typeName = typeName ?? t.Name;
                                }
                            }
                            else if (arg.ArgumentType == typeof(string))
                            {
                                if (arg.Value is string s)
                                {
                                    methodName = methodName ?? s;
                                }
                            }
                        }
                    }
                }
            }
            if (!isPatch)
            {
                return null;
            }
            // Returning null here also makes AnalyseMethod treat the method as ordinary, so its
            // calls are scanned only if it is a frame callback.
            if (typeName == null || methodName == null)
            {
                return null;
            }
            return typeName + "." + methodName;
        }

        /// <summary>
        /// Lists the methods referenced by a method's IL. Any failing step yields the calls
        /// collected so far instead of throwing.
        /// </summary>
        private static List<MethodBase> GetCalledMethods(MethodInfo method)
        {
            var result = new List<MethodBase>();
            MethodBody body;
            try
            {
                body = method.GetMethodBody();
            }
            catch
            {
                return result;
            }
            if (body == null)
            {
                return result;
            }

            byte[] il;
            try
            {
                il = body.GetILAsByteArray();
            }
            catch
            {
                return result;
            }
            if (il == null || il.Length == 0)
            {
                return result;
            }

            Module module = method.Module;
            Type[] typeArgs = null;
            Type[] methodArgs = null;
            try
            {
                // These arguments give ResolveMethod the generic context for tokens that refer to
                // the declaring type's or the method's own type parameters. If reading them fails,
                // they stay null and only such tokens fail to resolve.
                if (method.DeclaringType != null && method.DeclaringType.IsGenericType)
                {
                    typeArgs = method.DeclaringType.GetGenericArguments();
                }
                if (method.IsGenericMethod)
                {
                    methodArgs = method.GetGenericArguments();
                }
            }
            catch
            {
            }

            // Used only to look up each instruction's operand type, and so its operand size.
            Dictionary<short, OpCode> opcodes = ZBPerfWatchdogPlugin.PublicOpcodeMap();
            int i = 0;
            while (i < il.Length)
            {
                short code;
                // Two-byte opcodes start with 0xFE, and the second byte is OR-ed in. For example,
                // FE 01 becomes 0xFE01, and the short cast gives the same negative value that
                // OpCode.Value holds for two-byte codes.
                if (il[i] == 0xfe && i + 1 < il.Length)
                {
                    code = (short)(0xfe00 | il[i + 1]);
                    i += 2;
                }
                else
                {
                    code = il[i];
                    i++;
                }
                if (!opcodes.TryGetValue(code, out OpCode op))
                {
                    // Without a known opcode the operand length is unknown and every later offset
                    // would be misread, so the walk stops here.
                    return result;
                }
                switch (op.OperandType)
                {
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                        i += 1;
                        break;
                    case OperandType.InlineVar:
                        i += 2;
                        break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        i += 8;
                        break;
                    // A switch operand is a 4-byte count followed by that many 4-byte targets. For
                    // example, a count of 3 skips 4 + 12 = 16 bytes.
                    case OperandType.InlineSwitch:
                        if (i + 4 > il.Length)
                        {
                            return result;
                        }
                        int count = BitConverter.ToInt32(il, i);
                        i += 4 + 4 * count;
                        break;
                    // This covers every instruction with a method token, such as call, callvirt,
                    // newobj and ldftn, so constructors and delegate targets appear as callees
                    // too.
                    case OperandType.InlineMethod:
                        if (i + 4 > il.Length)
                        {
                            return result;
                        }
                        int token = BitConverter.ToInt32(il, i);
                        i += 4;
                        try
                        {
                            // A token that fails to resolve is skipped, and the walk goes on.
                            MethodBase callee = module.ResolveMethod(token, typeArgs, methodArgs);
                            if (callee != null)
                            {
                                result.Add(callee);
                            }
                        }
                        catch
                        {
                        }
                        break;
                    case OperandType.InlineNone:
                        break;
                    // Every remaining operand type is 4 bytes wide: branch targets, field, type,
                    // string, signature and token operands, 32-bit integers and single-precision
                    // floats.
                    default:
                        i += 4;
                        break;
                }
            }
            return result;
        }
    }
}
