/*
 * Builds log text from arrival, settle, standing and fall records, one method per record kind,
 * plus a multi-line per-frame trace. No method reads or writes instance state; each one reads only
 * the record or values passed in and returns a string. The shared helpers (Fmt, ParentLabel,
 * DescribeAnchor, FormatDeparture, FormatSupport) are composed into the larger lines, so the same
 * fields read the same way under the [Arrival], [ArrivalTrace], [Standing] and [Fall] prefixes.
 * Verdicts come from fixed thresholds: 0.05m for drift and axis mismatch, and 1.5m below the last
 * ground for a mid-fall departure.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Extensions.Logging;
using UnityEngine;

namespace IF.Unity.Spatial.Scripts
{
    /// <summary>
    /// The human reading of an ArrivalReport, an ArrivalOutcome, a
    /// StandingIncident and a FallIncident: one log line each.
    /// </summary>
    public class ArrivalDiagnostics
    {
        public bool Enabled;

        /// <summary>
        /// One placement, explained.
        ///
        /// axisGround is compared with ground: a difference above 0.05m, or no
        /// axis ground at all, is reported as MISMATCH.
        /// </summary>
        public string Format(ArrivalReport report)
        {
            // The anchor text is built before any branch because all three returned lines include
            // it.
            string anchor = report.AnchorFound
                ? $"anchor={report.AnchorName} {report.AnchorStatus}"
                : "anchor=NONE(destination will not be held still)";

            // The probe-off line leaves out ground, margin, sweep and support, keeping only the
            // transient, the anchor, the departure and the requested and placed positions.
            if (!report.ProbeRan)
            {
                // Ground verdicts mean nothing when the probe is off, so say
                // explicitly that it did not run.
                return $"[Arrival] {report.Transient} probe=OFF(exact) {anchor} "
                    + $"{FormatDeparture(report)} "
                    + $"requested={Fmt(report.Requested)} placed={Fmt(report.Placed)}";
            }

            // With no ground, the sweep counts and layer mask still print, so a sweep with zero
            // hits can be told from one whose hits were all unusable. The mask prints as eight hex
            // digits; for example, 256 becomes 0x00000100.
            if (!report.GroundFound)
            {
                return $"[Arrival] {report.Transient} ground=NONE {anchor} "
                    + $"sweep={report.SweepHits}hits/{report.UsableHits}usable "
                    + $"mask=0x{report.LayerMask:X8} "
                    + $"{FormatDeparture(report)} "
                    + $"requested={Fmt(report.Requested)} placed={Fmt(report.Placed)} "
                    + $"-> nothing under the destination; it will fall";
            }

            // The 0.0001 tolerance keeps float noise from flagging a clamp. Requested 0.10 with
            // applied 0.04 prints CLAMPED with the headroom, while applied 0.09999 does not.
            string clamp = report.AppliedMargin < report.RequestedMargin - 0.0001f
                ? $" CLAMPED(headroom={report.Headroom:F2})"
                : string.Empty;

            string axisVerdict;
            if (!report.AxisGroundFound)
            {
                axisVerdict = "axisGround=NONE(MISMATCH: nothing directly under the arrival)";
            }
            else
            {
                // The delta is signed, axis minus ground. Ground 1.00 with axis 1.20 gives 0.20,
                // which is above 0.05, so the line reads MISMATCH by 0.20; a delta of exactly 0.05
                // passes.
                float delta = report.AxisGroundY - report.GroundY;
                axisVerdict = Mathf.Abs(delta) > 0.05f
                    ? $"axisGround={report.AxisGroundY:F2}(MISMATCH by {delta:F2})"
                    : $"axisGround={report.AxisGroundY:F2}";
            }

            // The full line carries the margin as applied/requested, for example margin=0.04/0.10
            // followed by the clamp note, then the anchor, sweep counts, support, departure and
            // both positions.
            return $"[Arrival] {report.Transient} ground={report.GroundY:F2} {axisVerdict} "
                + $"margin={report.AppliedMargin:F2}/{report.RequestedMargin:F2}{clamp} {anchor} "
                + $"sweep={report.SweepHits}hits/{report.UsableHits}usable {FormatSupport(report)} "
                + $"{FormatDeparture(report)} "
                + $"requested={Fmt(report.Requested)} placed={Fmt(report.Placed)}";
        }

        /// <summary>
        /// support=name(root=root,ANCHOR|NOT-THE-ANCHOR...): names what was
        /// physically under the avatar and whether it is the held anchor.
        /// </summary>
        public string FormatSupport(ArrivalReport report)
        {
            // Null and empty names are treated alike, so a support without a name never reaches
            // the role text.
            if (string.IsNullOrEmpty(report.SupportName))
            {
                return "support=UNKNOWN";
            }

            // SupportIsAnchor decides only the role label; the name and root print either way.
            string role = report.SupportIsAnchor
                ? "ANCHOR"
                : "NOT-THE-ANCHOR(the hold does not cover what it is standing on)";
            return $"support={report.SupportName}(root={report.SupportRoot},{role})";
        }

        /// <summary>
        /// The per-frame table of one settle window, one row per frame.
        /// </summary>
        public string FormatFrames(
            string transient,
            IReadOnlyList<ArrivalFrame> frames,
            int count)
        {
            StringBuilder sb = new StringBuilder();
            // The header always goes out, with the caller's count and the column order that every
            // row follows, even when there are no rows.
            sb.Append("[ArrivalTrace] ").Append(transient).Append(' ').Append(count)
                .AppendLine(" frames. Columns: t y grounded parent carrierMoved carrierDY parentChanged parentIsAnchor support supportY supportDist isAnchor anchorY");
            // A null list gives just the header line.
            if (frames == null)
            {
                return sb.ToString();
            }

            // Rows are capped by both count and the list's size. Count 120 with 90 frames prints
            // 90 rows while the header still says 120; count 30 with 90 frames prints only the
            // first 30.
            int rows = Mathf.Min(count, frames.Count);
            for (int i = 0; i < rows; i++)
            {
                ArrivalFrame f = frames[i];
                // Flags print as 1 or 0. carrierMoved prints the length of the carrier's step and
                // carrierDY only its Y part. An infinite support distance prints as inf, and a NaN
                // anchor height as untracked.
                sb.Append("  t=").Append(f.T.ToString("F3"))
                    .Append(" y=").Append(f.Y.ToString("F2"))
                    .Append(" grounded=").Append(f.Grounded ? '1' : '0')
                    .Append(" parent=").Append(ParentLabel(f.ParentName, f.ParentId))
                    .Append(" carrierMoved=").Append(f.CarrierMoved.magnitude.ToString("F2"))
                    .Append(" carrierDY=").Append(f.CarrierMoved.y.ToString("F2"))
                    .Append(" parentChanged=").Append(f.ParentChanged ? '1' : '0')
                    .Append(" parentIsAnchor=").Append(f.ParentIsArrivalAnchor ? '1' : '0')
                    .Append(" support=").Append(string.IsNullOrEmpty(f.SupportName) ? "NOTHING-BELOW" : f.SupportName)
                    .Append(" supportY=").Append(f.SupportY.ToString("F2"))
                    .Append(" supportDist=").Append(float.IsPositiveInfinity(f.SupportDistance) ? "inf" : f.SupportDistance.ToString("F2"))
                    .Append(" isAnchor=").Append(f.SupportIsAnchor ? '1' : '0')
                    .Append(" anchorY=").Append(float.IsNaN(f.AnchorY) ? "untracked" : f.AnchorY.ToString("F2"))
                    .AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// One completed settle window, as SETTLED or NEVER SETTLED.
        /// </summary>
        public string Format(ArrivalOutcome outcome)
        {
            // The anchor text comes from the shared describer, so settle and standing lines read
            // the anchor the same way.
            string anchor = DescribeAnchor(
                outcome.AnchorTracked, outcome.AnchorAlive, outcome.AnchorDrift, outcome.AnchorName);

            // The rise is signed. Arriving at Y 2.00 and ending at 1.40 gives dY=-0.60, so a
            // negative value means the avatar ended lower.
            float rise = outcome.EndedAt.y - outcome.ArrivedAt.y;
            string metrics = $"dY={rise:F2} lowestY={outcome.LowestY:F2} "
                + $"airborne={outcome.AirborneSeconds:F2}s groundLosses={outcome.GroundLosses} "
                + $"longestGrounded={outcome.LongestGrounded:F2}s";

            string departureCarrier = DescribeDepartureCarrier(outcome);

            // A landed window prints only its duration and metrics; an unlanded one also prints
            // the arrival and current positions for comparison.
            if (outcome.Landed)
            {
                return $"[Arrival] {outcome.Transient} SETTLED after {outcome.Seconds:F2}s "
                    + $"{metrics} {anchor} {departureCarrier}";
            }

            return $"[Arrival] {outcome.Transient} NEVER SETTLED in {outcome.Seconds:F2}s "
                + $"arrived={Fmt(outcome.ArrivedAt)} now={Fmt(outcome.EndedAt)} "
                + $"{metrics} {anchor} {departureCarrier}";
        }

        /// <summary>
        /// Names what stood the avatar down, and whether its anchor was removed,
        /// moved or held still.
        /// </summary>
        public string Format(StandingIncident incident)
        {
            string anchor = DescribeAnchor(
                incident.AnchorTracked, incident.AnchorAlive, incident.AnchorDrift, incident.AnchorName);

            string verdict;
            // Removal is tested before drift because a destroyed anchor's drift means nothing. An
            // untracked anchor falls through to the held-still verdict.
            if (incident.AnchorTracked && !incident.AnchorAlive)
            {
                verdict = "PLATFORM WAS REMOVED WHILE IT STOOD THERE "
                    + "(not layout motion - the facility no longer exists, and nothing moved the avatar off it)";
            }
            else if (incident.AnchorTracked && incident.AnchorDrift.magnitude > 0.05f)
            {
                // This is reached only when the anchor is tracked, alive and has drifted strictly
                // over 0.05m. A drift of (0.03,0.04,0) has a length of exactly 0.05 and goes to
                // held still instead.
                verdict = "PLATFORM MOVED OUT FROM UNDER IT (the hold was released while it stood there)";
            }
            else
            {
                verdict = "platform held still (so this was not the layout moving it)";
            }

            // dY is now minus stood, so a drop prints negative. The parent's arrival-anchor flag
            // prints as 1 or 0.
            return $"[Standing] {incident.Transient} {incident.Reason} "
                + $"{incident.SecondsSinceSettled:F2}s after settling. "
                + $"stood={Fmt(incident.StoodAt)} now={Fmt(incident.NowAt)} "
                + $"dY={incident.NowAt.y - incident.StoodAt.y:F2} "
                + $"parent={ParentLabel(incident.ParentName, incident.ParentId)}"
                + $"(isArrivalAnchor={(incident.ParentIsArrivalAnchor ? "1" : "0")}) "
                + $"{anchor} -> {verdict}";
        }

        /// <summary>
        /// One line for whatever the arrival record knows about the anchor.
        /// DESTROYED is kept separate from UNTRACKED.
        /// </summary>
        public string DescribeAnchor(bool tracked, bool alive, Vector3 drift, string name)
        {
            // The checks run tracked first, then alive, so an untracked anchor never reports
            // DESTROYED even when alive is false.
            if (!tracked)
            {
                return "anchorDrift=UNTRACKED";
            }

            if (!alive)
            {
                return $"anchor=DESTROYED({name} no longer exists - the platform was removed, NOT held still; drift is meaningless here)";
            }

            // Drift prints per axis and as a three-decimal length; for example, (0.03,0.04,0)
            // gives |0.050m|.
            return $"anchorDrift={Fmt(drift)} |{drift.magnitude:F3}m| ({name})";
        }

        public string FormatDeparture(ArrivalReport report)
        {
            // An unknown departure returns before the last-ground value is read.
            if (!report.DepartureKnown)
            {
                return "departed=UNKNOWN";
            }

            // A departure more than 1.5m below the last ground was taken
            // mid-fall, so it is named as such.
            if (float.IsNaN(report.DepartedLastGroundY))
            {
                // NaN marks a departure with no last ground, so only the departure point prints.
                return $"departed={Fmt(report.Departed)}";
            }

            // The drop is last ground minus departure height. Last ground 10.00 with a departed Y
            // of 7.20 gives 2.80, which is over 1.5, so the line says FROM-MID-FALL; a drop of
            // exactly 1.50 prints lastGround instead.
            float drop = report.DepartedLastGroundY - report.Departed.y;
            if (drop > 1.5f)
            {
                return $"departed={Fmt(report.Departed)} FROM-MID-FALL({drop:F2}m below last ground {report.DepartedLastGroundY:F2})";
            }

            return $"departed={Fmt(report.Departed)} lastGround={report.DepartedLastGroundY:F2}";
        }

        /// <summary>
        /// One fall, with its last support, both parents, the anchor drift
        /// and a verdict on why it happened.
        /// </summary>
        public string Format(FallIncident fall)
        {
            // The drop is positive when below the last ground; last ground 5.00 with now at 0.50
            // prints FELL 4.50m.
            float drop = fall.LastGroundY - fall.NowAt.y;
            string teleport = fall.InterruptedByTeleport
                ? " (INTERRUPTED BY A TELEPORT - it was still falling when the next port fired)"
                : string.Empty;

            string verdict;
            string support;
            // The verdict chain runs in order and the first match wins: no tracked support, then
            // destroyed support, then support drift over 0.05m, then held-anchor drift over 0.05m,
            // then the still case.
            if (!fall.SupportTracked)
            {
                support = "lastSupport=UNKNOWN(not grounded on anything since the last teleport)";
                verdict = "no support recorded, so read the trace below";
            }
            else if (!fall.SupportAlive)
            {
                support = $"lastSupport={fall.SupportName}(root={fall.SupportRoot},DESTROYED)";
                verdict = "PLATFORM WAS REMOVED WHILE IT STOOD THERE";
            }
            else if (fall.SupportDrift.magnitude > 0.05f)
            {
                support = $"lastSupport={fall.SupportName}(root={fall.SupportRoot},MOVED {Fmt(fall.SupportDrift)} |{fall.SupportDrift.magnitude:F2}m|)";
                verdict = "PLATFORM MOVED OUT FROM UNDER IT";
            }
            else if (fall.AnchorTracked && fall.AnchorDrift.magnitude > 0.05f)
            {
                // The support is a different object from the one being held,
                // and the held one moved.
                support = $"lastSupport={fall.SupportName}(root={fall.SupportRoot},still)";
                // This is reached only when the support drifted 0.05m or less, so the object that
                // moved is the held anchor rather than the support.
                verdict = "THE ARRIVAL ANCHOR MOVED, THE SUPPORT DID NOT - "
                    + "the sweep landed on a neighbour, so the platform this arrival held is not the platform it stood on";
            }
            else
            {
                support = $"lastSupport={fall.SupportName}(root={fall.SupportRoot},still)";
                verdict = "platform did not move - it walked off, or fell through a surface that was still there";
            }

            // An empty hold state prints as UNKNOWN; otherwise the state string goes inside
            // hold[...] as given.
            string held = string.IsNullOrEmpty(fall.SupportHoldState)
                ? "hold=UNKNOWN(not a layout anchor)"
                : $"hold[{fall.SupportHoldState}]";

            // NaN seconds means there is no arrival to measure from, and the anchor name is then
            // left out.
            string sinceArrival = float.IsNaN(fall.SecondsSinceArrival)
                ? "sinceArrival=NONE"
                : $"sinceArrival={fall.SecondsSinceArrival:F2}s(anchor={fall.LastArrivalAnchor})";

            // The two parents, side by side: the one now and the one at the
            // last ground.
            string parentNow = ParentLabel(fall.ParentName, fall.ParentId)
                + $"(isArrivalAnchor={(fall.ParentIsArrivalAnchor ? "1" : "0")})";
            // Both parent labels use ParentLabel, so a missing parent reads SCENE-ROOT in either
            // position.
            string parentAtGround = ParentLabel(fall.ParentAtGroundName, fall.ParentAtGroundId)
                + $"(isArrivalAnchor={(fall.ParentAtGroundIsArrivalAnchor ? "1" : "0")})";

            // Unlike DescribeAnchor, this ignores whether the anchor is alive and prints the drift
            // length to two decimals.
            string anchor = fall.AnchorTracked
                ? $"anchorDrift={Fmt(fall.AnchorDrift)} |{fall.AnchorDrift.magnitude:F2}m|"
                : "anchorDrift=UNTRACKED";

            // The field order is: drop and airborne time, teleport note, last ground and position,
            // both parents, support, anchor drift, hold, time since arrival, and then the verdict
            // after the arrow.
            return $"[Fall] {fall.Transient} FELL {drop:F2}m below its last ground in {fall.AirborneSeconds:F2}s{teleport} "
                + $"lastGroundY={fall.LastGroundY:F2} now={Fmt(fall.NowAt)} "
                + $"parentAtGround={parentAtGround} parentNow={parentNow} "
                + $"{support} {anchor} {held} {sinceArrival} -> {verdict}";
        }

        public string ParentLabel(string name, int id)
        {
            // A null or empty name means no parent and shows as SCENE-ROOT with no id. Otherwise
            // name and id are joined with #; for example, Lift and 12 give Lift#12.
            return string.IsNullOrEmpty(name) ? "SCENE-ROOT" : $"{name}#{id}";
        }

        /// <summary>
        /// The carrier the avatar departed on: its label, how long it held the
        /// avatar and its largest and platform steps in Y.
        /// </summary>
        private string DescribeDepartureCarrier(ArrivalOutcome outcome)
        {
            // An untracked carrier gives NONE and skips every other carrier field.
            if (!outcome.DepartureCarrierTracked)
            {
                return "departureCarrier=NONE";
            }

            // heldFor counts frames rather than seconds, hence the f suffix.
            return $"departureCarrier={ParentLabel(outcome.DepartureCarrierName, outcome.DepartureCarrierId)}"
                + $"(isArrivalAnchor={(outcome.DepartureCarrierIsArrivalAnchor ? "1" : "0")}) "
                + $"heldFor={outcome.DepartureCarrierFrames}f "
                + $"maxStepDY={outcome.DepartureCarrierMaxStepY:F2} "
                + $"platformStepDY={outcome.DepartureCarrierPlatformStepY:F2}";
        }

        private static string Fmt(Vector3 v)
        {
            // Each axis gets two decimals; (1.234, 0, -5) prints (1.23,0.00,-5.00).
            return $"({v.x:F2},{v.y:F2},{v.z:F2})";
        }
    }
}
