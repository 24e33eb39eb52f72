using System;

namespace CysaRa.Content {
  // Pure math for the hand.
  internal static class UltrahandMath {
    internal const string Call = "MP_Ultrahand";
    internal const string FuseKey = "MP_fuse";
    internal const int OpOwn = 1, OpHold = 2, OpLet = 3;
    internal const float Reach = 12f, HoldLeast = 2f, HoldMost = 16f;
    internal const float ScrollStep = 0.5f;
    internal const float PlayerGap = 0.8f;
    internal const float TurnRate = 90f, SnapAngle = 15f, TiltStep = 15f;
    internal const float FreeTurn = 0.3f, FreeMost = 45f;
    internal const float GlueGap = 0.6f;
    internal const float Stiff = 36f, Damp = 12f, PullMost = 60f;
    internal const float SpinRate = 8f, SpinMost = 10f;
    internal const float SizeMost = 20f;
    internal const float WeightDefault = 800f, WeightLeast = 10f, WeightMost = 20000f;
    internal const float StaminaMost = 20f, PerKilos = 100f;
    internal const float SendEvery = 0.1f, HoldLasts = 0.5f, AskEvery = 1f;
    internal const float GlueSettle = 1f, PieceFollow = 12f;
    internal const float AnswerSeconds = 6f;
    internal const float RecallTick = 0.1f;
    internal const int RecallSlots = 80;
    internal const float RecallFresh = 10f, RecallCooldown = 4f;
    internal const float RecallStamina = 10f, RecallWaitOwner = 1.5f;
    // Smallest gap that counts as the held piece actually moving.
    internal const float MovedLeast = 0.02f;
    // Limits of the upward step: how far a roof may be, the room needed above
    // the head, and the thickest roof a step may rise through.
    internal const float AscendReach = 12f, AscendRoom = 2.2f, AscendThickest = 8f;
    internal const float AscendCooldown = 3f;
    internal const float StandableLeast = 0.6f;
    internal const float FadeSeconds = 0.3f;
    // The fuse percent: its least and most, the bonus for a trophy, the
    // health that buys one percent, and how near the hand must be.
    internal const float FuseLeast = 10f, FuseMost = 30f, FuseTrophy = 5f;
    internal const float FuseHealthStep = 50f, FuseNear = 3f;
    // Damage types, in game order; zero is none.
    internal const int None = 0, Fire = 1, Frost = 2, Lightning = 3, Poison = 4, Spirit = 5;
    internal const int Blunt = 6, Slash = 7, Pierce = 8;

    internal static float Clamp(float value, float least, float most) {
      // .NET Math.Max and Math.Min pass NaN through, so NaN is mapped to the least value before
      // them.
      if (float.IsNaN(value)) return least;
      return Math.Max(least, Math.Min(most, value));
    }

    // What the builder can lift: the wanted weight within its bounds, or the
    // default 800 kilos when the value is not a number.
    internal static float WeightLimit(float wanted) {
      // An infinite wish falls back to the default rather than being clamped to the top.
      if (float.IsNaN(wanted) || float.IsInfinity(wanted)) return WeightDefault;
      return Clamp(wanted, WeightLeast, WeightMost);
    }
    // Stamina drained per second for every hundred kilos in hand; anything
    // that is not a number drains nothing, and negatives clamp to zero.
    internal static float StaminaRate(float wanted) {
      // An infinite rate also drains nothing, so a bad setting cannot empty stamina instantly.
      if (float.IsNaN(wanted) || float.IsInfinity(wanted)) return 0f;
      return Clamp(wanted, 0f, StaminaMost);
    }

    internal static bool Liftable(float mass, float size, float limit) {
      // A NaN size fails the size test, and a mass of zero or less is never liftable.
      if (float.IsNaN(mass) || float.IsNaN(size) || mass <= 0f) return false;
      return mass <= WeightLimit(limit) && size <= SizeMost;
    }

