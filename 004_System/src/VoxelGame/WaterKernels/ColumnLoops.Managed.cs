/*
 * Runs one water step's loops over pinned arrays, where spans are indexed by id and links by link
 * index, with each invoker calling its kernel through a function pointer when one is handed out
 * and otherwise the managed body. Gather applies sources, drying and soaking to each span and
 * derives head, rise and half from the new level. Flow turns head differences and the previous
 * flow into a signed amount per link and sums each giver's outflow in outs. ClosedScale and Move
 * hold each giver to half its level against outs, ClosedScale fills ins and headIn for ClosedRoom
 * to scale by the taker's room, Move applies the amounts, and Stats zeroes outs and ins again
 * while tracking each span's change.
 */
using System;
using VoxelGame.Core.Simulation;

namespace VoxelGame.WaterKernels
{
    /// <summary>
    /// The kernel bodies behind the function pointers, and each invoker's call through its
    /// pointer. The loops are the integrator's own managed ones (GatherSpans, FlowRange,
    /// ClosedScale, ClosedRoom, FastMove and StatsSpans), written over the pinned arrays.
    /// </summary>
    internal static partial class ColumnLoops
    {
        private static int IsCompiledManaged()
        {
            // Stays 1 only when the NotCompiled call has been stripped.
            int compiled = 1;
            // The local is passed by ref, so the result is whatever value NotCompiled leaves in
            // it.
            NotCompiled(ref compiled);
            return compiled;
        }

        /// <summary>
        /// For each span in ids, water is added or taken in a fixed order: the source, or else
        /// drying, then soaking. The level that is left then sets half, head and rise, which the
        /// later kernels read, and the four totals go out through the pointers at the end.
        /// </summary>
        private static unsafe void GatherManaged(int* ids, int count, long* v, long* source, long* net, long* dry,
            long* cap, long* half, double* head, double* rise, double* seaHead, int* floor, int* ceil,
            byte* state, long dryDepth, long dryAStep, double stiff,
            long* soakFast, long* soakSlow, long* soakLeft, int soaksIn, int* wetIds,
            long* allPoured, long* allDried, long* allSoaked, int* wetCount)
        {
            long poured = 0, dried = 0, soaked = 0, unit = 125000;
            int wetLevels = 0;
            for (int i = 0; i < count; i++)
            {
                int s = ids[i];
                long level = v[s];
                long src = source[s];
                bool sea = (state[s] & SeaBit) != 0;
                // net starts at the source and each drain below lowers it, so it ends as the
                // span's change for this step; dry holds only the drying part.
                net[s] = src;
                dry[s] = 0;
                // A span with a nonzero source never dries in the same step, because drying is the
                // else branch.
                if (src != 0)
                {
                    level += src; v[s] = level;
                    poured += src;
                }
                else if (level > 0 && level < dryDepth && !sea)
                {
                    // Drying takes at most dryAStep and never more than is there. Example:
                    // dryAStep 30 takes 30 from a level of 50, leaving 20, and a level of 20 is
                    // emptied to 0.
                    long drink = level < dryAStep ? level : dryAStep;
                    level -= drink; v[s] = level; net[s] -= drink;
                    dry[s] = drink;
                    dried += drink;
                }
                // Soaking runs on the level left after the source or drying, and skips empty spans
                // and the sea.
                if (soaksIn != 0 && level > 0 && !sea)
                {
                    long left = soakLeft[s];
                    // While soakLeft is above zero the fast rate applies and its take is counted
                    // off soakLeft; once soakLeft reaches zero the slow rate applies.
                    long soak = left > 0 ? soakFast[s] : soakSlow[s];
                    if (soak > 0)
                    {
                        // The take is clamped to the level, so soaking never drives it below zero.
                        long take = level < soak ? level : soak;
                        level -= take; v[s] = level; net[s] -= take;
                        soaked += take;
                        if (left > 0)
                        {
                            long next = left > take ? left - take : 0;
                            soakLeft[s] = next;
                            // A span is recorded when left and next, each rounded to the nearest
                            // multiple of unit, differ. Example: 190000 to 180000 gives
                            // (190000+62500)/125000 = 2 and then 1, so it is recorded, while
                            // 130000 to 120000 gives 1 both times. Each span adds at most one
                            // entry, so wetIds needs room for count.
                            if ((left + unit / 2) / unit != (next + unit / 2) / unit) wetIds[wetLevels++] = s;
                        }
                    }
                }
                // half caps what a span may give out in one step; ClosedScale and Move scale a
                // giver's links down to it.
                half[s] = level / 2;
                if (sea)
                {
                    // A sea span takes its head from seaHead and gets rise 0, which Flow reads as
                    // a level that no flow changes.
                    head[s] = seaHead[s];
                    rise[s] = 0;
                }
                else
                {
                    long c = cap[s];
                    // Up to cap the head is floor plus the level in blocks; past cap the water
                    // presses against ceil and each extra unit lifts the head stiff times as much.
                    // rise is the head gained per block of water: 1 in open water and stiff once
                    // full, with level exactly equal to cap already counted as stiff.
                    head[s] = level <= c ? floor[s] + (double)level / Block : ceil[s] + stiff * (level - c) / Block;
                    rise[s] = level < c ? 1 : stiff;
                }
            }
            *allPoured = poured; *allDried = dried; *allSoaked = soaked; *wetCount = wetLevels;
        }

