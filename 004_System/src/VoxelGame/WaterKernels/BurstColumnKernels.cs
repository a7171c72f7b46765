/*
 * Runs the column-water integrator's per-span and per-link loops as Burst code, reached through
 * cached function pointers. BurstColumnKernels answers each ColumnWater.IKernels call by pinning
 * the arrays that loop uses. It hands raw pointers and scalar settings to the matching ColumnLoops
 * entry, then copies results from stack locals back into its out and ref parameters. Each
 * ColumnLoops entry forwards to an invoker whose function pointer is compiled on first request and
 * kept in a static field. Move adds a managed step after its loop, folding held water into a
 * shared total and reporting changed spans back to ColumnWater.
 */
using System;
using System.Runtime.InteropServices;
using VoxelGame.Core.Simulation;
using Unity.Burst;

namespace VoxelGame.WaterKernels
{
    /// <summary>
    /// Implementation of the external kernel contract for the column-water integrator.
    /// Delegates to Burst-compiled methods; <see cref="Compiled"/> reports whether they
    /// run as Burst code. The span/link arrays are pinned and passed in place, not copied.
    /// </summary>
    sealed internal class BurstColumnKernels : ColumnWater.IKernels
    {
        /// <summary>
        /// Any nonzero result from IsCompiled counts as compiled.
        /// </summary>
        public static bool Compiled => ColumnLoops.IsCompiled() != 0;

        /// <summary>
        /// Pins spans, the wet buffer and every per-span array the loop reads or writes, then makes
        /// one ColumnLoops.Gather call; wet and wetCount go in as the loop's output buffer and its
        /// counter.
        /// </summary>
        unsafe void ColumnWater.IKernels.Gather(ColumnWater water, int[] spans, int count,
            int[] wet, out long poured, out long dried, out long soaked, out int wetCount)
        {
            // Out parameters are not fixed variables, so these stack locals serve as the pointer
            // targets and are copied out afterwards.
            long pouredU= 0, driedU= 0, soakedU= 0;
            int wetCountI= 0;

            // A fixed statement over a null or empty array yields a null pointer, so every array
            // here must already be allocated with room for the indices the loop reads.
            fixed (int* s = spans, fi = water.sFloor, ci = water.sCeil, w = wet)
            fixed (long* v = water.sV, src = water.sSource, net = water.sNet, dry = water.sDry,
                         cap = water.sCap, half = water.sHalf,
                         soakFast = water.sSoakFast, soakSlow = water.sSoakSlow, soakLeft = water.sSoakLeft)
            fixed (double* head = water.sHead, rise = water.sRise, seaHead = water.sSeaHead)
            fixed (byte* state = water.sState)
            {
                // Booleans cross the function-pointer boundary as 0 or 1 ints, matching
                // GatherKernel; DryDepth, DryAStep and Stiff are read from water once per call.
                ColumnLoops.Gather(s, count, v, src, net, dry, cap, half, head, rise, seaHead,
                                   fi, ci, state,
                                   water.DryDepth, water.DryAStep, water.Stiff,
                                   soakFast, soakSlow, soakLeft, water.SoaksIn ? 1 : 0,
                                   w, &pouredU, &driedU, &soakedU, &wetCountI);
            }
            // Assigned only after the pinned block ends, once the loop has finished writing the
            // locals.
            poured= pouredU; dried= driedU; soaked= soakedU; wetCount= wetCountI;
        }

