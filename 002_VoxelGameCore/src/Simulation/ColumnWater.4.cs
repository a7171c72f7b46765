using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace VoxelGame.Core.Simulation
{
    internal sealed partial class ColumnWater
    {
        private void FlowRange(int[] list, int from, int to, bool sumOut)
        {
            if (Kernels != null)
            {
                Kernels.Flow(this, list, from, to, sumOut);
                return;
            }

            int[] idA = lA, idB = lB, cut = lSill;
            double[] head = sHead, rise = sRise;
            double[] lq = lQ, prev = lQp;
            double[] reach = lReach;
            double[] qin = sQin, qout = sQout;
            long[] amtOut = lAmt, werOut = sOut;
            double minFlow = MinFlowDepth, cap = DepthCap, minFric = MinFrictionDepth;
            double theta = Theta, damping = Damping, g = G, dt = Dt;
            double hOld = (1.0 - theta) * 0.5;
            double mnC = g * dt * Manning * Manning;
            double keep = 1.0 - damping, veer = (1.0 - damping) * DampSpeed;
            double[] fric = _friction;
            double fricAtMin = fric[0], fricAtCap = fric[FrictionCells], perCell = _frictionPerCell;

            for (int j = from; j < to; j++)
            {
                int link = list[j];
                int a = idA[link], b = idB[link];
                double headA = head[a], headB = head[b];
                double riseA = rise[a], riseB = rise[b];

                // Equal heads and no previous flow give no drive and no inertia.
                if (headA == headB && prev[link] == 0.0)
                {
                    lq[link] = 0;
                    amtOut[link] = 0;
                    continue;
                }

                int sill = cut[link];
                double upstream = Math.Max(headA, headB) - sill;
                double open = reach[link];
                if (open < upstream) upstream = open;
                // With upstream below MinFlowDepth, or no rise on either side, the link carries
                // nothing this step.
                if (upstream < minFlow || (riseA == 0 && riseB == 0))
                {
                    lq[link] = 0;
                    amtOut[link] = 0;
                    continue;
                }

                // One curve, turned by the roughness.
                double reach2;
                double atRest;
                if (upstream >= cap) { reach2 = cap; atRest = fricAtCap; }
                else
                {
                    reach2 = upstream;
                    if (upstream <= minFric) atRest = fricAtMin;
                    else
                    {
                        // t must stay below FrictionCells so that fric[i + 1] exists. This holds
                        // only if perCell maps cap to FrictionCells. With t 2.25 the result is
                        // fric[2] + 0.25·(fric[3] − fric[2]).
                        double t = (upstream - minFric) * perCell;
                        int i = (int)t;
                        atRest = fric[i] + (fric[i + 1] - fric[i]) * (t - i);
                    }
                }

                // The two sides' voice in the inertia (docs/level-control.md).
                double pp = prev[link];
                int bSrc = pp > 0 ? a : b;
                int bDst = pp > 0 ? b : a;
                double nm = Math.Abs(pp);
                double srcOut = qout[bSrc], dstIn = qin[bDst];
                // This is the inflow-to-outflow ratio at the source. It is only used when the
                // source's out gauge covers at least this link's own previous flow; otherwise it
                // is neutral at 1.
                double cx = srcOut >= nm && srcOut > 0.0 ? qin[bSrc] / srcOut : 1.0;
                double cz = dstIn >= nm && dstIn > 0.0 ? qout[bDst] / dstIn : 1.0;
                // With both ratios at 1 the factor is theta + (1 - theta) = 1, so the previous
                // flow carries over unchanged. Ratios are capped at 2, so the factor never exceeds
                // 2 - theta.
                double hNew = pp * (theta + hOld * (Math.Min(cx, 2.0) + Math.Min(cz, 2.0)));

                // A higher head on B drives the result negative, which means flow from B to A.
                double pih = hNew - g * reach2 * dt * (headB - headA);
                // Friction is implicit: dividing by 1 + s shrinks the result more as the previous
                // flow grows.
                double s = mnC * nm / atRest;
                double v;
                if (riseA > 1 || riseB > 1)
                {
                    v = damping * pih / (1 + s);
                }
                else
                {
                    v = pih / (1 + s);
                    // CAPPED DISPLACEMENT (docs/level-control.md)
                    double creep = veer * reach2;
                    double full = keep * v;
                    v -= full > creep ? creep : full < -creep ? -creep : full;
                }

                if (v < 1e-9 && v > -1e-9)
                {
                    lq[link] = 0; amtOut[link] = 0; continue;
                }

                // A head difference across a gap cannot accelerate water to
                // faster than free fall.
                double vmag = v < 0 ? -v : v;
                // The square test avoids a square root unless |v| may exceed reach·sqrt(g·reach).
                // The slack factor lets values just under the limit still be clamped. With reach 1
                // and g 9.81 the limit is about 3.13.
                if (vmag * vmag >= 0.999999 * g * reach2 * reach2 * reach2)
                {
                    double fall2 = reach2 * Math.Sqrt(g * reach2);
                    if (vmag > fall2) vmag = fall2;
                }

                // WHICH SIDE DRAINS (level-control.md THE SIGN)
                bool fwdDir = v > 0;
                int src = fwdDir ? a : b;
                double hFrom = fwdDir ? headA : headB;
                double hTo = fwdDir ? headB : headA;
                // A source no more than 1e-6 above the sill has nothing to push over it.
                double cut2 = sill + 1e-6;
                if (hFrom <= cut2)
                {
                    lq[link] = 0; amtOut[link] = 0; continue;
                }
                double coFrom = fwdDir ? riseA : riseB, coTo = fwdDir ? riseB : riseA;
                double bank = vmag * dt;
                bool over = hTo > sill;
                // With a sea source (rise zero) the step is limited only when the destination
                // stands over the sill with a rise above 1. Otherwise it is limited when the
                // source rise is above 1, the destination is at or below the sill, or the
                // destination rise is above 1. This matches openToOpen and the sea case in
                // SlowFlow.
                if (coFrom == 0.0 ? over && coTo > 1 : coFrom > 1 || !over || coTo > 1)
                {
                    double drain = hFrom - (over ? hTo : sill);
                    if (!(drain > 0.0)) drain = 0.0;
                    // The cap is half of the amount that would bring the two levels together. With
                    // drain 0.4 and rises 1 and 1 the levels meet after 0.2, so bank is held to
                    // 0.1. A destination at or below the sill does not rise, so only the source's
                    // rise counts.
                    double fromBank = 0.5 * drain / (coFrom == 0.0 ? coTo : coFrom + (over ? coTo : 0.0));
                    if (fromBank < bank) bank = fromBank;
                }
                double moved = fwdDir ? bank : -bank;
                lq[link] = moved / dt;
                // Amounts are millionths of a unit, truncated toward zero.
                long amt = (long)(moved * 1e6);
                amtOut[link] = amt;
                // Out is summed only for non-sea sources. The scale passes compare it against each
                // span's half.
                if (sumOut && coFrom != 0.0) werOut[src] += amt < 0 ? -amt : amt;
            }
        }

        private void SlowFlow(Link link)
        {
            Span a = link.A, b = link.B;
            Tile ta = a.Col.Tile, tb = b.Col.Tile;
            bool fa = IsFrozen(ta), fb = IsFrozen(tb);
            // WAKE ACROSS PARTIAL FREEZE: a mixed link whose frozen side is a
            // pool on a sleeping tile (level-control.md "Wake Across Partial Freeze").
            bool wakePoolFlow = fa != fb
                && (fa ? a : b).Pool != null && !(fa ? ta : tb).Awake;
            bool doubleBodyFlow = fa && fb && BodyOne && BetweenBodies(link);
            bool surfaceWakeFlow = fa != fb && !wakePoolFlow && FreezesFar && _frozen
                && !(fa ? ta : tb).Awake;

            if (fa || fb)
            {
                if (!wakePoolFlow && !doubleBodyFlow && !surfaceWakeFlow)
                {
                    // A frozen link replays its frozen amount. Q is derived from it in millionths
                    // per Dt.
                    link.Amt = link.Frozen;
                    link.Q = link.Frozen / (Dt * 1e6);
                    if (!(fa && fb))
                    {
                        Span ws = fa ? b : a;
                        Tile wt = fa ? ta : tb;
                        // WAKE BY REFERENCE: woken only when the other side is
                        // measurably off its reference level
                        if (!ws.Sea && ws.AvgSet && Math.Abs(ws.Avg - (fa ? link.RefB : link.RefA)) > LevelTol
                            && !wt.Awake)
                        {
                            WokenByLevel++;
                            Wake(wt, 2, fa ? a : b);
                        }
                        Span outSide = link.Amt > 0 ? a : b;
                        // Out is charged only when the flow leaves the awake, non-sea side.
                        if (link.Amt != 0 && ReferenceEquals(outSide, ws) && !outSide.Sea)
                            outSide.Out += Math.Abs(link.Amt);
                    }
                    return;
                }
            }
            // A held link replays its fixed amount and skips the equation.
            if (link.HeldIn != 0)
            {
                link.Amt = link.HeldIn;
                link.Q = link.HeldIn / (Dt * 1e6);
                Span src = link.Amt > 0 ? a : b;
                if (!src.Sea) src.Out += Math.Abs(link.Amt);
                return;
            }

            // One continuous equation across any thickness (level-control.md).
            double headA = Head(a), headB = Head(b);
            double upstream = Math.Min(Math.Max(headA, headB) - link.Sill,
                                       link.Top - (double)link.Sill);
            if (upstream < MinFlowDepth || (a.Sea && b.Sea))
            {
                link.Q = 0; link.Amt = 0; return;
            }

            // One curve, turned by the roughness.
            double reach = Math.Min(upstream, DepthCap);
            // Only the friction lookup is floored at MinFrictionDepth. This matches fricAtMin in
            // the fast path, while the gravity term still uses the unfloored reach.
            double reachF = Math.Max(reach, MinFrictionDepth);

            // The two sides' voice in the inertia (docs/level-control.md).
            double pp = link.Qp;
            int bSrc = pp > 0 ? a.Id : b.Id;
            int bDst = pp > 0 ? b.Id : a.Id;
            double nm = Math.Abs(pp);
            double srcOut = sQout[bSrc], dstIn = sQin[bDst];
            double cx = srcOut >= nm && srcOut > 0.0 ? sQin[bSrc] / srcOut : 1.0;
            double cz = dstIn >= nm && dstIn > 0.0 ? sQout[bDst] / dstIn : 1.0;
            if (wakePoolFlow || surfaceWakeFlow)
            {
                // This parses as (bSrc == a.Id) == fa, which is true when the source end is the
                // frozen one. That end's ratio is made neutral.
                if (bSrc == a.Id == fa) cx = 1.0;
                if (bDst == a.Id == fa) cz = 1.0;
            }
            if (doubleBodyFlow) { cx = 1.0; cz = 1.0; }
            double hOld = (1.0 - Theta) * 0.5;
            double hNew = pp * (Theta + hOld * (Math.Min(cx, 2.0) + Math.Min(cz, 2.0)));

            double settle;
            if (Rise(a) > 1 || Rise(b) > 1)
            {
                settle = Damping * (hNew - G * reach * Dt * (headB - headA))
                    / (1.0 + G * Dt * Manning * Manning * Math.Abs(link.Q) / Friction(reachF));
            }
            else
            {
                settle = (hNew - G * reach * Dt * (headB - headA))
                    / (1.0 + G * Dt * Manning * Manning * Math.Abs(link.Q) / Friction(reachF));
                // Capped displacement on every open link.
                double creep = (1.0 - Damping) * DampSpeed * reach;
                double full = (1.0 - Damping) * settle;
                settle -= full > creep ? creep : full < -creep ? -creep : full;
            }

            if (Math.Abs(settle) < 1e-9)
            {
                link.Q = 0; link.Amt = 0; return;
            }

            // A head difference across a gap cannot accelerate water to faster
            // than free fall.
            double fall = reach * Math.Sqrt(G * reach);
            // The slow path clamps without the square test. The bound is the same.
            settle = Math.Max(-fall, Math.Min(fall, settle));

            // WHICH SIDE DRAINS (level-control.md THE SIGN)
            Span from = settle > 0 ? a : b;
            Span to = settle > 0 ? b : a;
            double hFrom = settle > 0 ? headA : headB;
            double hTo = settle > 0 ? headB : headA;
            // A TIE MOVES NOTHING
            double cut = link.Sill + 1e-6;
            if (hFrom <= cut)
            {
                link.Q = 0; link.Amt = 0; return;
            }
            double toFloor = Math.Max((double)link.Sill, hTo);
            double drain = Math.Max(0.0, hFrom - toFloor);
            bool openToOpen = Rise(from) > 1 || hTo > link.Sill && Rise(to) > 1 || hTo <= link.Sill;
            double fromBank = openToOpen ? 0.5 * drain / (Rise(from) + (hTo > link.Sill ? Rise(to) : 0.0)) : double.MaxValue;
            // A sea source is limited only by the destination's rise. It has no level of its own
            // to lower.
            if (from.Sea) fromBank = hTo > link.Sill && Rise(to) > 1 ? 0.5 * drain / Rise(to) : double.MaxValue;
            double bank = Math.Min(Math.Abs(settle) * Dt, fromBank);
            link.Q = Math.Sign(settle) * bank / Dt;
            link.Amt = (long)(Math.Sign(settle) * bank * 1e6);
            if (!from.Sea) from.Out += Math.Abs(link.Amt);
        }

        private void SlowScale(Link link)
        {
            if (link.Amt == 0) return;
            Span o = link.Amt > 0 ? link.A : link.B;
            long ow = Math.Max(0L, Water(o));
            // Two outs may not both claim the same volume.
            if (!o.Sea && o.Out > ow / 2)
            {
                long w = (long)(link.Amt * ((double)(ow / 2) / o.Out));
                // Q is rescaled by the same ratio, so speed and amount stay consistent.
                link.Q *= (double)w / link.Amt;
                link.Amt = w;
                if (w == 0) return;
            }
            Span i = link.Amt > 0 ? link.B : link.A;
            // Sea receivers, frozen tiles and ceilings at or above 1073741823 collect no arrivals,
            // so SlowRoom never limits them.
            if (i.Sea || i.Ceil >= 1073741823 || IsFrozen(i.Col.Tile)) return;
            // The first arrival of a step resets the running maximum of sending heads.
            if (i.In == 0) i.HeadIn = double.NegativeInfinity;
            i.In += Math.Abs(link.Amt);
            i.HeadIn = Math.Max(i.HeadIn, Head(o));
            _anyIn = true;
        }

        /// <summary>
        /// THE SHARE, BETWEEN THE TWO PASSES (resident.md). Returns whether any
        /// span's arrivals were issued here, so the caller knows whether there
        /// is anything to room.
        /// </summary>
        private bool ClosedScale(int[] list, int count)
        {
            if (count == 0) return false;
            if (Kernels != null) return Kernels.ClosedScale(this, list, count);

            int[] idA = lA, idB = lB;
            long[] amtOut = lAmt, inOut = sIn, outOut = sOut, halfOut = sHalf;
            double[] lq = lQ;
            double[] head = sHead, headInOut = sHeadIn;
            bool[] noInOut = sNoIn;
            bool any = false;

            for (int k = 0; k < count; k++)
            {
                int link = list[k];
                long amt = amtOut[link];
                if (amt == 0) continue;

                int o = amt > 0 ? idA[link] : idB[link];
                int i = amt > 0 ? idB[link] : idA[link];

                // SINGLE PASS (level-control.md): a span issues no more than
                // `half` per step no matter how many links wrote there.
                long sout = outOut[o], ch = halfOut[o];
                if (sout > ch)
                {
                    long w = (long)(amt * ((double)ch / sout));
                    lq[link] *= (double)w / amt;
                    amtOut[link] = w;
                    if (w == 0) continue;
                    amt = w;
                }
                if (noInOut[i]) continue;

                if (inOut[i] == 0) headInOut[i] = double.NegativeInfinity;
                inOut[i] += amt < 0 ? -amt : amt;
                double h = head[o];
                if (h > headInOut[i]) headInOut[i] = h;
                any = true;
            }
            return any;
        }

        private void SlowRoom(Link link)
        {
            if (link.Amt == 0) return;
            Span i = link.Amt > 0 ? link.B : link.A;
            if (i.In == 0) return;
            // THE REMAINING CEILING HEADROOM as a VOLUME beyond cap.
            long strain = (long)(Math.Max(0.0, i.HeadIn - i.Ceil) * 1e6 / Stiff);
            long room = Math.Max(0L, i.Cap + strain - i.V);
            // Every arrival is scaled by room / In, so together they fit the room. When room is
            // zero every arrival becomes zero.
            if (i.In > room)
            {
                long w = (long)(link.Amt * ((double)room / (double)i.In));
                link.Q *= (double)w / link.Amt;
                link.Amt = w;
            }
        }

        /// <summary>
        /// THE SECOND PASS (level-control.md SCALE ONCE): arrivals are scaled
        /// down to the room the receiving span has.
        /// </summary>
        private void ClosedRoom(int[] list, int count)
        {
            if (count == 0) return;
            if (Kernels != null)
            {
                Kernels.ClosedRoom(this, list, count);
                return;
            }

            int[] idA = lA, idB = lB;
            int[] ceilOut = sCeil;
            long[] amtOut = lAmt;
            long[] vOut = sV, inOut = sIn, capOut = sCap;
            double[] lq = lQ;
            double[] headInOut = sHeadIn;
            double stiff = Stiff;


            for (int k = 0; k < count; k++)
            {
                int link = list[k];
                long amt = amtOut[link];
                if (amt == 0) continue;

                int i = amt > 0 ? idB[link] : idA[link];
                long sin = inOut[i];
                if (sin == 0) continue;

                // STRESSED TO CEILING (resident.md BODY PRESSURE).
                double strain = headInOut[i] - ceilOut[i];
                // This is the same stressed ceiling as SlowRoom. A head at or below the ceiling
                // adds nothing.
                long capHere = capOut[i] + (long)((strain > 0 ? strain : 0.0) * 1e6 / stiff);

                long room = capHere - vOut[i];
                if (room < 0) room = 0;
                if (sin > room)
                {
                    long w = (long)(amt * ((double)room / sin));
                    lq[link] *= (double)w / amt;
                    amtOut[link] = w;
                }
            }
        }

        private void SlowMove(Link link, long window)
        {
            // A still link moves nothing; it only marks its group active when
            // it still carries a speed.
            if (lAmt[link.Id] == 0 && lFrozen[link.Id] == 0)
            {
                if (lIdle[link.Id] && lQ[link.Id] != 0.0)
                {
                    lIdle[link.Id] = false;
                    link.Owner.ActiveDirty = true;
                }
                return;
            }
            Move(link.A, -link.Amt, link);
            Move(link.B, link.Amt, link);
            link.A.Out = 0; link.B.Out = 0;
            link.A.In = 0; link.B.In = 0;

            // THE FLOW READING (level-control.md SLOW-PATH PARITY).
            long amtNow = link.Amt;
            if (amtNow != 0)
            {
                double qNow = link.Q;
                Span qFrom = qNow > 0 ? link.A : link.B;
                Span qTo = qNow > 0 ? link.B : link.A;
                // Speed gauges are fed only for tiles collected this step.
                if (qFrom.Col.Tile.CollectedAt == Steps) sQout[qFrom.Id] += Math.Abs(qNow);
                if (qTo.Col.Tile.CollectedAt == Steps) sQin[qTo.Id] += Math.Abs(qNow);
                // A new window restarts the accumulated amount.
                if (link.AccWindow != window) { link.AccWindow = window; link.AmtAcc = 0; }
                link.AmtAcc += amtNow;
            }

            if (lIdle[link.Id] && (amtNow != 0 || link.Q != 0.0))
            { lIdle[link.Id] = false; link.Owner.ActiveDirty = true; }
        }

        /// <summary>
        /// THE FAST PATH'S WRITE-BACK (level-control.md SLOW-PATH PARITY): each
        /// link's amount is optionally scaled to its source's half, moved
        /// between its two spans, accumulated for the window, and its speed
        /// added to the spans' in and out gauges. `toSea` and `fromSea`
        /// collect what sea ends take and give.
        /// </summary>
        private void FastMove(int[] list, int count, int window, bool scale,
            ref long toSea, ref long fromSea)
        {
            if (count == 0) return;
            if (Kernels != null)
            {
                Kernels.Move(this, list, count, window, scale, ref toSea, ref fromSea);
                return;
            }

            int[] idA = lA, idB = lB, accOut = lAccWindow;
            long[] amtOut = lAmt, vOut = sV;
            long[] netOut = sNet, accAmt = lAmtAcc, outOut = sOut, halfOut = sHalf;
            double[] lq = lQ, inAcc = sQin, outAcc = sQout;
            byte[] state = sState;

            for (int k = 0; k < count; k++)
            {
                int link = list[k];
                long amt = amtOut[link];
                if (amt == 0) continue;

                int a = idA[link], b = idB[link];

                // SCALE ONCE (level-control.md): a span issues no more than
                // `half` per step summed over every link that writes there.
                if (scale)
                {
                    int o = amt > 0 ? a : b;
                    long sout = outOut[o], ch = halfOut[o];
                    if (sout > ch)
                    {
                        long w = (long)(amt * ((double)ch / sout));
                        lq[link] *= (double)w / amt;
                        amtOut[link] = w;
                        if (w == 0) continue;
                        amt = w;
                    }
                }

                // State 0 on both ends means neither end needs MoveEnd's sea or Touched handling.
                if ((state[a] | state[b]) == 0)
                {
                    // amt is signed from A to B.
                    vOut[a] -= amt; netOut[a] -= amt;
                    vOut[b] += amt; netOut[b] += amt;
                }
                else
                {
                    MoveEnd(a, -amt, ref toSea, ref fromSea);
                    MoveEnd(b, amt, ref toSea, ref fromSea);
                }

                // The first amount of a window replaces the old sum instead of adding to it.
                if (accOut[link] != window) { accOut[link] = window; accAmt[link] = amt; }
                else accAmt[link] += amt;

                double speed = lq[link];
                // A negative speed is subtracted, so both gauges always grow by its magnitude.
                if (speed > 0d) { outAcc[a] += speed; inAcc[b] += speed; }
                else { outAcc[b] -= speed; inAcc[a] -= speed; }
            }
        }

        /// <summary>
        /// ONE END OF COLUMN WATER MOVING. A sea keeps no ledger of its own but
        /// counts into the sea totals, and a held sea span also charges its
        /// held ledger.
        /// </summary>
        private void MoveEnd(int s, long amount, ref long toSea, ref long fromSea)
        {
            byte state = sState[s];
            if ((state & 1) != 0)
            {
                if (amount > 0) toSea += amount;
                else fromSea -= amount;
                if (sHeldSpan[s])
                {
                    sHeldNet[s] += amount;
                    // HeldNet may be added to by several callers, so it is updated atomically.
                    Interlocked.Add(ref HeldNet, amount);
                }
                return;
            }
            sV[s] += amount;
            sNet[s] += amount;
            if (state != 0) Touched(s);
        }

        private void Move(Span s, long amount, Link link)
        {
            Tile t = s.Col.Tile;
            if (FreezesFar && _frozen && !t.Awake && !s.Sea && (t.SleptAt >= 0 || Outside(t)))
            {
                FrozenMove(s, amount, link);
                return;
            }
            if (!t.Awake && s.Pool != null)
            {
                // THE DEPTH SCALES (level-control.md "The Depth Problem").
                long your = s.V + s.Pool.Gain / s.Pool.N;
                if (BodyWindowWake ? TakenByBody(t, amount, your)
                        : Math.Abs(amount) <= RunSpeed * Dt * Math.Max(your, PoolDepth))
                {
                    s.Pool.Gain += amount;
                    return;
                }
                PoolsRun++;
                Wake(t, 3, s);
            }

            if (!t.Awake || t.WokenAt == Steps)
            {
                // On a sleeping or just-woken tile, this end's part of the frozen amount is
                // already counted. The A end carries it with the opposite sign.
                long debit = ReferenceEquals(s, link.A) ? -link.Frozen : link.Frozen;
                // A tile that has never slept, under FreezesFar, has no frozen debit.
                if (FreezesFar && !t.Awake && t.SleptAt < 0) debit = 0;
                amount -= debit;
                if (FreezesFar && _frozen) FrozenTook += debit;
                // If nothing remains after the frozen part, the tile is not woken.
                if (amount == 0) return;
                if (!t.Awake)
                {
                    if (t.SleptAt >= 0) WokenByFlow++; else WokenFirst++;
                    Wake(t, 4, s);
                }
            }

            if (s.Sea)
            {
                if (amount > 0) ToSea += amount; else FromSea -= amount;
                if (sHeldSpan[s.Id])
                {
                    sHeldNet[s.Id] += amount;
                    HeldNet += amount;
                    if (link.HeldIn != 0)
                        sHeldMade[s.Id] += amount;
                }
                return;
            }
            s.V += amount;
            s.Net += amount;
        }

        private static void Purge(List<Link> links)
        {
            int dead = 0;
            for (int i = 0; i < links.Count; i++) if (links[i].Dead) dead++;
            // RemoveAll runs only when at least one link is dead.
            if (dead > 0) links.RemoveAll(l => l.Dead);
        }

        /// <summary>
        /// THE TIMING: adds the ticks since the last mark to the given part.
        /// Does nothing when nobody is stamping (`perf.md`).
        /// </summary>
        private void Mark(int part)
        {
            // Without PartTicks no time is read.
            if (PartTicks == null) return;
            long now = Stopwatch.GetTimestamp();
            PartTicks[part] += now - _partAt;
            _partAt = now;
        }

        /// <summary>
        /// WHAT THE WATER COSTS ITS HOST. Uses the given `shallow` size of each
        /// type, the allocated lengths of the span and link field arrays, and
        /// the allocated capacities of every tile's and pool's collections.
        /// </summary>
        internal MemoryCensus CensusOfMemory(Func<Type, long> shallow)
        {
            MemoryCensus c = new MemoryCensus();
            long span = shallow(typeof(Span)), column = shallow(typeof(Column));
            long link = shallow(typeof(Link)), tile = shallow(typeof(Tile));
            long list = shallow(typeof(List<Link>));
            long pool = shallow(typeof(Pool));

            long spans = 0, links = 0;
            FieldInfo[] fields = typeof(ColumnWater).GetFields(
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            foreach (FieldInfo f in fields) if (f.FieldType.IsArray && f.Name.Length >= 2)
            {
                // Per-span and per-link arrays are found by name: _spans, _links, or s or l
                // followed by a capital letter. SpanArrayBytes is the sum of their element sizes.
                // With sV (long), sHeadIn (double) and sNoIn (bool) that is 17.
                bool isSpans = f.Name == "_spans" || (f.Name[0] == 's' && char.IsUpper(f.Name[1]));
                bool isLinks = f.Name == "_links" || (f.Name[0] == 'l' && char.IsUpper(f.Name[1]));
                if (!isSpans && !isLinks) continue;
                Array a = (Array)f.GetValue(this);
                long each = ElementBytes(f.FieldType.GetElementType());
                if (isSpans)
                {
                    c.SpanArrayBytes += each;
                    // Slots beyond the ids in use count as spare.
                    spans += (a.Length - _spanIds) * each;
                }
                else
                {
                    c.LinkArrayBytes += each;
                    links += (a.Length - _linkIds) * each;
                }
            }
            c.SpareBytes = spans + links;

            foreach (Tile t in _tiles.Values)
            {
                int k = t.Awake ? 1 : 0;
                c.Tiles[k]++;
                long s = 0, l = 0, arrays = 0, helds = 0;
                foreach (Column col in t.Made)
                {
                    arrays += column + ArrayBytes(col.Spans.Length, IntPtr.Size);
                    foreach (Span o in col.Spans)
                    {
                        s++;
                        helds += span + list + ArrayBytes(o.Links.Capacity, IntPtr.Size);
                    }
                }
                foreach (Link o in t.Links) if (!o.Dead) l++;
                c.Columns[k] += t.Made.Count;
                c.Spans[k] += s;
                c.Links[k] += l;
                c.Bytes[k, 0] += s * c.SpanArrayBytes;
                c.Bytes[k, 1] += l * c.LinkArrayBytes;
                c.Bytes[k, 2] += helds;
                c.Bytes[k, 3] += arrays;
                c.Bytes[k, 4] += l * link;

                long own = tile + ArrayBytes(t.Cols.Length, IntPtr.Size);
                foreach (ICollection b in new ICollection[] { t.Made, t.Unmade, t.Links, t.Cross, t.StepSlow, t.Fed })
                    own += list + ArrayBytes(CapacityOf(b), IntPtr.Size);
                foreach (int[] g in new int[][] { t.SpanIds, t.ActSpans, t.Inner,
                        t.ActOpen, t.ActClosed, t.BorderIds, t.CrossIds,
                        t.StepBorder, t.StepClosed, t.WetIds, t.DrawIds })
                    own += ArrayBytes(g.Length, sizeof(int));
                own += ArrayBytes(t.BorderOther.Length, IntPtr.Size)
                    + ArrayBytes(t.CrossOwner.Length, IntPtr.Size);
                c.Bytes[k, 5] += own;
            }
            // POOLS: the pool itself plus its member and edge lists by CAPACITY.
            foreach (Pool p in _pools) if (p.N != 0)
            {
                c.Pools++;
                c.PoolSpans += p.N;
                c.PoolBytes += pool + 2 * list + ArrayBytes(p.Members.Capacity, IntPtr.Size)
                    + ArrayBytes(p.Edges.Capacity, IntPtr.Size + 16);
            }
            return c;
        }

        /// <summary>ALLOCATED, because TrimExcess resizes the ARRAY and a
        /// probe that reads List.Count under-reports after it</summary>
        private static int CapacityOf(ICollection held)
        {
            return held is List<Column> cols ? cols.Capacity
                : held is List<Link> lks ? lks.Capacity : held.Count;
        }

        /// <summary>The header-and-padding arithmetic the runtime applies to
        /// every array it allocates: 24 bytes of header, the elements, then
        /// eight-byte alignment.</summary>
        private static long ArrayBytes(long length, long each)
            => 24 + (length * each + 7 & ~7L);

        private static long ElementBytes(Type type)
        {
            // Reference-type elements count as one pointer.
            if (!type.IsValueType) return IntPtr.Size;
            if (type == typeof(long) || type == typeof(double) || type == typeof(ulong)) return 8;
            if (type == typeof(int) || type == typeof(float) || type == typeof(uint)) return 4;
            if (type == typeof(short) || type == typeof(char) || type == typeof(ushort)) return 2;
            return 1;
        }

        internal IEnumerable<long> TileKeys
        {
            get { return _tiles.Keys; }
        }

        internal void CollectMoved(HashSet<long> keys)
        {
            // A pool whose gain or size changed since the last save marks the
            // tiles of all its members.
            foreach (Pool p in _pools)
                if (p.Gain != p.SavedGain || p.N != p.SavedN)
                    foreach (Span s in p.Members) if (ReferenceEquals(s.Pool, p))
                        keys.Add(s.Col.Tile.Key);
            foreach (Tile t in _tiles.Values)
                if (t.Awake || t.Moved || Drifts(t)) keys.Add(t.Key);
            // NEIGHBOUR CLOSURE (level-control.md LIVENESS AT THE EDGE): every
            // existing tile beside a collected one is saved too. The keys are
            // copied first, because the set is added to while it is walked.
            _keysScratch.Clear();
            _keysScratch.AddRange(keys);
            // This is one ring of neighbours only. It walks the copy, so tiles added here are not
            // themselves expanded.
            foreach (long base_ in _keysScratch)
            {
                // The tile key packs x in the high 32 bits and z in the low 32. The (uint) cast
                // below keeps a negative z from sign-extending over x; z = -1 fills only the low
                // word.
                int x = (int)(base_ >> 32), z = (int)base_;
                foreach ((int, int) q in Sides)
                {
                    long n = ((long)(x + q.Item1) << 32) | (uint)(z + q.Item2);
                    if (_tiles.ContainsKey(n)) keys.Add(n);
                }
            }
        }

        /// <summary>A slept tile drifts when any of its non-sea spans outside
        /// a pool still has a rate, so its water changes while it sleeps.</summary>
        private static bool Drifts(Tile tile)
        {
            // Only tiles that have slept can drift.
            if (tile.Awake || tile.SleptAt < 0) return false;
            foreach (Column c in tile.Made)
                foreach (Span o in c.Spans)
                    if (!o.Sea && o.Pool == null && o.Rate != 0) return true;
            return false;
        }

        /// <summary>Save entry: reset the totals and the pool share tables;
        /// <see cref="MarkSaved"/> on exit.</summary>
        internal void BeginSave()
        {
            SaveColumns = SaveSpans = SaveLinks = 0;
            _saveShares.Clear();
            _sharedPools.Clear();
        }

        /// <summary>Every moved tile has its water on disk: its pools and tiles
        /// are no longer dirty.</summary>
        internal void MarkSaved()
        {
            // Awake tiles stay marked moved, so they are written again at the next save.
            foreach (Tile t in _tiles.Values) t.Moved = t.Awake;
            foreach (Pool p in _pools) { p.SavedGain = p.Gain; p.SavedN = p.N; }
        }

        /// <summary>One tile's water, in the terms a region file keeps
        /// (level-control.md SLEEPING TILES ARE STILL WATER). Returns how many
        /// columns it wrote.</summary>
        internal int WriteTile(long key, VoxelGame.Core.Protocol.PacketWriter w)
        {
            _saveColumns.Clear(); _saveWater.Clear();
            if (_tiles.TryGetValue(key, out Tile t))
            {
                bool asleep = !t.Awake && t.SleptAt >= 0;
                long missed = asleep ? Steps - t.SleptAt : 0;
                t.SavedLost = 0;
                foreach (Column c in t.Made)
                {
                    int mark = _saveWater.Count;
                    bool keep = c.Held;
                    foreach (Span s in c.Spans)
                    {
                        // Sea spans always write zero. A sleeping tile's spans are first caught up
                        // by the steps they missed.
                        long v = s.Sea ? 0 : asleep ? WaterAsleep(s, missed, ref t.SavedLost) : s.V;
                        _saveWater.Add(v);
                        if (Says(s, v)) keep = true;
                    }
                    // _saveWater keeps entries only for kept columns, in the order of
                    // _saveColumns. The `at` offset below depends on that.
                    if (keep) _saveColumns.Add(c); else _saveWater.RemoveRange(mark, _saveWater.Count - mark);
                }
            }

            WriteVar(w, (ulong)_saveColumns.Count);
            int at = 0;
            foreach (Column c in _saveColumns)
            {
                SaveColumns++;
                // The column index must fit in one byte.
                w.WriteByte((byte)IndexOf(c.X, c.Z));
                // Bit 0 marks held and bit 1 marks leaks.
                w.WriteByte((byte)((c.Held ? 1 : 0) | (c.Leaks ? 2 : 0)));
                // WHAT TO WRITE IS DECIDED BEFORE WHAT TO COUNT: the count is
                // of the spans that are written.
                int written = 0;
                // The count is taken with the same Says test and the same stored water as the loop
                // that writes. That way the count and the written spans always agree.
                for (int i = 0; i < c.Spans.Length; i++)
                    if (Says(c.Spans[i], _saveWater[at + i])) written++;
                WriteVar(w, (ulong)written);
                int floor = MinY;
                for (int i = 0; i < c.Spans.Length; i++)
                {
                    Span s = c.Spans[i];
                    long v = _saveWater[at + i];
                    if (!Says(s, v)) continue;
                    SaveSpans++;
                    bool held = sHeldSpan[s.Id];
                    // The floor is stored as a delta from the previous written span, starting at
                    // MinY, and cast to ulong. Written spans must therefore come in non-decreasing
                    // floor order at or above MinY. The low bit marks a held span.
                    WriteVar(w, ((ulong)(s.Floor - floor) << 1) | (held ? 1UL : 0));
                    floor = s.Floor;
                    // A held span writes its two held ledgers in place of water, made water and
                    // flows.
                    if (held) { WriteSigned(w, sHeldNet[s.Id]); WriteSigned(w, sHeldMade[s.Id]); continue; }
                    WriteSigned(w, v); WriteSigned(w, s.Made);
                    // ONLY THE LIVE FLOW ROUTES, each stored once on its A span.
                    int flows = 0;
                    // A link is written only from its A span, so it is stored once.
                    foreach (Link l in s.Links)
                        if (ReferenceEquals(l.A, s) && Saved(l, out _)) flows++;
                    WriteVar(w, (ulong)flows);
                    foreach (Link l in s.Links)
                    {
                        if (!ReferenceEquals(l.A, s) || !Saved(l, out long flow)) continue;
                        SaveLinks++;
                        // The B floor offset is zigzag-encoded, because B may sit below A. The low
                        // bit is set when B shares A's X.
                        WriteVar(w, (Zig(l.B.Floor - s.Floor) << 1)
                            | (ulong)(l.B.Col.X == s.Col.X ? 1 : 0));
                        WriteSigned(w, flow);
                    }
                }
                at += c.Spans.Length;
            }
            return _saveColumns.Count;
        }

        /// <summary>Whether a span has anything to write: held ledgers, water,
        /// made water, or a saved flow on a link it owns.
        /// </summary>
        private bool Says(Span s, long water)
        {
            if (sHeldSpan[s.Id])
                return sHeldNet[s.Id] != 0 || sHeldMade[s.Id] != 0;
            if (s.Sea) return false;
            if (water != 0 || s.Made != 0) return true;
            foreach (Link l in s.Links)
                if (ReferenceEquals(l.A, s) && Saved(l, out _)) return true;
            return false;
        }

        /// <summary>A SLEPT tile's water at the moment it is written: a pool
        /// member gets its share of the pool's gain, a span with a rate gets
        /// what it missed while asleep.</summary>
        private long WaterAsleep(Span s, long missed, ref long lost)
        {
            if (s.Pool != null) return CaughtUp(s.V, PoolShare(s), ref lost);
            if (s.Rate != 0) return CaughtUp(s.V, (long)s.Rate * missed, ref lost);
            return s.V;
        }

        /// <summary>Each pool's gain is split once per save among its members,
        /// and each span reads its own share.</summary>
        private long PoolShare(Span s)
        {
            Pool p = s.Pool;
            if (_sharedPools.Add(p))
            {
                _poolScratch.Clear();
                foreach (Span o in p.Members)
                    if (ReferenceEquals(o.Pool, p) && !_saveShares.ContainsKey(o))
                    { _saveShares[o] = 0; _poolScratch.Add(o); }
                long store = p.Gain;
                {
                    int n = _poolScratch.Count;
                    // n falls by one per member, and each share is taken from what remains. The
                    // sum of the shares is then exactly the gain, as long as ShareOf never returns
                    // more than store.
                    for (int i = 0; i < _poolScratch.Count; i++)
                    {
                        long got = ShareOf(store, n);
                        store -= got;
                        _saveShares[_poolScratch[i]] = got;
                        n--;
                    }
                }
            }
            return _saveShares.TryGetValue(s, out long v) ? v : 0;
        }

        /// <summary>The persisted flow of one link, and whether it is worth
        /// writing.</summary>
        private bool Saved(Link link, out long flow)
        {
            flow = 0;
            // Dead, held and sea-to-sea links are never written.
            if (link.Dead || link.HeldIn != 0
                || sHeldSpan[link.A.Id] || sHeldSpan[link.B.Id]
                || (link.A.Sea && link.B.Sea)) return false;
            // Awake tiles keep their live measurement; resting ones their
            // frozen amount.
            flow = link.A.Col.Tile.Awake || link.B.Col.Tile.Awake
                ? (long)Math.Round(link.Q * Dt * 1e6) : link.Frozen;
            return flow != 0;
        }
    }
}