    // What one frame of holding costs in stamina: the per-second rate for
    // every hundred kilos, over at most one second; nothing for an empty
    // hand or a frame with no time in it.
    internal static float StaminaCost(float mass, float rate, float dt) {
      if (!(mass > 0f) || !(dt > 0f) || float.IsInfinity(mass)) return 0f;
      // For example, 800 kg at rate 5 over a 0.02 s frame costs 5 · 8 · 0.02 = 0.8 stamina. A long
      // stall is charged as one second at most.
      return StaminaRate(rate) * mass / PerKilos * Math.Min(dt, 1f);
    }

    // The distance that follows the cursor, kept between the floor and the
    // most; the floor when unset.
    internal static float HoldDistance(float wanted, float least) {
      // The floor is never below HoldLeast and never above HoldMost. A NaN or infinite least falls
      // back to HoldLeast.
      float floor = Math.Max(HoldLeast, float.IsNaN(least) || float.IsInfinity(least) ? HoldLeast : Math.Min(least, HoldMost));
      if (float.IsNaN(wanted) || float.IsInfinity(wanted)) return floor;
      return Math.Max(floor, Math.Min(HoldMost, wanted));
    }
    // One wheel notch per call; positive pushes the piece farther.
    internal static float Scroll(float distance, float wheel, float least) {
      // A NaN or zero wheel still passes through HoldDistance, so an out-of-range distance is
      // pulled back into range.
      if (float.IsNaN(wheel) || wheel == 0f) return HoldDistance(distance, least);
      return HoldDistance(distance + (wheel > 0f ? ScrollStep : -ScrollStep), least);
    }
    // The distance kept from the player: the piece's extent, capped, plus a
    // fixed gap.
    internal static float Gap(float extent) {
      // A negative or NaN extent adds nothing, so the gap is at least PlayerGap, which is 0.8.
      return (float.IsNaN(extent) || extent < 0f ? 0f : Math.Min(extent, SizeMost)) + PlayerGap;
    }

    // Damped spring toward a target position: velocity already at the target
    // and position there gives zero. Velocity is in the same units as target.
    internal static float Pull(float position, float velocity, float target) {
      return Stiff * (target - position) - Damp * velocity;
    }
    internal static void Pull3(float px, float py, float pz, float vx, float vy, float vz,
      float tx, float ty, float tz, out float ax, out float ay, out float az) {
      ax = Pull(px, vx, tx); ay = Pull(py, vy, ty); az = Pull(pz, vz, tz);
      float size = (float)Math.Sqrt(ax * ax + ay * ay + az * az);
      // An overflowing or NaN pull is dropped entirely, so one bad frame cannot fling the piece.
      if (float.IsNaN(size) || float.IsInfinity(size)) { ax = 0f; ay = 0f; az = 0f; return; }
      // The whole vector is scaled, so the pull keeps its direction and only its strength is
      // capped at PullMost.
      if (size > PullMost) { float shrink = PullMost / size; ax *= shrink; ay *= shrink; az *= shrink; }
    }
    // Angular velocity (radians per second about each axis) that turns a piece
    // by the rotation d, capped; nothing for a rotation too small to matter.
    internal static void Spin(float dx, float dy, float dz, float dw,
      out float wx, out float wy, out float wz) {
      wx = 0f; wy = 0f; wz = 0f;
      // A quaternion and its negation are the same rotation. Making w non-negative picks the
      // shorter way round, so the angle is never more than half a turn.
      if (dw < 0f) { dx = -dx; dy = -dy; dz = -dz; dw = -dw; }
      float vector = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
      if (float.IsNaN(vector) || float.IsNaN(dw) || vector < 1e-6f) return;
      // The angle is 2·atan2(|v|, w). A quarter turn (1.571 rad) times SpinRate 8 gives 12.57,
      // which is capped at 10 rad/s.
      float turn = Math.Min(2f * (float)Math.Atan2(vector, dw) * SpinRate, SpinMost);
      // Dividing by the vector's length gives the unit axis, which is then scaled by the capped
      // rate.
      wx = dx / vector * turn; wy = dy / vector * turn; wz = dz / vector * turn;
    }