        /// <summary>
        /// Flow takes an index range from..to into links rather than a count, and sumOut goes in as
        /// 0 or 1; friction arrives both as the _friction array and as the scalar _frictionPerCell.
        /// </summary>
        unsafe void ColumnWater.IKernels.Flow(ColumnWater water, int[] links, int from, int to, bool sumOut)
        {
            // The nested fixed statements share one body, so every pointer stays pinned for the
            // whole ColumnLoops.Flow call and is released right after it.
            fixed (int* list= links, la= water.lA, lb= water.lB, sill= water.lSill)
            fixed (double* head= water.sHead, rise= water.sRise, q= water.lQ, qp= water.lQp,
                         reach= water.lReach, qin= water.sQin, qout= water.sQout,
                         friction= water._friction)
            fixed (long* amt= water.lAmt, outs= water.sOut)
                {ColumnLoops.Flow(list, from, to, sumOut ? 1 : 0, la, lb, sill, head, rise, q, qp,
                                   reach, qin, qout, amt, outs,
                                   friction, water._frictionPerCell,
                                   water.MinFlowDepth, water.DepthCap, water.MinFrictionDepth,
                                   water.Theta, water.Damping, water.G, water.Dt, water.Manning);}
        }

        /// <summary>
        /// Passes a link count and turns the loop's int result into bool, with any nonzero value
        /// meaning true.
        /// </summary>
        unsafe bool ColumnWater.IKernels.ClosedScale(ColumnWater water, int[] links, int count)
        {
            fixed (int* list= links, la= water.lA, lb= water.lB)
            fixed (long* amt= water.lAmt, ins= water.sIn, outs= water.sOut, half= water.sHalf)
            fixed (double* q= water.lQ, head= water.sHead, headIn= water.sHeadIn)
            fixed (bool* noIn= water.sNoIn)
                {return ColumnLoops.ClosedScale(list, count, la, lb, amt, ins, outs, half,
                                                q, head, headIn, noIn) != 0;}
        }

        /// <summary>
        /// Uses the same link list and count as ClosedScale but also pins span ceilings, volumes
        /// and capacities, and passes Stiff as its only scalar setting.
        /// </summary>
        unsafe void ColumnWater.IKernels.ClosedRoom(ColumnWater water, int[] links, int count)
        {
            fixed (int* list= links, la= water.lA, lb= water.lB, ceil= water.sCeil)
            fixed (long* amt= water.lAmt, v= water.sV, ins= water.sIn, cap= water.sCap)
            fixed (double* q= water.lQ, headIn= water.sHeadIn)
                {ColumnLoops.ClosedRoom(list, count, la, lb, ceil, amt, v, ins, cap, q, headIn,
                                         water.Stiff);}
        }

        /// <summary>
        /// After the pointer loop, the sea totals, the held change and the touched span ids are
        /// applied, in that order, to the ref parameters, the shared HeldNet and
        /// ColumnWater.Touched.
        /// </summary>
        unsafe void ColumnWater.IKernels.Move(ColumnWater water, int[] links, int count, int window, bool scale,
            ref long toSea, ref long fromSea)
        {
            // Two slots per link, one for each end: count 3 gives 6 slots. End appends without a
            // bounds check, so the loop may record at most two spans per link, and the ids must be
            // drained before this method returns and the stack memory goes away.
            int* touched= stackalloc int[2 * count];
            int touchedCount= 0;
            // Locals stand in for the ref parameters while the loop writes through pointers; heldL
            // starts at zero so it collects only this call's held change.
            long toSeaL= toSea, fromSeaL= fromSea, heldL= 0;
            fixed (int* list= links, la= water.lA, lb= water.lB, accWindow= water.lAccWindow)
            fixed (long* amt= water.lAmt, v= water.sV, net= water.sNet, acc= water.lAmtAcc,
                         outs= water.sOut, half= water.sHalf, heldNet= water.sHeldNet)
            fixed (double* q= water.lQ, qin= water.sQin, qout= water.sQout)
            fixed (byte* state= water.sState)
            fixed (bool* heldSpan= water.sHeldSpan)
                {ColumnLoops.Move(list, count, window, scale ? 1 : 0, la, lb, accWindow, amt,
                                   v, net, acc, outs, half, heldNet, q, qin, qout, state,
                                   heldSpan, &toSeaL, &fromSeaL, &heldL, touched, &touchedCount);}
            // Since the locals started from the caller's values, End's additions extend running
            // totals instead of replacing them.
            toSea= toSeaL; fromSea= fromSeaL;
            // HeldNet is one total shared across calls, so it is raised atomically and left alone
            // when this call held nothing.
            if (heldL != 0) System.Threading.Interlocked.Add(ref water.HeldNet, heldL);
            // End appends a span each time it credits one, so a span reached through several links
            // can be passed to Touched more than once.
            for (int n= 0; n < touchedCount; n++) water.Touched(touched[n]);
        }