        /// <summary>
        /// For each link in list from index from up to to, the flow from la to lb is built from the
        /// previous flow qp and the head difference, then limited and turned into amt, a whole-unit
        /// amount that is positive from la to lb.
        /// </summary>
        private static unsafe void FlowManaged(int* list, int from, int to, int sumOut, int* la, int* lb,
            int* sill, double* head, double* rise, double* q, double* qp, double* reach, double* qin,
            double* qout, long* amt, long* outs,
            double* friction7, double perCell, double minFlow, double depthCap, double minFriction,
            double theta, double damping, double g, double dt, double manning)
        {
            double hold = (1 - theta) * 0.5, rough = g * dt * manning * manning, keepUnder = 1 - damping, wornOff = (1 - damping) * DampSpeed;
            double flat = friction7[0], deepest = friction7[ColumnWater.FrictionCells];
            for (int n = from; n < to; n++)
            {
                int link = list[n];
                int sa = la[link];
                int sb = lb[link];
                double ha = head[sa];
                double hb = head[sb];
                double riseA = rise[sa];
                double riseB = rise[sb];
                // Level heads with no previous flow move nothing. amt is cleared because the later
                // kernels skip links whose amt is zero.
                if (ha == hb && qp[link] == 0) { q[link] = 0; amt[link] = 0; continue; }
                int linkSill = sill[link];
                // tip is the depth over the sill on the higher side, capped by reach. A tip below
                // minFlow moves nothing, and neither does a link with both ends at rise 0.
                double tip = (ha > hb ? ha : hb) - linkSill;
                double open = reach[link];
                if (open < tip) tip = open;
                if (tip < minFlow || riseA == 0 && riseB == 0) { q[link] = 0; amt[link] = 0; continue; }
                double depth, press;
                // press is friction looked up by depth. It is the first entry up to minFriction
                // and the last at depthCap, and between those it interpolates linearly over
                // entries perCell apart. Example: perCell 10 and a tip 0.35 over minFriction give
                // x 3.5, halfway between friction7[3] and friction7[4].
                if (tip >= depthCap) { depth = depthCap; press = deepest; }
                else
                {
                    depth = tip;
                    if (tip <= minFriction) press = flat;
                    else
                    {
                        double x = (tip - minFriction) * perCell; int i = (int)x;
                        press = friction7[i] + (friction7[i + 1] - friction7[i]) * (x - i);
                    }
                }
                double session = qp[link];
                double mag = session < 0 ? -session : session;
                // canFrom is the giver's inflow over its outflow and canTo the taker's outflow
                // over its inflow, read from qin and qout. Each is used only when that sum covers
                // this link's flow, else it is 1, and each is capped at 2.
                int fromIdx = session > 0 ? sa : sb, toIdx = session > 0 ? sb : sa;
                double so = qout[fromIdx], si = qin[toIdx];
                double canFrom = so >= mag && so > 0 ? qin[fromIdx] / so : 1;
                double canTo = si >= mag && si > 0 ? qout[toIdx] / si : 1;
                if (canFrom > 2) canFrom = 2;
                if (canTo > 2) canTo = 2;
                // With both ratios at 1 the previous flow carries over whole, since theta + (1 -
                // theta) is 1. The second term pushes flow toward the lower head, positive when ha
                // > hb.
                double cont = session * (theta + hold * (canFrom + canTo)) - g * depth * dt * (hb - ha);
                // The divisor grows with the size of the previous flow, so faster flows meet more
                // friction, and less of it where press is larger.
                double wash = 1 + rough * mag / press;
                double settled;
                // With either end full (rise > 1) the flow is simply scaled by damping. Otherwise
                // keepUnder times the flow is taken away, but never more than wornOff·depth in
                // size, so small flows lose all of it and larger ones only the capped amount.
                if (riseA > 1 || riseB > 1) settled = damping * cont / wash;
                else { settled = cont / wash; double brake = wornOff * depth, left = keepUnder * settled; settled -= left > brake ? brake : left < -brake ? -brake : left; }
                if (settled < 1e-9 && settled > -1e-9) { q[link] = 0; amt[link] = 0; continue; }
                bool forward = settled > 0;
                double speed = forward ? settled : -settled;
                // Speed is held to the critical flow depth·√(g·depth). Comparing squares first
                // means the root is taken only for links near that limit.
                if (speed * speed >= 0.999999 * g * depth * depth * depth)
                {
                    double critical = depth * Math.Sqrt(g * depth);
                    if (speed > critical) speed = critical;
                }
                int fromSpan = forward ? sa : sb;
                double upper = forward ? ha : hb;
                double lower = forward ? hb : ha;
                // The giving side's head must stand more than 1e-6 above the sill for anything to
                // move.
                if (upper <= linkSill + 1e-6) { q[link] = 0; amt[link] = 0; continue; }
                double riseFrom = forward ? riseA : riseB;
                double riseTo = forward ? riseB : riseA;
                double give = speed * dt;
                bool drowned = lower > linkSill;
                // In the cases this test picks, give is capped at half the head drop over the
                // rises involved, so the move can at most bring the heads level. Example: both
                // rises 1, drowned, drop 0.4: the limit is 0.2/2 = 0.1, lowering the giver by 0.1
                // and raising the taker by 0.1 until both meet.
                if (riseFrom == 0 ? drowned && riseTo > 1 : riseFrom > 1 || !drowned || riseTo > 1)
                {
                    double drop = upper - (drowned ? lower : linkSill);
                    if (!(drop > 0)) drop = 0;
                    double limit = 0.5 * drop / (riseFrom == 0 ? riseTo : riseFrom + (drowned ? riseTo : 0));
                    if (limit < give) give = limit;
                }
                double signed = forward ? give : -give;
                q[link] = signed / dt;
                // The cast truncates toward zero, so amt never exceeds the flow. When sumOut is
                // set, its size is added to the giver's outs, except for a giver at rise 0.
                long amount = (long)(signed * Block);
                amt[link] = amount;
                if (sumOut != 0 && riseFrom != 0) outs[fromSpan] += amount < 0 ? -amount : amount;
            }
        }