    // Nearest snap angle, in degrees, in [0, 360).
    internal static float Snap(float degrees) {
      if (float.IsNaN(degrees) || float.IsInfinity(degrees)) return 0f;
      // Rounding comes before the modulo, and Math.Round rounds halves to even. For example, -8
      // becomes -15 and then 345, 7.5 becomes 0, and 22.5 becomes 30.
      float turned = (float)Math.Round(degrees / SnapAngle) * SnapAngle % 360f;
      return turned < 0f ? turned + 360f : turned;
    }
    // Degrees per second for the held Q/E keys; with the snap key the step is
    // fixed and fires once per press.
    internal static float TurnStep(bool left, bool right, bool snap, bool leftDown, bool rightDown, float dt) {
      // When both keys or neither key went down this frame, the turns cancel to nothing.
      if (snap) return leftDown == rightDown ? 0f : (leftDown ? -SnapAngle : SnapAngle);
      if (left == right || !(dt > 0f)) return 0f;
      // The frame time is capped at SendEvery, so one frame turns at most 90 · 0.1 = 9 degrees.
      return (left ? -TurnRate : TurnRate) * Math.Min(dt, SendEvery);
    }
    internal static float Tilt(float wheel) {
      if (float.IsNaN(wheel) || wheel == 0f) return 0f;
      return wheel > 0f ? TiltStep : -TiltStep;
    }
    // The one axis of free turn, in degrees: each mouse count turns it three
    // tenths of a degree, within 45 degrees either way.
    internal static float Free(float mouse) {
      if (float.IsNaN(mouse) || float.IsInfinity(mouse)) return 0f;
      // For example, 100 counts give 30 degrees, and 200 counts are capped at 45.
      return Clamp(mouse * FreeTurn, -FreeMost, FreeMost);
    }

    // Close enough for the hand to join to a piece; a negative gap is invalid.
    internal static bool CloseEnough(float gap) { return !float.IsNaN(gap) && gap >= 0f && gap <= GlueGap; }

    // The fraction of the gap the held piece's center closes in one frame,
    // frame-rate independent.
    internal static float Follow(float dt) {
      if (!(dt > 0f)) return 0f;
      // The exponential form makes two half frames close the same share of the gap as one whole
      // frame. At dt = 1/60, 1 - e^-0.2 ≈ 0.18. Frames longer than AskEvery count as one second,
      // which closes almost all of the gap.
      return 1f - (float)Math.Exp(-PieceFollow * Math.Min(dt, AskEvery));
    }

    // The log's head after one more slot, wrapping at the end of the ring;
    // a negative head starts at the first slot.
    internal static int Next(int head) {
      // Wrapping keeps the head within 0 to 79, so the oldest slot is overwritten next.
      return head < 0 ? 0 : (head + 1) % RecallSlots;
    }
    // The log's length after one more slot, however many have been filled.
    internal static int Grow(int count) {
      // The count stops at RecallSlots once the ring has wrapped and never drops below zero.
      return Math.Max(0, Math.Min(RecallSlots, count + 1));
    }
    // The slot a rewind lands on from the head, that many back: zero is the
    // head itself, a count too large stops at the oldest, and an empty log
    // or a negative head names nobody.
    internal static int Back(int head, int count, int back) {
      if (count <= 0 || head < 0) return -1;
      // Back is held to count - 1 so a rewind never reaches slots that were never filled.
      back = Math.Max(0, Math.Min(Math.Min(count, RecallSlots) - 1, back));
      // C#'s % keeps the sign of the left side, so a step back past slot zero gives a negative
      // remainder that is shifted into the ring. For example, head 2 and back 5 give -3, which
      // becomes 77.
      int slot = (head - back) % RecallSlots;
      return slot < 0 ? slot + RecallSlots : slot;
    }
    // Whether the gap is big enough to say the piece is really being moved.
    internal static bool Moved(float gap) { return !float.IsNaN(gap) && gap > MovedLeast; }
    // Whether the moment of a server frame is still worth taking back, in
    // seconds since the server last moved the piece.
    internal static bool Fresh(float now, float lastMoved) {
      // A time earlier than the last move, or a NaN last move, is not fresh.
      return !float.IsNaN(lastMoved) && now >= lastMoved && now - lastMoved <= RecallFresh;
    }
    // Whether the cooldown window since the last rewind has passed.
    internal static bool Ready(float now, float readyAt) {
      // A NaN readyAt means no rewind has been scheduled, so the hand is ready.
      return float.IsNaN(readyAt) || now >= readyAt;
    }
    // The time span the frames of the log cover.
    internal static float RewindSpan(int count) {
      // A full log of 80 slots covers 79 ticks, which is 7.9 seconds. One frame or none spans
      // nothing.
      return count > 1 ? (Math.Min(count, RecallSlots) - 1) * RecallTick : 0f;
    }
    // The log's cursor after one tick of the rewind: zero at the head,
    // growing one frame per tenth second, held at the oldest one; a negative
    // or NaN cursor begins again at the head.
    internal static float Cursor(float cursor, float dt, int count) {
      // With an empty log, last is zero, so the cursor stays at the head.
      float last = Math.Max(0, Math.Min(count, RecallSlots) - 1);
      if (float.IsNaN(cursor) || cursor < 0f) cursor = 0f;
      if (!(dt > 0f)) return Math.Min(cursor, last);
      // The cursor advances one slot per RecallTick, so 0.25 s moves it 2.5 slots. It stops at the
      // oldest filled slot.
      return Math.Min(last, cursor + dt / RecallTick);
    }