        /// <summary>
        /// Pins the per-span statistics arrays and the draw buffer, passes fresh and windowEnds as
        /// 0 or 1 and EpsPeak as peakMost, and returns true when the loop's result is nonzero.
        /// </summary>
        unsafe bool ColumnWater.IKernels.Stats(ColumnWater water, int[] spans, int count, bool fresh,
            bool windowEnds, long meanMost, int[] draw, out int drawCount)
        {
            int drawC= 0;
            bool stepped;
            fixed (int* s = spans, fi = water.sFloor, ci = water.sCeil, d = draw)
            fixed (long* v = water.sV, net = water.sNet, dry = water.sDry, cap = water.sCap,
                         acc = water.sAcc, dryAcc = water.sDryAcc, peak = water.sPeak,
                         outs = water.sOut, ins = water.sIn,
                         picLo = water.sPicLo, picHi = water.sPicHi)
            fixed (double* avg = water.sAvg)
            fixed (bool* avgSet = water.sAvgSet)
            fixed (byte* state = water.sState)
            {
                stepped = ColumnLoops.Stats(s, count, fresh ? 1 : 0, windowEnds ? 1 : 0,
                    meanMost, water.EpsPeak, water.Stiff, v, net, dry, cap, acc, dryAcc,
                    peak, outs, ins, avg, fi, ci, avgSet, state, picLo, picHi, d, &drawC) != 0;
            }
            drawCount= drawC;
            return stepped;
        }
    }

    /// <summary>
    /// The column-integrator loops, compiled with Burst and reached through
    /// lazily compiled function pointers.
    /// </summary>
    [BurstCompile]
    internal static partial class ColumnLoops
    {
        private const long Block= 1000000L;
        /// <summary>
        /// Bit of a span's state byte that End tests: when set, the amount goes to the sea totals
        /// and the span's volume and net stay unchanged.
        /// </summary>
        private const byte SeaBit= 1;
        private const double DampSpeed= 0.02;

        /// <summary>1 when the loops below run as Burst code, 0 otherwise.</summary>
        [BurstCompile(CompileSynchronously = true)]
        public static int IsCompiled() => IsCompiledInvoker.Invoke();

        /// <summary>
        /// BurstDiscard removes this call from Burst-compiled code, so the 0 is written only when
        /// the caller runs as managed code.
        /// </summary>
        [BurstDiscard]
        private static void NotCompiled(ref int compiled) => compiled = 0;

        // ====================================================================
        // Gather, for a span group.
        // ====================================================================
        [BurstCompile(FloatMode= FloatMode.Strict, FloatPrecision= FloatPrecision.Standard, CompileSynchronously= true)]
        public static unsafe void Gather(int* ids, int count, long* v, long* source, long* net, long* dry,
            long* cap, long* half, double* head, double* rise, double* seaHead, int* floor, int* ceil,
            byte* state, long dryDepth, long dryAStep, double stiff,
            long* soakFast, long* soakSlow, long* soakLeft, int soaksIn, int* wetIds,
            long* allPoured, long* allDried, long* allSoaked, int* wetCount)
        {
            // FloatMode.Strict with standard precision stops Burst from reordering or
            // approximating floating-point operations in this entry; arguments forward unchanged
            // in GatherKernel's order.
            GatherInvoker.Invoke(ids, count, v, source, net, dry, cap, half, head, rise, seaHead, floor, ceil,
                                               state, dryDepth, dryAStep, stiff, soakFast, soakSlow, soakLeft,
                                               soaksIn, wetIds, allPoured, allDried, allSoaked, wetCount);
        }