        /// <summary>
        /// A giver whose outs exceeds half has each of its links scaled by half/outs, and q with
        /// them; for example, half 400, outs 1000 and amount 300 give 120. Because outs is not
        /// lowered, every link of that giver gets the same ratio. Takers not marked in noIn then
        /// gather ins and the highest giving head in headIn, and the result is 1 when any taker got
        /// inflow.
        /// </summary>
        private static unsafe int ClosedScaleManaged(int* list, int count, int* la, int* lb, long* amt, long* ins,
            long* outs, long* half, double* q, double* head, double* headIn, bool* noIn)
        {
            int any = 0;
            for (int i = 0; i < count; i++)
            {
                int link = list[i];
                long amount = amt[link];
                if (amount == 0) continue;
                int giver = amount > 0 ? la[link] : lb[link];
                int taker = amount > 0 ? lb[link] : la[link];
                long given = outs[giver], most = half[giver];
                if (given > most)
                {
                    long scaled = (long)(amount * ((double)most / given));
                    q[link] *= (double)scaled / amount;
                    amt[link] = scaled;
                    if (scaled == 0) continue;
                    amount = scaled;
                }
                if (noIn[taker]) continue;
                // The first inflow to a taker in this pass resets headIn, which depends on ins
                // starting at zero, as Stats leaves it.
                if (ins[taker] == 0) headIn[taker] = double.NegativeInfinity;
                ins[taker] += amount < 0 ? -amount : amount;
                double h = head[giver];
                if (h > headIn[taker]) headIn[taker] = h;
                any = 1;
            }
            return any;
        }