    // Whether solid rock sits within the reach above the held head.
    internal static bool RoofNear(float headY, float roofY) {
      return !float.IsNaN(roofY) && roofY > headY && roofY - headY <= AscendReach;
    }
    // Whether a face is flat enough to stand on rather than a wall.
    internal static bool Standable(float normalY) {
      return !float.IsNaN(normalY) && normalY >= StandableLeast;
    }
    // Whether the rock that tops the roof is a ledge rather than the roof's
    // own uneven face: higher than the underside, and close enough.
    internal static bool OnTop(float roofUnderY, float topY) {
      // The 0.05 margin keeps small bumps on the roof's own underside from counting as a ledge
      // above it.
      return !float.IsNaN(topY) && topY > roofUnderY + 0.05f && topY - roofUnderY <= AscendThickest;
    }
    // Where the probes start: above the thickest roof plus the room needed.
    internal static float ProbeHeight() { return AscendThickest + AscendRoom; }
    // The gap between two ranges on one axis; ranges that overlap or touch
    // are at no distance at all.
    internal static float AxisGap(float aMin, float aMax, float bMin, float bMax) {
      return Math.Max(0f, Math.Max(aMin - bMax, bMin - aMax));
    }
    // The distance between two axis-aligned boxes.
    internal static float BoxGap(float aMinX, float aMinY, float aMinZ, float aMaxX, float aMaxY, float aMaxZ,
      float bMinX, float bMinY, float bMinZ, float bMaxX, float bMaxY, float bMaxZ) {
      float x = AxisGap(aMinX, aMaxX, bMinX, bMaxX);
      float y = AxisGap(aMinY, aMaxY, bMinY, bMaxY);
      float z = AxisGap(aMinZ, aMaxZ, bMinZ, bMaxZ);
      float gap = (float)Math.Sqrt(x * x + y * y + z * z);
      // A NaN distance is reported as the largest float, so it fails any nearness test.
      return float.IsNaN(gap) ? float.MaxValue : gap;
    }
    // How visible the guide is at time t: fading in, then out, then gone.
    internal static float FadeAlpha(float t) {
      if (float.IsNaN(t) || t <= 0f || t >= FadeSeconds * 2f) return 0f;
      // The alpha rises linearly to 1 at 0.3 s and falls back to 0 at 0.6 s. For example, t = 0.15
      // and t = 0.45 both give 0.5.
      return t < FadeSeconds ? t / FadeSeconds : 2f - t / FadeSeconds;
    }