        // ====================================================================
        // Flow, for a horizontal link group.
        // ====================================================================
        [BurstCompile(FloatMode= FloatMode.Strict, FloatPrecision= FloatPrecision.Standard, CompileSynchronously= true)]
        public static unsafe void Flow(int* list, int from, int to, int sumOut, int* la, int* lb,
            int* sill, double* head, double* rise, double* q, double* qp, double* reach, double* qin,
            double* qout, long* amt, long* outs,
            double* friction7, double perCell, double minFlow, double depthCap, double minFriction,
            double theta, double damping, double g, double dt, double manning)
        {
            // Arguments must stay in FlowKernel's order; many are doubles, so a swap would still
            // compile and quietly bind values such as dt and manning to the wrong parameters.
            FlowInvoker.Invoke(list, from, to, sumOut, la, lb, sill, head, rise, q, qp, reach, qin, qout, amt, outs,
                                              friction7, perCell, minFlow, depthCap, minFriction,
                                              theta, damping, g, dt, manning);
        }

        // ====================================================================
        // ClosedScale, for the closed links.
        // ====================================================================
        [BurstCompile(FloatMode= FloatMode.Strict, FloatPrecision= FloatPrecision.Standard, CompileSynchronously= true)]
        public static unsafe int ClosedScale(int* list, int count, int* la, int* lb, long* amt, long* ins,
            long* outs, long* half, double* q, double* head, double* headIn, bool* noIn)
        {
            // Returns the kernel's int unchanged; the caller reads any nonzero value as true.
            return ClosedScaleInvoker.Invoke(list, count, la, lb, amt, ins, outs, half, q, head, headIn, noIn);
        }

        // ====================================================================
        // ClosedRoom, for the closed links.
        // ====================================================================
        [BurstCompile(FloatMode= FloatMode.Strict, FloatPrecision= FloatPrecision.Standard, CompileSynchronously= true)]
        public static unsafe void ClosedRoom(int* list, int count, int* la, int* lb, int* ceil, long* amt,
            long* v, long* ins, long* cap, double* q, double* headIn, double stiff)
        {
            // Forwards all twelve arguments in the order the ClosedRoomKernel delegate fixes.
            ClosedRoomInvoker.Invoke(list, count, la, lb, ceil, amt, v, ins, cap, q, headIn, stiff);
        }

        // ====================================================================
        // Move, for a link group and its spans of one window.
        // ====================================================================
        [BurstCompile(FloatMode= FloatMode.Strict, FloatPrecision= FloatPrecision.Standard, CompileSynchronously= true)]
        public static unsafe void Move(int* list, int count, int window, int scale, int* la, int* lb,
            int* accWindow, long* amt, long* v, long* net, long* acc, long* outs,
            long* half, long* heldNet, double* q, double* qin, double* qout, byte* state,
            bool* heldSpan,
            long* toSea, long* fromSea, long* held, int* touched, int* touchedCount)
        {
            // Forwards Move's arguments, including the touched buffer and counter that the managed
            // caller drains afterwards.
            MoveInvoker.Invoke(list, count, window, scale, la, lb, accWindow, amt, v, net, acc, outs,
                                              half, heldNet, q, qin, qout, state, heldSpan,
                                              toSea, fromSea, held, touched, touchedCount);
        }