        /// <summary>
        /// Each taker's room is cap minus its level, plus what the highest giving head above ceil
        /// can press in (above·Block/stiff). When ins exceeds room, each link into that taker is
        /// scaled by room/ins. Example: cap 1000, level 900, head not above ceil and ins 400 give
        /// every incoming link a quarter. ins is not updated, so all of them share that ratio.
        /// </summary>
        private static unsafe void ClosedRoomManaged(int* list, int count, int* la, int* lb, int* ceil, long* amt,
            long* v, long* ins, long* cap, double* q, double* headIn, double stiff)
        {
            for (int i = 0; i < count; i++)
            {
                int link = list[i];
                long amount = amt[link];
                if (amount == 0) continue;
                int taker = amount > 0 ? lb[link] : la[link];
                long incoming = ins[taker];
                if (incoming == 0) continue;
                double above = headIn[taker] - ceil[taker];
                long over = (long)((above > 0 ? above : 0) * Block / stiff);
                long room = cap[taker] + over - v[taker];
                if (room < 0) room = 0;
                if (incoming > room)
                {
                    long scaled = (long)(amount * ((double)room / incoming));
                    q[link] *= (double)scaled / amount;
                    amt[link] = scaled;
                }
            }
        }

        private static unsafe void MoveManaged(int* list, int count, int window, int scale, int* la, int* lb,
            int* accWindow, long* amt, long* v, long* net, long* acc, long* outs,
            long* half, long* heldNet, double* q, double* qin, double* qout, byte* state,
            bool* heldSpan,
            long* toSea, long* fromSea, long* held, int* touched, int* touchedCount)
        {
            for (int i = 0; i < count; i++)
            {
                int link = list[i];
                long amount = amt[link];
                if (amount == 0) continue;
                int sa = la[link], sb = lb[link];
                // With scale set, the same half-of-level limit as ClosedScale is applied here
                // against outs.
                if (scale != 0)
                {
                    int giver = amount > 0 ? sa : sb;
                    long given = outs[giver], most = half[giver];
                    if (given > most)
                    {
                        long scaled = (long)(amount * ((double)most / given));
                        q[link] *= (double)scaled / amount;
                        amt[link] = scaled;
                        if (scaled == 0) continue;
                        amount = scaled;
                    }
                }
                // When both ends have state zero the amount moves directly; otherwise each end
                // goes through End with its signed share, -amount for la and +amount for lb.
                if ((state[sa] | state[sb]) == 0)
                {
                    v[sa] -= amount; net[sa] -= amount;
                    v[sb] += amount; net[sb] += amount;
                }
                else
                {
                    End(sa, -amount, v, net, heldNet, state, heldSpan, toSea, fromSea, held, touched, touchedCount);
                    End(sb, amount, v, net, heldNet, state, heldSpan, toSea, fromSea, held, touched, touchedCount);
                }
                // acc restarts whenever the link's accWindow differs from window, so it sums only
                // the amounts moved within the current window.
                if (accWindow[link] != window) { accWindow[link] = window; acc[link] = amount; }
                else acc[link] += amount;
                // Flow sizes are added to qout of the giving end and qin of the taking end by the
                // sign of q; Flow reads these sums for canFrom and canTo.
                double flow = q[link];
                if (flow > 0) { qout[sa] += flow; qin[sb] += flow; }
                else { qout[sb] -= flow; qin[sa] -= flow; }
            }
        }