    // What a ward's fuse is set to when the hand strikes it, as a whole
    // percent: the least, one more per step of health, plus the trophy bonus,
    // clamped to the window the hand allows.
    internal static int Percent(float health, bool trophy) {
      if (float.IsNaN(health) || float.IsInfinity(health) || health < 0f) health = 0f;
      // For example, 500 health gives 10 + 10 = 20, and 25 with a trophy. 2000 health would give
      // 50 and is clamped to 30. Negative, NaN or infinite health counts as zero.
      return (int)Math.Round(Clamp(FuseLeast + health / FuseHealthStep + (trophy ? FuseTrophy : 0f),
        FuseLeast, FuseMost));
    }

    // The element that hurts most; ties go to the earlier element in game
    // order, and no element at all is zero.
    internal static int Element(float fire, float frost, float lightning, float poison, float spirit) {
      float[] total = new float[] { fire, frost, lightning, poison, spirit };
      int worst = None; float most = 0f;
      for (int i = 0; i < total.Length; i++) {
        // A strictly larger value is needed to win, so ties keep the earlier element. Zero,
        // negative and NaN values never beat the starting zero. Index + 1 maps the array onto Fire
        // through Spirit.
        if (!float.IsNaN(total[i]) && total[i] > most) { most = total[i]; worst = i + 1; }
      }
      return worst;
    }
    // The physical type that hurts most; blunt wins ties, pierce must beat
    // slash, and slash is the fallback.
    internal static int Physical(float blunt, float slash, float pierce) {
      // Comparisons with NaN are false, so a NaN slash lets a positive blunt or pierce win only
      // through the explicit checks.
      if (!float.IsNaN(blunt) && blunt > 0f && blunt >= slash && blunt >= pierce) return Blunt;
      if (!float.IsNaN(pierce) && pierce > 0f && pierce > slash) return Pierce;
      return Slash;
    }
    // Whether the value is one of the damage types.
    internal static bool ValidElement(int element) { return element >= Fire && element <= Pierce; }
    // What a fuse reports to a ward, "element|percent|source": the element in
    // game order, the percent it was set to, and the source text with pipes
    // thrown out so the split stays intact.
    internal static string Encode(int element, int percent, string source) {
      if (!ValidElement(element)) return "";
      // A null source becomes empty text, so the encoded string always has three parts.
      string text = (source ?? "").Replace("|", "").Trim();
      int steps = (int)Clamp(percent, FuseLeast, FuseMost);
      return element + "|" + steps + "|" + text;
    }
    internal static bool Decode(string text, out int element, out int percent, out string source) {
      element = None; percent = None; source = "";
      if (string.IsNullOrEmpty(text)) return false;
      // Encode strips pipes from the source, so the third part is the whole source text. Any text
      // after a further pipe is not kept.
      string[] part = text.Split('|');
      int parsedElement, parsedPercent;
      // Both the element and the percent must parse, and the element must be a known damage type,
      // or no outputs are set beyond their defaults.
      if (part.Length < 2 || !int.TryParse(part[0], out parsedElement) || !int.TryParse(part[1], out parsedPercent) || !ValidElement(parsedElement))
        return false;
      element = parsedElement;
      // The percent is clamped again on read, so an out-of-window value from a ward still lands in
      // 10 to 30.
      percent = (int)Clamp(parsedPercent, FuseLeast, FuseMost);
      source = part.Length > 2 ? part[2] : "";
      return true;
    }
    // The damage a percentage of a total adds to a blow: nothing when the
    // total is not positive, otherwise the clamped percent of it.
    internal static float Bonus(float total, int percent) {
      // Percent is divided by PerKilos, which is 100. For example, a total of 40 at 20 percent
      // adds 8.
      return float.IsNaN(total) || float.IsInfinity(total) || total <= 0f ? 0f : total * Clamp(percent, FuseLeast, FuseMost) / PerKilos;
    }
    // A melee weapon of one of the item types with one of the melee skills.
    internal static bool Melee(int itemType, int skill) {
      bool tool = itemType == 3 || itemType == 14 || itemType == 22;
      bool edged = skill == 1 || skill == 2 || skill == 3 || skill == 4 || skill == 5 || skill == 7 || skill == 11;
      return tool && edged;
    }
  }
}