        /// <summary>
        /// Credits amount to span s: a sea span routes it to the sea totals and, if held, to the
        /// held tallies, while any other span adds it to volume and net and is recorded as touched
        /// when its state byte is nonzero.
        /// </summary>
        private static unsafe void End(int s, long amount, long* v, long* net,
            long* heldNet, byte* state, bool* heldSpan, long* toSea, long* fromSea,
            long* held, int* touched, int* touchedCount)
        {
            // The state byte is read once, so the sea test and the touched test see the same
            // value.
            byte st= state[s];
            if ((st & SeaBit) != 0)
            {
                // Positive amounts add to toSea; others are subtracted from fromSea, so fromSea
                // grows by their magnitude: amount -50 raises fromSea by 50, and amount 0 changes
                // neither.
                if (amount > 0L) *toSea += amount; else *fromSea -= amount;
                // Held sea spans keep the signed amount both in their own heldNet and in the
                // call-wide held total that Move later adds to ColumnWater.HeldNet.
                if (heldSpan[s])
                {
                    heldNet[s] += amount;
                    *held += amount;
                }
                // Sea spans never change v or net here; their water is counted only through the
                // sea and held totals.
                return;
            }
            v[s] += amount;
            net[s] += amount;
            // Reached only with SeaBit clear, so a nonzero byte means another state bit is set;
            // the counter advances with no bounds check, relying on the buffer size the caller
            // chose.
            if (st != 0) touched[(*touchedCount)++]= s;
        }

        // ====================================================================
        // Stats for a span group in one frame.
        // ====================================================================
        [BurstCompile(FloatMode= FloatMode.Strict, FloatPrecision= FloatPrecision.Standard, CompileSynchronously= true)]
        public static unsafe int Stats(int* ids, int count, int fresh, int windowEnds, long meanMost,
            long peakMost, double stiff, long* v, long* net, long* dry, long* cap,
            long* acc, long* dryAcc,
            long* peak, long* outs, long* ins, double* avg, int* floor, int* ceil,
            bool* avgSet, byte* state, long* picLo, long* picHi, int* draw, int* drawCount)
        {
            // peakMost carries the caller's EpsPeak setting; the int result becomes the caller's
            // stepped flag.
            return StatsInvoker.Invoke(ids, count, fresh, windowEnds, meanMost, peakMost, stiff,
                                           v, net, dry, cap, acc, dryAcc, peak, outs, ins, avg, floor, ceil,
                                           avgSet, state, picLo, picHi, draw, drawCount);
        }

        internal static partial class IsCompiledInvoker
        {
            /// <summary>
            /// Cached function pointer for the IsCompiled kernel; IntPtr.Zero until first
            /// requested.
            /// </summary>
            private static IntPtr Pointer;

            /// <summary>
            /// Zeroing the cache makes the next request compile the kernel again.
            /// </summary>
            private static void ClearFunctionPointer()
            {
                Pointer = IntPtr.Zero;
            }

            /// <summary>
            /// BurstDiscard strips this body from Burst-compiled callers, so the pointer stays
            /// IntPtr.Zero there; in managed code it compiles IsCompiledManaged once through
            /// BurstCompiler.CompileFunctionPointer and then returns the cached value.
            /// </summary>
            [BurstDiscard]
            private static void GetFunctionPointerDiscard(ref IntPtr pointer)
            {
                if (Pointer == IntPtr.Zero)
                    Pointer = BurstCompiler.CompileFunctionPointer<IsCompiledKernel>(new IsCompiledKernel(IsCompiledManaged)).Value;
                pointer = Pointer;
            }

            /// <summary>
            /// Starts from IntPtr.Zero so the result is still defined when the discarded call does
            /// nothing.
            /// </summary>
            private static IntPtr GetFunctionPointer()
            {
                IntPtr pointer = IntPtr.Zero;
                GetFunctionPointerDiscard(ref pointer);
                return pointer;
            }
        }

        internal static partial class GatherInvoker
        {
            /// <summary>
            /// The same lazy cache, here holding the Gather kernel's pointer.
            /// </summary>
            private static IntPtr Pointer;

            private static void ClearFunctionPointer()
            {
                Pointer = IntPtr.Zero;
            }