        /// <summary>
        /// Per span, outs and ins are zeroed, spans whose level left the range picLo to picHi are
        /// listed in draw, and non-sea spans update an eased surface, their summed change, their
        /// summed drying and their largest change. The result is 0 only at a window end when a
        /// span's sum passes ±meanMost or its peak passes peakMost, and 1 otherwise.
        /// </summary>
        private static unsafe int StatsManaged(int* ids, int count, int fresh, int windowEnds, long meanMost,
            long peakMost, double stiff, long* v, long* net, long* dry, long* cap,
            long* acc, long* dryAcc,
            long* peak, long* outs, long* ins, double* avg, int* floor, int* ceil,
            bool* avgSet, byte* state, long* picLo, long* picHi, int* draw, int* drawCount)
        {
            int steady = 1;
            int drawn = 0;
            for (int i = 0; i < count; i++)
            {
                int s = ids[i];
                outs[s] = 0; ins[s] = 0;
                // This test comes before the sea skip, so sea spans can be listed too.
                if (v[s] < picLo[s] || v[s] > picHi[s]) draw[drawn++] = s;
                if ((state[s] & SeaBit) != 0) continue;
                long level = v[s];
                long c = cap[s];
                double surface = level <= c ? floor[s] + (double)level / Block : ceil[s] + stiff * (level - c) / Block;
                // Each step moves the average an eighth of the way to the surface: from 10.0
                // toward 10.8 it goes to 10.1. The first call sets it straight to the surface.
                avg[s] = avgSet[s] ? avg[s] + (surface - avg[s]) * 0.125 : surface;
                avgSet[s] = true;
                long change = net[s];
                long amount = change < 0 ? -change : change;
                // A fresh call starts new sums: acc, dryAcc and peak are overwritten rather than
                // added to.
                long sum = fresh != 0 ? change : acc[s] + change;
                acc[s] = sum;
                dryAcc[s] = fresh != 0 ? dry[s] : dryAcc[s] + dry[s];
                // Between fresh calls peak keeps the largest size of net seen.
                if (fresh == 0 && peak[s] > amount) amount = peak[s];
                peak[s] = amount;
                if (windowEnds != 0 && (sum > meanMost || sum < -meanMost || amount > peakMost)) steady = 0;
            }
            *drawCount = drawn;
            return steady;
        }

        // Each invoker calls its kernel through the pointer GetFunctionPointer hands out; where
        // that is IntPtr.Zero (inside compiled code) the body is called directly.

        internal static partial class IsCompiledInvoker
        {
            public static unsafe int Invoke()
            {
                IntPtr pointer = GetFunctionPointer();
                if (pointer != IntPtr.Zero)
                    return ((delegate* unmanaged[Cdecl]<int>)pointer)();
                return IsCompiledManaged();
            }
        }

        internal static partial class GatherInvoker
        {
            public static unsafe void Invoke(int* ids, int count, long* v, long* source, long* net, long* dry,
                long* cap, long* half, double* head, double* rise, double* seaHead, int* floor, int* ceil,
                byte* state, long dryDepth, long dryAStep, double stiff,
                long* soakFast, long* soakSlow, long* soakLeft, int soaksIn, int* wetIds,
                long* allPoured, long* allDried, long* allSoaked, int* wetCount)
            {
                IntPtr pointer = GetFunctionPointer();
                // The pointer type lists the same parameters in the same order and types as
                // GatherManaged, and the two must change together.
                if (pointer != IntPtr.Zero)
                {
                    ((delegate* unmanaged[Cdecl]<int*, int, long*, long*, long*, long*, long*, long*, double*, double*, double*, int*, int*,
                        byte*, long, long, double, long*, long*, long*, int, int*, long*, long*, long*, int*, void>)pointer)(
                        ids, count, v, source, net, dry, cap, half, head, rise, seaHead, floor, ceil,
                        state, dryDepth, dryAStep, stiff, soakFast, soakSlow, soakLeft, soaksIn, wetIds,
                        allPoured, allDried, allSoaked, wetCount);
                    return;
                }
                GatherManaged(ids, count, v, source, net, dry, cap, half, head, rise, seaHead, floor, ceil,
                              state, dryDepth, dryAStep, stiff, soakFast, soakSlow, soakLeft, soaksIn, wetIds,
                              allPoured, allDried, allSoaked, wetCount);
            }
        }

        internal static partial class FlowInvoker
        {
            public static unsafe void Invoke(int* list, int from, int to, int sumOut, int* la, int* lb,
                int* sill, double* head, double* rise, double* q, double* qp, double* reach, double* qin,
                double* qout, long* amt, long* outs,
                double* friction7, double perCell, double minFlow, double depthCap, double minFriction,
                double theta, double damping, double g, double dt, double manning)
            {
                IntPtr pointer = GetFunctionPointer();
                // As in each invoker, the argument list cast here must match FlowManaged's
                // parameters exactly.
                if (pointer != IntPtr.Zero)
                {
                    ((delegate* unmanaged[Cdecl]<int*, int, int, int, int*, int*, int*, double*, double*, double*, double*, double*, double*,
                        double*, long*, long*, double*, double, double, double, double, double, double, double, double, double, void>)pointer)(
                        list, from, to, sumOut, la, lb, sill, head, rise, q, qp, reach, qin, qout, amt, outs,
                        friction7, perCell, minFlow, depthCap, minFriction, theta, damping, g, dt, manning);
                    return;
                }
                FlowManaged(list, from, to, sumOut, la, lb, sill, head, rise, q, qp, reach, qin, qout, amt, outs,
                            friction7, perCell, minFlow, depthCap, minFriction, theta, damping, g, dt, manning);
            }
        }

