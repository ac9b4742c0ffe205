using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;

namespace ZBPerfWatchdog
{
    /// <summary>
    /// The per-plugin timing mechanism, split out of the plugin so the plugin file stays readable.
    /// Timer methods are runtime-assembled: one prefix/postfix pair per owner, passing the start
    /// timestamp through `long __state`. The postfix adds the elapsed ticks into the owner's slot and
    /// the main thread drains the slots once per window with Exchange. A patch coming and going between
    /// drains can reset a slot, which costs that overlap only; the counters are best-effort by design.
    /// </summary>
    public static class SlotTimers
    {
        /// <summary>
        /// Tick counters, one per slot; slotTypes[i] is the owner accounted in slot i.
        /// </summary>
        private static long[] ticks = new long[256];

        /// <summary>
        /// slotTypes[i] owns slot i. It is only appended to, except by Reset.
        /// </summary>
        private static readonly List<Type> slotTypes = new List<Type>();

        private static int mainThreadId;

        /// <summary>
        /// Numbers the dynamic timer assemblies so each one gets a unique name.
        /// </summary>
        private static int assemblyCounter;

        public static void Initialize()
        {
            // Must be called on the main thread; Add drops every call from a different thread id.
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Adds the ticks elapsed since `start` to the slot. Calls off the main thread are ignored.
        /// </summary>
        public static void Add(int slot, long start)
        {
            if (Thread.CurrentThread.ManagedThreadId != mainThreadId)
            {
                return;
            }
            // The array reference is read once, so the bounds check and the add use the same array
            // even if CreateTimers swaps it.
            long[] arr = ticks;
            // The uint cast rejects negative slots and slots past the end in one comparison.
            if ((uint)slot < (uint)arr.Length)
            {
                Interlocked.Add(ref arr[slot], Stopwatch.GetTimestamp() - start);
            }
        }

        /// <summary>
        /// Prefix/postfix pairs accounting into their "owner" type's slot, one per owner,
        /// or null if emitting them fails.
        /// </summary>
        public static (MethodInfo Prefix, MethodInfo Postfix)[] CreateTimers(IList<Type> owners)
        {
            // New owners get slots after the existing ones. With 10 existing and 3 new, the new
            // slots are 10–12.
            int baseSlot = slotTypes.Count;
            int needed = baseSlot + owners.Count;
            if (needed > ticks.Length)
            {
                // Grows to at least double. A need of 300 with 256 slots gives 512, and the copy
                // keeps existing counts.
                long[] grown = new long[Math.Max(needed, ticks.Length * 2)];
                Array.Copy(ticks, grown, ticks.Length);
                ticks = grown;
            }
            try
            {
                // Each call builds a new run-only dynamic assembly; the counter keeps the names
                // unique.
                var name = new AssemblyName("ZBPerfWatchdog.Timers" + Interlocked.Increment(ref assemblyCounter));
                ModuleBuilder module = AppDomain.CurrentDomain
                    .DefineDynamicAssembly(name, AssemblyBuilderAccess.Run)
                    .DefineDynamicModule(name.Name);
                var result = new (MethodInfo, MethodInfo)[owners.Count];
                for (int o = 0; o < owners.Count; o++)
                {
                    int slot = baseSlot + o;
                    TypeBuilder timerType = module.DefineType("T" + slot, TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);

                    // Harmony hands a prefix's out __state to the postfix's __state of the same
                    // patch. The prefix stores the start timestamp through that ref.
                    MethodBuilder prefix = timerType.DefineMethod("Prefix", MethodAttributes.Public | MethodAttributes.Static, typeof(void), new[] { typeof(long).MakeByRefType() });
                    prefix.DefineParameter(1, ParameterAttributes.Out, "__state");
                    ILGenerator prefixIL = prefix.GetILGenerator();
                    prefixIL.Emit(OpCodes.Ldarg_0);
                    prefixIL.Emit(OpCodes.Call, TimestampMethod);
                    prefixIL.Emit(OpCodes.Stind_I8);
                    prefixIL.Emit(OpCodes.Ret);

                    MethodBuilder postfix = timerType.DefineMethod("Postfix", MethodAttributes.Public | MethodAttributes.Static, typeof(void), new[] { typeof(long) });
                    postfix.DefineParameter(1, ParameterAttributes.None, "__state");
                    ILGenerator postfixIL = postfix.GetILGenerator();
                    // The slot number is baked into the IL as a constant, so each owner's postfix
                    // always adds into its own slot.
                    postfixIL.Emit(OpCodes.Ldc_I4, slot);
                    postfixIL.Emit(OpCodes.Ldarg_0);
                    postfixIL.Emit(OpCodes.Call, AddMethod);
                    postfixIL.Emit(OpCodes.Ret);

                    Type built = timerType.CreateType();
                    result[o] = (built.GetMethod("Prefix"), built.GetMethod("Postfix"));
                }
                // slotTypes grows only after every type is built. On failure it is unchanged,
                // though ticks may already have grown.
                slotTypes.AddRange(owners);
                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Folds accumulated slot ticks into the window totals and clears them.
        /// </summary>
        public static void DrainInto(Dictionary<Type, double> into, double msPerTick)
        {
            long[] arr = ticks;
            int count = Math.Min(slotTypes.Count, arr.Length);
            for (int slot = 0; slot < count; slot++)
            {
                // Exchange reads and zeroes in one step, so ticks added during the drain go to the
                // next window.
                long t = Interlocked.Exchange(ref arr[slot], 0L);
                if (t != 0)
                {
                    Type owner = slotTypes[slot];
                    into.TryGetValue(owner, out double prev);
                    // For example, 20,000 ticks at 0.0001 ms per tick adds 2 ms. Slots with the
                    // same owner sum into one entry.
                    into[owner] = prev + t * msPerTick;
                }
            }
        }

        /// <summary>
        /// Reads accumulated slot ticks into the window totals without clearing them.
        /// </summary>
        public static void PeekInto(Dictionary<Type, double> into, double msPerTick)
        {
            long[] arr = ticks;
            int count = Math.Min(slotTypes.Count, arr.Length);
            for (int slot = 0; slot < count; slot++)
            {
                // Interlocked.Read keeps the 64-bit read whole on a 32-bit runtime.
                long t = Interlocked.Read(ref arr[slot]);
                if (t != 0)
                {
                    Type owner = slotTypes[slot];
                    into.TryGetValue(owner, out double prev);
                    into[owner] = prev + t * msPerTick;
                }
            }
        }

        /// <summary>
        /// Forgets every slot and starts over with a fresh, zeroed counter array.
        /// </summary>
        public static void Reset()
        {
            slotTypes.Clear();
            // Slot numbering restarts at 0 for the next CreateTimers call.
            ticks = new long[256];
        }

        private static readonly MethodInfo TimestampMethod = typeof(Stopwatch).GetMethod("GetTimestamp", BindingFlags.Public | BindingFlags.Static);
        private static readonly MethodInfo AddMethod = typeof(SlotTimers).GetMethod("Add", BindingFlags.Public | BindingFlags.Static);
    }
}