            [BurstDiscard]
            private static unsafe void GetFunctionPointerDiscard(ref IntPtr pointer)
            {
                // Only a zero cache triggers compilation, so after the first managed request this
                // is just a field read.
                if (Pointer == IntPtr.Zero)
                    Pointer = BurstCompiler.CompileFunctionPointer<GatherKernel>(new GatherKernel(GatherManaged)).Value;
                pointer = Pointer;
            }

            private static IntPtr GetFunctionPointer()
            {
                IntPtr pointer = IntPtr.Zero;
                GetFunctionPointerDiscard(ref pointer);
                return pointer;
            }
        }

        internal static partial class FlowInvoker
        {
            /// <summary>
            /// Cache for the Flow kernel's pointer, filled on the first managed request.
            /// </summary>
            private static IntPtr Pointer;

            private static void ClearFunctionPointer()
            {
                Pointer = IntPtr.Zero;
            }

            [BurstDiscard]
            private static unsafe void GetFunctionPointerDiscard(ref IntPtr pointer)
            {
                if (Pointer == IntPtr.Zero)
                    Pointer = BurstCompiler.CompileFunctionPointer<FlowKernel>(new FlowKernel(FlowManaged)).Value;
                pointer = Pointer;
            }

            private static IntPtr GetFunctionPointer()
            {
                IntPtr pointer = IntPtr.Zero;
                GetFunctionPointerDiscard(ref pointer);
                return pointer;
            }
        }

        internal static partial class ClosedScaleInvoker
        {
            /// <summary>
            /// ClosedScale's cached pointer; zero means not yet compiled or cleared.
            /// </summary>
            private static IntPtr Pointer;

            private static void ClearFunctionPointer()
            {
                Pointer = IntPtr.Zero;
            }

            [BurstDiscard]
            private static unsafe void GetFunctionPointerDiscard(ref IntPtr pointer)
            {
                if (Pointer == IntPtr.Zero)
                    Pointer = BurstCompiler.CompileFunctionPointer<ClosedScaleKernel>(new ClosedScaleKernel(ClosedScaleManaged)).Value;
                pointer = Pointer;
            }

            private static IntPtr GetFunctionPointer()
            {
                IntPtr pointer = IntPtr.Zero;
                GetFunctionPointerDiscard(ref pointer);
                return pointer;
            }
        }

        internal static partial class ClosedRoomInvoker
        {
            private static IntPtr Pointer;

            private static void ClearFunctionPointer()
            {
                Pointer = IntPtr.Zero;
            }

            [BurstDiscard]
            private static unsafe void GetFunctionPointerDiscard(ref IntPtr pointer)
            {
                if (Pointer == IntPtr.Zero)
                    Pointer = BurstCompiler.CompileFunctionPointer<ClosedRoomKernel>(new ClosedRoomKernel(ClosedRoomManaged)).Value;
                pointer = Pointer;
            }

            private static IntPtr GetFunctionPointer()
            {
                IntPtr pointer = IntPtr.Zero;
                GetFunctionPointerDiscard(ref pointer);
                return pointer;
            }
        }

        internal static partial class MoveInvoker
        {
            private static IntPtr Pointer;

            private static void ClearFunctionPointer()
            {
                Pointer = IntPtr.Zero;
            }

            [BurstDiscard]
            private static unsafe void GetFunctionPointerDiscard(ref IntPtr pointer)
            {
                if (Pointer == IntPtr.Zero)
                    Pointer = BurstCompiler.CompileFunctionPointer<MoveKernel>(new MoveKernel(MoveManaged)).Value;
                pointer = Pointer;
            }

            private static IntPtr GetFunctionPointer()
            {
                IntPtr pointer = IntPtr.Zero;
                GetFunctionPointerDiscard(ref pointer);
                return pointer;
            }
        }

        internal static partial class StatsInvoker
        {
            private static IntPtr Pointer;