        internal static partial class ClosedScaleInvoker
        {
            public static unsafe int Invoke(int* list, int count, int* la, int* lb, long* amt, long* ins,
                long* outs, long* half, double* q, double* head, double* headIn, bool* noIn)
            {
                IntPtr pointer = GetFunctionPointer();
                // The kernel's int result, 1 when any taker gained inflow, is returned either way.
                if (pointer != IntPtr.Zero)
                    return ((delegate* unmanaged[Cdecl]<int*, int, int*, int*, long*, long*, long*, long*, double*, double*, double*, bool*, int>)pointer)(
                        list, count, la, lb, amt, ins, outs, half, q, head, headIn, noIn);
                return ClosedScaleManaged(list, count, la, lb, amt, ins, outs, half, q, head, headIn, noIn);
            }
        }

        internal static partial class ClosedRoomInvoker
        {
            public static unsafe void Invoke(int* list, int count, int* la, int* lb, int* ceil, long* amt,
                long* v, long* ins, long* cap, double* q, double* headIn, double stiff)
            {
                IntPtr pointer = GetFunctionPointer();
                if (pointer != IntPtr.Zero)
                {
                    ((delegate* unmanaged[Cdecl]<int*, int, int*, int*, int*, long*, long*, long*, long*, double*, double*, double, void>)pointer)(
                        list, count, la, lb, ceil, amt, v, ins, cap, q, headIn, stiff);
                    return;
                }
                ClosedRoomManaged(list, count, la, lb, ceil, amt, v, ins, cap, q, headIn, stiff);
            }
        }

        internal static partial class MoveInvoker
        {
            public static unsafe void Invoke(int* list, int count, int window, int scale, int* la, int* lb,
                int* accWindow, long* amt, long* v, long* net, long* acc, long* outs,
                long* half, long* heldNet, double* q, double* qin, double* qout, byte* state,
                bool* heldSpan,
                long* toSea, long* fromSea, long* held, int* touched, int* touchedCount)
            {
                IntPtr pointer = GetFunctionPointer();
                if (pointer != IntPtr.Zero)
                {
                    ((delegate* unmanaged[Cdecl]<int*, int, int, int, int*, int*, int*, long*, long*, long*, long*, long*,
                        long*, long*, double*, double*, double*, byte*, bool*, long*, long*, long*, int*, int*, void>)pointer)(
                        list, count, window, scale, la, lb, accWindow, amt, v, net, acc, outs,
                        half, heldNet, q, qin, qout, state, heldSpan, toSea, fromSea, held, touched, touchedCount);
                    return;
                }
                MoveManaged(list, count, window, scale, la, lb, accWindow, amt, v, net, acc, outs,
                            half, heldNet, q, qin, qout, state, heldSpan, toSea, fromSea, held, touched, touchedCount);
            }
        }

        internal static partial class StatsInvoker
        {
            public static unsafe int Invoke(int* ids, int count, int fresh, int windowEnds, long meanMost,
                long peakMost, double stiff, long* v, long* net, long* dry, long* cap,
                long* acc, long* dryAcc,
                long* peak, long* outs, long* ins, double* avg, int* floor, int* ceil,
                bool* avgSet, byte* state, long* picLo, long* picHi, int* draw, int* drawCount)
            {
                IntPtr pointer = GetFunctionPointer();
                // Steadiness comes back as the kernel's int, 1 or 0, from whichever body runs.
                if (pointer != IntPtr.Zero)
                    return ((delegate* unmanaged[Cdecl]<int*, int, int, int, long, long, double, long*, long*, long*, long*,
                        long*, long*, long*, long*, long*, double*, int*, int*, bool*, byte*, long*, long*, int*, int*, int>)pointer)(
                        ids, count, fresh, windowEnds, meanMost, peakMost, stiff, v, net, dry, cap, acc, dryAcc,
                        peak, outs, ins, avg, floor, ceil, avgSet, state, picLo, picHi, draw, drawCount);
                return StatsManaged(ids, count, fresh, windowEnds, meanMost, peakMost, stiff, v, net, dry, cap, acc, dryAcc,
                                    peak, outs, ins, avg, floor, ceil, avgSet, state, picLo, picHi, draw, drawCount);
            }
        }
    }
}