            private static void ClearFunctionPointer()
            {
                Pointer = IntPtr.Zero;
            }

            [BurstDiscard]
            private static unsafe void GetFunctionPointerDiscard(ref IntPtr pointer)
            {
                if (Pointer == IntPtr.Zero)
                    Pointer = BurstCompiler.CompileFunctionPointer<StatsKernel>(new StatsKernel(StatsManaged)).Value;
                pointer = Pointer;
            }

            /// <summary>
            /// Returns IntPtr.Zero when called from Burst code, because the call that fills it is
            /// discarded there.
            /// </summary>
            private static IntPtr GetFunctionPointer()
            {
                IntPtr pointer = IntPtr.Zero;
                GetFunctionPointerDiscard(ref pointer);
                return pointer;
            }
        }

        /// <summary>
        /// Each delegate below fixes one kernel's native cdecl signature for
        /// CompileFunctionPointer; its parameter list must match the ColumnLoops entry of the same
        /// name exactly, in order and type.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal unsafe delegate void ClosedRoomKernel(int* list, int count, int* la, int* lb, int* ceil, long* amt,
            long* v, long* ins, long* cap, double* q, double* headIn, double stiff);

        /// <summary>
        /// Returns int rather than bool; BurstColumnKernels converts it with != 0.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal unsafe delegate int ClosedScaleKernel(int* list, int count, int* la, int* lb, long* amt, long* ins,
            long* outs, long* half, double* q, double* head, double* headIn, bool* noIn);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal unsafe delegate void FlowKernel(int* list, int from, int to, int sumOut, int* la, int* lb,
            int* sill, double* head, double* rise, double* q, double* qp, double* reach, double* qin,
            double* qout, long* amt, long* outs,
            double* friction7, double perCell, double minFlow, double depthCap, double minFriction,
            double theta, double damping, double g, double dt, double manning);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal unsafe delegate void GatherKernel(int* ids, int count, long* v, long* source, long* net, long* dry,
            long* cap, long* half, double* head, double* rise, double* seaHead, int* floor, int* ceil,
            byte* state, long dryDepth, long dryAStep, double stiff,
            long* soakFast, long* soakSlow, long* soakLeft, int soaksIn, int* wetIds,
            long* allPoured, long* allDried, long* allSoaked, int* wetCount);

        /// <summary>
        /// Takes no arguments and returns the 1-or-0 flag read by BurstColumnKernels.Compiled.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int IsCompiledKernel();

        /// <summary>
        /// touched and touchedCount point at Move's stack buffer and its local counter.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal unsafe delegate void MoveKernel(int* list, int count, int window, int scale, int* la, int* lb,
            int* accWindow, long* amt, long* v, long* net, long* acc, long* outs,
            long* half, long* heldNet, double* q, double* qin, double* qout, byte* state,
            bool* heldSpan,
            long* toSea, long* fromSea, long* held, int* touched, int* touchedCount);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal unsafe delegate int StatsKernel(int* ids, int count, int fresh, int windowEnds, long meanMost,
            long peakMost, double stiff, long* v, long* net, long* dry, long* cap,
            long* acc, long* dryAcc,
            long* peak, long* outs, long* ins, double* avg, int* floor, int* ceil,
            bool* avgSet, byte* state, long* picLo, long* picHi, int* draw, int* drawCount);
    }

    public static class WaterKernelsHost
    {
        /// <summary>
        /// Returns false and changes nothing for a null simulation; otherwise installs a new
        /// BurstColumnKernels in place of whatever kernels the model held and returns true.
        /// </summary>
        public static bool AttachTo(GameSimulation simulation)
        {
            if (simulation is null)
            {
                return false;
            }
            // Only simulation is checked for null; its ColumnWater and Model must already exist.
            simulation.ColumnWater.Model.Kernels = new BurstColumnKernels();
            return true;
        }
    }
}
