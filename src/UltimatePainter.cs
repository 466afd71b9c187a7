/*
 * Builds the procedural vector drawings for a set of abilities and their interface: looping
 * preview cards, row icons, in-world effects, warnings and a HUD gauge. Every routine writes
 * shapes into an ArtMesh through its Rect, Disc, Ring, Line and Polygon calls, and the animated
 * ones turn a time or age value into blend factors that drive positions, sizes and alpha. Cards
 * fold time into a loop phase (time % 3, or % 4 for the supernova card) and open and close timed
 * windows inside it. Routines that own a whole mesh, such as cards, warnings and explosions, Clear
 * it first, while icons and per-projectile pieces such as bullets, smoke, reticles and beams only
 * append, so callers can stack several into one mesh. Shared helpers such as Quill, Curve, Trefoil
 * and the face painters, plus the static palette, are reused throughout.
 */
using System;

namespace PeltaRio
{
	internal static class UltimatePainter
	{
		/// <summary>
		/// Private palette entries. Each is built with a last channel of 1, so all start opaque,
		/// and routines fade them through .Alpha where needed.
		/// </summary>
		static readonly Pigment GunMetal = new Pigment(0.13f, 0.17f, 0.18f, 1f);
		static readonly Pigment GunEdge = new Pigment(0.42f, 0.51f, 0.51f, 1f);
		static readonly Pigment GunOlive = new Pigment(0.24f, 0.3f, 0.17f, 1f);
		static readonly Pigment Jade = new Pigment(0.25f, 0.67f, 0.39f, 1f);
		static readonly Pigment Mint = new Pigment(0.7f, 0.88f, 0.61f, 1f);
		static readonly Pigment InkBlue = new Pigment(0.025f, 0.065f, 0.1f, 1f);
		static readonly Pigment Teal = new Pigment(0.08f, 0.3f, 0.35f, 1f);
		static readonly Pigment PeekPink = new Pigment(0.92f, 0.08f, 0.57f, 1f);
		static readonly Pigment Cyan = new Pigment(0.18f, 0.86f, 0.94f, 1f);
		static readonly Pigment Ice = new Pigment(0.82f, 0.97f, 1f, 1f);
		static readonly Pigment Graphite = new Pigment(0.16f, 0.22f, 0.24f, 1f);
		/// <summary>
		/// These seven are internal, so other types in the same assembly can reuse them. Dark and
		/// Plate are the background and icon-plate tones used below.
		/// </summary>
		internal static readonly Pigment Dark = new Pigment(0.055f, 0.045f, 0.065f, 1f);
		internal static readonly Pigment Plate = new Pigment(0.15f, 0.105f, 0.13f, 1f);
		internal static readonly Pigment Red = new Pigment(0.97f, 0.12f, 0.055f, 1f);
		internal static readonly Pigment Orange = new Pigment(1f, 0.39f, 0.08f, 1f);
		internal static readonly Pigment Gold = new Pigment(0.98f, 0.69f, 0.25f, 1f);
		internal static readonly Pigment Cream = new Pigment(1f, 0.94f, 0.76f, 1f);
		internal static readonly Pigment Brass = new Pigment(0.46f, 0.31f, 0.23f, 1f);
		internal static readonly Pigment Smoke = new Pigment(0.13f, 0.12f, 0.15f, 1f);

		/// <summary>
		/// Clears the mesh and draws the rifle in model units spanning roughly x -0.93 to 1.5 and y
		/// -0.5 to 0.4, so it can be built into a scratch mesh and appended at any scale. bolt
		/// moves the bolt block right by bolt × 0.06. ArsenalCard passes a pulse between 0 and 1,
		/// and ArsenalIcon leaves it at 0.
		/// </summary>
		internal static void RifleModel(ArtMesh m, float bolt = 0f)
		{
			m.Clear();
			m.Rect(-0.62f, 0.09f, 0.3f, 0.055f, GunEdge);
			m.Polygon(GunMetal, -0.9f, -0.05f, -0.63f, -0.05f, -0.48f, 0.19f, -0.9f, 0.17f);
			m.Rect(-0.93f, -0.08f, 0.055f, 0.28f, GunEdge);
			m.Polygon(GunMetal, -0.38f, -0.05f, 0.34f, -0.05f, 0.43f, 0.19f, -0.3f, 0.22f);
			m.Rect(-0.31f, 0.2f, 0.6f, 0.07f, GunEdge);
			m.Rect(-0.19f, 0.24f, 0.06f, 0.15f, GunMetal);
			m.Rect(0.2f, 0.24f, 0.06f, 0.15f, GunMetal);
			m.Rect(-0.19f, 0.35f, 0.45f, 0.055f, GunMetal);
			m.Rect(0.3f, 0.04f, 0.64f, 0.19f, GunOlive);
			// Six dark slots 0.095 apart on the olive handguard; the last one starts at 0.36 + 5 ×
			// 0.095 = 0.835.
			for (int i = 0; i < 6; i++) m.Rect(0.36f + i * 0.095f, 0.08f, 0.045f, 0.11f, Dark);
			m.Line(0.33f, 0.24f, 0.92f, 0.24f, 0.035f, GunEdge);
			m.Rect(0.92f, 0.115f, 0.48f, 0.055f, GunEdge);
			m.Rect(1.38f, 0.095f, 0.12f, 0.095f, GunMetal);
			m.Polygon(GunMetal, 1.07f, 0.15f, 1.14f, 0.37f, 1.22f, 0.15f);
			m.Rect(1.11f, 0.34f, 0.065f, 0.05f, GunEdge);
			m.Polygon(GunMetal, -0.24f, -0.05f, -0.1f, -0.06f, -0.18f, -0.35f, -0.32f, -0.29f);
			m.Ring(0.01f, -0.11f, 0.1f, 0.024f, GunEdge, 3.2f, 3.1f, 24);
			m.Polygon(GunMetal, 0.12f, -0.04f, 0.3f, -0.05f, 0.35f, -0.29f, 0.24f, -0.5f, 0.09f, -0.45f, 0.17f, -0.27f);
			m.Line(0.18f, -0.11f, 0.23f, -0.28f, 0.014f, GunEdge);
			m.Line(0.24f, -0.3f, 0.17f, -0.42f, 0.013f, GunEdge);
			// The Dark block and its Cream face share the same bolt offset, so they move as one.
			// They are drawn after the receiver so they sit on top of it.
			m.Rect(-0.05f + bolt * 0.06f, 0.075f, 0.2f, 0.06f, Dark);
			m.Rect(-0.05f + bolt * 0.06f, 0.075f, 0.06f, 0.06f, Cream);
			m.Line(-0.27f, 0.015f, 0.26f, 0.015f, 0.017f, GunEdge);
		}

		/// <summary>
		/// Clears the mesh and draws the launcher tube in model units, like RifleModel. It has no
		/// animation input, so callers animate it only through where and how they append it.
		/// </summary>
		internal static void LauncherModel(ArtMesh m)
		{
			m.Clear();
			m.Rect(-0.86f, 0.005f, 1.92f, 0.32f, GunOlive);
			// The tube rect spans x -0.86 to 1.06 with centre height 0.165, so these two
			// elliptical discs cap both ends exactly.
			m.Disc(-0.86f, 0.165f, 0.11f, 0.16f, GunMetal, 32);
			m.Disc(1.06f, 0.165f, 0.1f, 0.16f, GunEdge, 32);
			m.Rect(-0.84f, 0.24f, 1.87f, 0.045f, new Pigment(0.42f, 0.48f, 0.29f, 1f));
			m.Rect(-0.47f, -0.04f, 0.12f, 0.41f, GunMetal);
			m.Rect(0.74f, -0.04f, 0.12f, 0.41f, GunMetal);
			m.Polygon(GunMetal, -0.12f, 0.01f, 0.04f, 0.01f, -0.02f, -0.29f, -0.17f, -0.25f);
			m.Rect(-0.01f, 0.32f, 0.08f, 0.15f, GunMetal);
			m.Rect(-0.09f, 0.43f, 0.29f, 0.1f, GunEdge);
			m.Disc(0.2f, 0.48f, 0.035f, 0.05f, Red, 16);
			m.Rect(0.31f, 0.085f, 0.24f, 0.1f, Dark);
			m.Polygon(Cream, 0.39f, 0.1f, 0.47f, 0.1f, 0.43f, 0.17f);
		}

		/// <summary>
		/// Paints a 3-second looping preview card, either the rifle or, when rocket is true, the
		/// launcher. The background rect shows the layout: y runs from -0.5 to 0.5 and x from -hw/2
		/// to hw/2, with hw = w / h. The weapon is built in a scratch ArtMesh, appended with an
		/// offset and scale, and then layered with phase-timed effects. A closing wipe repaints the
		/// background colour so the loop restart is hidden.
		/// </summary>
		internal static void ArsenalCard(ArtMesh m, float w, float h, float time, bool rocket)
		{
			m.Clear();
			m.Space(0f, 0f, h, h);
			// phase repeats every 3 seconds; for example, time 7.4 gives phase 1.4.
			float hw = w / h, phase = time % 3f;
			var model = new ArtMesh();
			// The same two colours are repeated in the final wipe, so the wipe matches a fresh
			// background.
			m.Rect(-hw / 2f, -0.5f, hw, 1f, rocket ? new Pigment(0.13f, 0.055f, 0.035f, 1f) : new Pigment(0.045f, 0.075f, 0.09f, 1f));
			if (!rocket)
			{
				// Eight slanted stripes, 0.28 apart from i = -3, each 0.1 wide and sheared 0.5 to
				// the right over the height, so both card edges are covered.
				for (int i = -3; i < 5; i++)
					m.Polygon(new Pigment(0.075f, 0.13f, 0.15f, 1f), i * 0.28f, -0.55f, i * 0.28f + 0.1f, -0.55f, i * 0.28f + 0.6f, 0.55f, i * 0.28f + 0.5f, 0.55f);
				// Two rows of ten short upright ticks, 0.065 apart, near the lower left.
				for (int row = 0; row < 2; row++)
					for (int c = 0; c < 10; c++) m.Line(-0.48f + c * 0.065f, -0.33f - row * 0.07f, -0.48f + c * 0.065f, -0.29f - row * 0.07f, 0.02f, new Pigment(0.36f, 0.32f, 0.21f, 1f));
				// Bolt pulses happen only while phase is between 0.86 and 1.35. sin((phase - 0.86)
				// × 18π) has a period of 1/9 s, negative halves are clamped to 0, and the 10th
				// power sharpens each hump into a brief spike. Humps start at 0.86, 0.971, 1.082,
				// 1.193 and 1.304, and the last is cut off at 1.35. The first peak is at phase
				// 0.888, where bolt reaches 1.
				float bolt = phase > 0.86f && phase < 1.35f ? (float)Math.Pow(Math.Max(0.0, Math.Sin((phase - 0.86f) * Math.PI * 18.0)), 10.0) : 0f;
				RifleModel(model, bolt);
				// The model shifts left by bolt × 0.018 as a recoil kick; at bolt 1 it sits 0.018
				// further left. 0.43 fills both diagonal slots and the cross slots are 0.
				m.Append(model, -0.14f - bolt * 0.018f, 0.13f, 0.43f, 0f, 0f, 0.43f);
				// The flash and the thin gold tracer appear only while the pulse is above 0.05, so
				// they blink once per bolt spike.
				if (bolt > 0.05f)
				{
					m.Polygon(Cream, 0.5f, 0.2f, 0.68f, 0.24f, 0.55f, 0.17f, 0.7f, 0.12f, 0.5f, 0.15f);
					m.Line(0.56f, 0.18f, 0.83f, 0.18f, 0.008f, Gold);
				}
				// Three ejected casings, launched 0.13 apart. Each flies while q is between 0 and
				// 0.65 on y = 0.2 + 0.65q - 0.7q². That arc peaks at q ≈ 0.464 with y ≈ 0.351 and
				// ends at y ≈ 0.327 when the casing disappears.
				for (int i = 0; i < 3; i++)
				{
					float q = phase - 0.92f - i * 0.13f;
					if (q > 0f && q < 0.65f) { float x = 0.03f + q * 0.22f, y = 0.2f + q * 0.65f - q * q * 0.7f; m.Line(x, y, x + 0.032f, y + 0.02f, 0.013f, Gold); }
				}
			}
			else
			{
				// Seven horizontal bands 0.16 apart across the full width of the rocket
				// background.
				for (int i = 0; i < 7; i++) m.Rect(-hw / 2f, -0.47f + i * 0.16f, hw, 0.045f, new Pigment(0.23f, 0.1f, 0.065f, 1f));
				LauncherModel(model);
				// Unlike the rifle's Append, the cross slots here are 0.22 and the first scale
				// slot is negative. The launcher is therefore not given the rifle's plain uniform
				// 0.43 scale.
				m.Append(model, 0.15f, -0.06f, -0.47f, 0.22f, 0.22f, 0.47f);
				// Laser-line alpha: the first factor opens from phase 0.48 over 0.25, and the
				// second closes from 2.1 over 0.3.
				float tracker = UMath.Smooth((phase - 0.48f) / 0.25f) * (1f - UMath.Smooth((phase - 2.1f) / 0.3f));
				m.Line(-0.3f, 0.16f, -hw / 2f, 0.42f, 0.005f, Red.Alpha(tracker));
				// Three rounds. The first turns GunMetal after phase 0.9, showing it has been
				// spent at launch.
				for (int i = 0; i < 3; i++) m.Rect(0.29f + i * 0.065f, -0.4f, 0.035f, 0.11f, i == 0 && phase > 0.9f ? GunMetal : Gold);
				// The raw value 1 - |phase - 0.84| / 0.09 is positive only for phase between 0.75
				// and 0.93, and it peaks at 1 at phase 0.84. The cream burst is drawn only while
				// the result is above zero.
				float warning = UMath.Sat(1f - Math.Abs(phase - 0.84f) / 0.09f);
				if (warning > 0f) m.Polygon(Cream, -0.4f, 0.2f, -0.62f, 0.4f, -0.4f, 0.31f, -0.34f, 0.48f, -0.34f, 0.29f, -0.2f, 0.33f);
				// Backblast ring. t runs from 0 to 1 over 0.55 s, so the radius grows from 0.03 to
				// 0.23 while thickness and alpha fall to 0.
				if (phase > 1f && phase < 1.55f)
				{
					float t = (phase - 1f) / 0.55f;
					m.Ring(-0.45f, 0.32f, 0.03f + t * 0.2f, 0.02f * (1f - t), Orange.Alpha(1f - t), 0f, UMath.Tau, 36);
				}
			}
			// The wipe opens from phase 2.35 over 0.25 and closes from 2.72 over 0.28, so its
			// closing argument reaches 1 exactly at the 3.0 wrap. The rect grows from the left
			// edge with width hw × reset.
			float reset = UMath.Smooth((phase - 2.35f) / 0.25f) * (1f - UMath.Smooth((phase - 2.72f) / 0.28f));
			if (reset > 0f) m.Rect(-hw / 2f, -0.5f, hw * reset, 1f, rocket ? new Pigment(0.13f, 0.055f, 0.035f, 1f) : new Pigment(0.045f, 0.075f, 0.09f, 1f));
		}

		/// <summary>
		/// Appends without clearing. Draws a badge 54 units in from the left of a row of the given
		/// width: a 28-radius Plate disc, with the model scaled 20 in its diagonal slots and moved
		/// 3 units left. Hud places its gauge at the same 54-unit offset.
		/// </summary>
		internal static void ArsenalIcon(ArtMesh m, float width, bool rocket)
		{
			var model = new ArtMesh();
			if (rocket) LauncherModel(model);
			else RifleModel(model);
			float left = -width / 2f + 54f;
			m.Disc(left, 0f, 28f, 28f, Plate, 40);
			m.Append(model, left - 3f, 0f, 20f, 0f, 0f, 20f);
		}

		/// <summary>
		/// Draws two stacked triangles pointing along (dx, dy), with power used as their alpha. (a,
		/// b) = (-dy, dx) is the perpendicular. With dx = 1 and dy = 0, the outer base spans y ±
		/// 0.12 and its tip sits at x + 0.54. The inner cream triangle uses 0.06 and 0.36. Lengths
		/// scale with the magnitude of (dx, dy), and nothing is drawn when power is 0 or below.
		/// </summary>
		internal static void MuzzleFan(ArtMesh m, float x, float y, float dx, float dy, float power)
		{
			if (power <= 0f) return;
			float a = -dy, b = dx;
			m.Polygon(Orange.Alpha(power), x + a * 0.12f, y + b * 0.12f, x + dx * 0.54f, y + dy * 0.54f, x - a * 0.12f, y - b * 0.12f);
			m.Polygon(Cream.Alpha(power), x + a * 0.06f, y + b * 0.06f, x + dx * 0.36f, y + dy * 0.36f, x - a * 0.06f, y - b * 0.06f);
		}

		/// <summary>
		/// Draws one smoke puff aged age within a lifetime of life, trailing direction (dx, dy). It
		/// does nothing outside 0 ≤ age &lt; life. missile switches every constant to a larger,
		/// slower-fading puff. The offset from x, y comes from a sideways sway plus a rise that
		/// grows with age².
		/// </summary>
		internal static void FlightSmoke(ArtMesh m, float x, float y, float dx, float dy, float age, float life, int seed, bool missile)
		{
			if (age < 0f || age >= life) return;
			// u is the fraction of life used. The seed's noise offsets the sway's sine phase, so
			// puffs with different seeds wave out of step.
			float u = age / life, side = UMath.Noise(seed), wave = (float)Math.Sin(age * 5.5f + side * 6.28f);
			float bx = -dy, by = dx;
			// Sideways drift along the perpendicular (bx, by) grows linearly with age. The y rise
			// grows with age², for example 0.25 × 0.19 ≈ 0.048 for a missile puff at age 0.5.
			float drift = age * (missile ? 0.18f : 0.07f) * wave;
			x += bx * drift;
			y += by * drift + age * age * (missile ? 0.19f : 0.1f);
			// At u = 0.25, a missile puff has radius 0.13 + 0.6 × 0.5 = 0.43 and alpha 0.75² ×
			// 0.28 ≈ 0.158. A bullet puff has radius 0.025 + 0.19 × 0.5 = 0.12 and alpha 0.75 ×
			// 0.32 = 0.24. Missile alpha falls with the square of the remaining life.
			float radius = (missile ? 0.13f : 0.025f) + (missile ? 0.6f : 0.19f) * (float)Math.Sqrt(u), alpha = (1f - u) * (missile ? (1f - u) * 0.28f : 0.32f);
			Pigment soot = new Pigment(0.55f, 0.58f, 0.61f, alpha * 0.38f), white = new Pigment(0.76f, 0.78f, 0.77f, alpha);
			// Layer 0 is a wider, fainter soot outline at 1.45 × radius. Layer 1 is a brighter
			// core at 0.85 × radius drawn over it.
			for (int layer = 0; layer < 2; layer++)
			{
				float layerRadius = radius * (layer == 0 ? 1.45f : 0.85f);
				float[] lobe = new float[20];
				// Ten lobe points around an ellipse in local axes. lx runs along (dx, dy) and is
				// stretched by 1.45 for missiles or 2.3 for bullets; ly runs along the
				// perpendicular. Each point's radius is scaled by 0.84 + 0.16 × a per-point noise
				// value to make the edge ragged.
				for (int i = 0; i < 10; i++)
				{
					float a = i * (float)Math.PI * 2f / 10f;
					float ripple = 0.84f + 0.16f * UMath.Noise(seed + i * 197 + layer * 17);
					float lx = (float)Math.Cos(a) * layerRadius * ripple * (missile ? 1.45f : 2.3f);
					float ly = (float)Math.Sin(a) * layerRadius * ripple;
					lobe[i * 2] = x + dx * lx + bx * ly;
					lobe[i * 2 + 1] = y + dy * lx + by * ly;
				}
				m.Polygon(layer == 0 ? soot : white, lobe);
			}
			// A bullet puff also gets a short cream streak 0.24 long through its centre during its
			// first 0.045 s, fading out over that time.
			if (!missile && age < 0.045f) m.Line(x - dx * 0.12f, y - dy * 0.12f, x + dx * 0.12f, y + dy * 0.12f, 0.018f, Cream.Alpha((1f - age / 0.045f) * 0.7f));
		}

		/// <summary>
		/// Draws a bullet hitting a surface at (x, y) with spray direction (dx, dy) for 0.55 s: an
		/// initial flash, ballistic sparks, and a smoke puff. exit gives more, faster and narrower
		/// sparks. Nothing is drawn for negative age or after 0.55.
		/// </summary>
		internal static void RifleSurface(ArtMesh m, float x, float y, float dx, float dy, float age, int seed, bool exit)
		{
			if (age < 0f || age > 0.55f) return;
			// u fades from 1 to 0 over the 0.55 s life. flash lasts only the first 0.065 s.
			float u = 1f - age / 0.55f, flash = UMath.Sat(1f - age / 0.065f), bx = -dy, by = dx;
			if (flash > 0f)
			{
				m.Disc(x, y, 0.1f + age * 3f, 0.08f + age * 2f, Cream.Alpha(flash), 12);
				// This line runs across the direction: its ends are ±0.2 × (dy, -dx) from the hit
				// point, so it is 0.4 long for a unit direction.
				m.Line(x - dy * 0.2f, y + dx * 0.2f, x + dy * 0.2f, y - dx * 0.2f, 0.035f, Gold.Alpha(flash));
			}
			// Exit hits get 9 rays and entry hits 6. Every third ray (i = 0, 3, 6) is a thicker
			// Gold one.
			int rays = exit ? 9 : 6;
			for (int i = 0; i < rays; i++)
			{
				// Exit rays spread by (noise - 0.5) × 1.4 along the perpendicular and start at
				// speed 3.8 or more. Entry rays spread by 2.2 and start at speed 2.3 or more.
				float along = (UMath.Noise(seed + i * 83) - 0.5f) * (exit ? 1.4f : 2.2f), speed = (exit ? 3.8f : 2.3f) + UMath.Noise(seed + i * 197) * 3f;
				float vx = (dx + bx * along) * speed, vy = (dy + by * along) * speed;
				// Sparks move at constant velocity and drop by 5 × age², so they arc downward.
				// Each is drawn as a streak back along its velocity by 0.017 s of travel.
				float nowX = x + vx * age, nowY = y + vy * age - 5f * age * age;
				m.Line(nowX - vx * 0.017f, nowY - vy * 0.017f, nowX, nowY, 0.025f + (i % 3) * 0.012f, (i % 3 == 0 ? Gold : Cream).Alpha(u * (i % 3 == 0 ? 0.85f : 0.48f)));
			}
			// The smoke uses the missile puff settings with life 0.55 to match this effect, and it
			// drifts out along (dx, dy) with age.
			FlightSmoke(m, x + dx * age, y + dy * age, dx, dy, age, 0.55f, seed, true);
		}

		/// <summary>
		/// Draws a two-tone spike from (x, y) to a tip length away at angle, with base half-width
		/// width. The first triangle covers the whole spike in colour a. The second covers only the
		/// half on the (s, -c) side in colour b, so the spike reads as shaded.
		/// </summary>
		static void Quill(ArtMesh m, float x, float y, float angle, float length, float width, Pigment a, Pigment b)
		{
			float c = C(angle), s = S(angle), px = -s * width, py = c * width;
			m.Polygon(a, x + px, y + py, x + c * length, y + s * length, x - px, y - py);
			m.Polygon(b, x, y, x + c * length, y + s * length, x - px, y - py);
		}

		/// <summary>
		/// Draws a round face of radius r. Armored faces get a dark disc with a Mint visor, gold
		/// eye slits and a mouth curve. The plain face gets Jade with two Cream eyes that close as
		/// blink rises.
		/// </summary>
		static void GuardFace(ArtMesh m, float x, float y, float r, float blink, bool armored)
		{
			m.Disc(x, y, r, r, armored ? new Pigment(0.055f, 0.18f, 0.15f, 1f) : Jade, 60);
			if (armored)
			{
				m.Polygon(Mint, x - r * 0.8f, y + r * 0.25f, x + r * 0.7f, y + r * 0.5f, x + r * 0.75f, y + r * 0.26f, x - r * 0.75f, y + r * 0.03f);
				m.Line(x - r * 0.4f, y - r * 0.03f, x - r * 0.12f, y + r * 0.02f, r * 0.06f, Gold);
				m.Line(x + r * 0.1f, y + r * 0.05f, x + r * 0.38f, y + r * 0.1f, r * 0.06f, Gold);
				Curve(m, x - r * 0.14f, y - r * 0.36f, x + r * 0.08f, y - r * 0.42f, x + r * 0.3f, y - r * 0.26f, r * 0.035f, Mint);
			}
			else
			{
				// At blink 0 the eye height is 0.088 × r. At blink 1 it is 0.008 × r, so the eye
				// shrinks to a slit but never to zero height.
				float eye = 0.08f * (1f - blink) + 0.008f;
				m.Disc(x - r * 0.29f, y + r * 0.12f, r * 0.12f, r * eye, Cream, 24);
				m.Disc(x + r * 0.28f, y + r * 0.12f, r * 0.12f, r * eye, Cream, 24);
				Curve(m, x - r * 0.15f, y - r * 0.3f, x + r * 0.12f, y - r * 0.45f, x + r * 0.37f, y - r * 0.18f, r * 0.045f, Dark);
			}
		}

		/// <summary>
		/// Paints a 3-second preview card chosen by variant. Any value of 2 or below draws the face
		/// scene, with 2 as the armored version. Variant 3 draws the sliding veil stripes, and
		/// every other value draws the dial scene. Each branch fills its own background first and
		/// runs its own phase windows.
		/// </summary>
		internal static void GuardVeilCard(ArtMesh m, float w, float h, float time, int variant)
		{
			m.Clear(); m.Space(0f, 0f, h, h);
			float hw = w / h, phase = time % 3f;
			if (variant <= 2)
			{
				bool armored = variant == 2;
				Pigment background = armored ? InkBlue : new Pigment(0.075f, 0.12f, 0.055f, 1f);
				m.Rect(-hw / 2f, -0.5f, hw, 1f, background);
				// A lattice of 7 × 9 cells, offset 0.11 per row so the rows interleave. Armored
				// cells are diamonds. Plain cells are arcs whose x sways by 0.018 × sin(phase ×
				// Tau / 3), one full cycle per loop, so the sway is continuous across the wrap.
				for (int radial = -2; radial < 5; radial++) for (int lane = -4; lane < 5; lane++)
				{
					float x = lane * 0.23f + radial * 0.11f, y = radial * 0.23f;
					if (armored) m.Polygon(new Pigment(0.045f, 0.11f, 0.13f, 1f), x, y, x + 0.15f, y + 0.1f, x + 0.3f, y, x + 0.15f, y - 0.1f);
					else m.Ring(x + 0.018f * S(phase * UMath.Tau / 3f), y, 0.115f, 0.035f, new Pigment(0.14f, 0.23f, 0.09f, 1f), 0.1f, 2.5132742f, 26);
				}
				float spawn = UMath.Smooth((phase - 0.55f) / 0.4f) * (1f - UMath.Smooth((phase - 1.85f) / 0.65f));
				float cx = armored ? -0.19f : 0.17f, cy = armored ? -0.27f : -0.17f, eyeRing = armored ? 0.43f : 0.19f;
				int count = armored ? 10 : 9;
				// Quills ring the face only in the unarmored case: nine at 0.3 rad steps from
				// 0.35, based at 0.85 of the face radius. Each starts 0.018 s after the previous
				// one and grows from length 0.1 by an extra 0.22, 0.26 or 0.30, depending on i %
				// 3.
				for (int i = 0; !armored && i < count; i++)
				{
					float a = armored ? 0.08f + i * 0.34f : 0.35f + i * 0.3f;
					float appear = UMath.Smooth((phase - 0.55f - i * 0.018f) / 0.28f) * (1f - UMath.Smooth((phase - 1.85f) / 0.65f));
					float length = armored ? (0.19f + spawn * 0.06f) : (0.1f + appear * (0.22f + (i % 3) * 0.04f));
					Quill(m, cx + C(a) * eyeRing * 0.85f, cy + S(a) * eyeRing * 0.85f, a, length, armored ? 0.07f : 0.045f, Mint, armored ? Jade : new Pigment(0.36f, 0.52f, 0.25f, 1f));
				}
				// The blink window rises from phase 1.42 over 0.06 and falls from 1.53 over 0.07,
				// giving one quick blink per loop.
				GuardFace(m, cx, cy, eyeRing, UMath.Smooth((phase - 1.42f) / 0.06f) * (1f - UMath.Smooth((phase - 1.53f) / 0.07f)), armored);
				if (armored)
				{
					// Two partial halo arcs just outside the armored face, at 0.025 and 0.047
					// beyond its radius.
					m.Ring(cx, cy, eyeRing + 0.025f, 0.015f, Mint, 0.05f, 2.6f, 56);
					m.Ring(cx, cy, eyeRing + 0.047f, 0.008f, Jade, 0.4f, 2.25f, 48);
					// Three red quills slide in from x = 0.66 by emerge × (0.37 + 0.03i), on rows
					// 0.18 apart, all at angle -2.8. Their windows are staggered by 0.08 in and
					// 0.07 out.
					for (int i = 0; i < 3; i++)
					{
						float emerge = UMath.Smooth((phase - 0.56f - i * 0.08f) / 0.3f) * (1f - UMath.Smooth((phase - 1.8f - i * 0.07f) / 0.4f));
						float mx = 0.66f - emerge * (0.37f + i * 0.03f);
						float my = 0.31f - i * 0.18f;
						Quill(m, mx, my, -2.8f, 0.11f, 0.022f, Red, Orange);
					}
				}
			}
			else if (variant == 3)
			{
				m.Rect(-hw / 2f, -0.5f, hw, 1f, InkBlue);
				for (int i = -5; i < 7; i++) m.Line(i * 0.18f - 0.5f, -0.55f, i * 0.18f + 0.5f, 0.55f, 0.01f, new Pigment(0.055f, 0.13f, 0.18f, 1f));
				// b opens from phase 0.5 over 0.45 and closes from 1.65 over 0.7. It fades in the
				// cyan face outline and parts the stripes.
				float b = UMath.Smooth((phase - 0.5f) / 0.45f) * (1f - UMath.Smooth((phase - 1.65f) / 0.7f));
				m.Ring(0.12f, 0.03f, 0.255f, 0.009f, new Pigment(0.56f, 0.88f, 0.9f, 1f).Alpha(b), 0.30f, 5.152212f, 64);
				m.Ring(0.045f, 0.07f, 0.055f, 0.008f, Cream.Alpha(b), 0.15f, 2.5f, 24);
				m.Disc(0.2f, 0.08f, 0.021f, 0.038f, Cream.Alpha(b), 24);
				Curve(m, 0.06f, -0.07f, 0.15f, -0.13f, 0.25f, -0.05f, 0.008f, Cream.Alpha(b));
				// One full sway cycle per 3-second loop, so the stripe offset is the same at phase
				// 0 and 3.
				float o = 0.1f * S(phase * (float)Math.PI * 2f / 3f);
				for (int i = -2; i < 3; i++)
				{
					// C# remainder keeps the sign, so i = -1 gives -1 and takes the else branch.
					// Stripes -2, 0 and 2 move left by b × 0.13, and -1 and 1 move right.
					float x = i * 0.4f + o + (i % 2 == 0 ? -b * 0.13f : b * 0.13f);
					m.Polygon(Teal, x - 0.39f, -0.6f, x - 0.17f, -0.6f, x + 0.34f, 0.6f, x + 0.12f, 0.6f);
					m.Line(x - 0.17f, -0.6f, x + 0.34f, 0.6f, 0.008f, new Pigment(0.16f, 0.43f, 0.46f, 1f));
				}
			}
			else
			{
				m.Rect(-hw / 2f, -0.5f, hw, 1f, new Pigment(0.055f, 0.045f, 0.13f, 1f));
				for (int i = -4; i < 6; i++) m.Line(i * 0.22f, -0.6f, i * 0.22f + 0.5f, 0.6f, 0.018f, new Pigment(0.11f, 0.09f, 0.23f, 1f));
				// choose follows phase up to 0.78, holds there until 1.8, then eases back to 0 by
				// phase 3.0, so the hands return to their start before the loop wraps.
				float choose = phase < 0.78f ? phase : phase < 1.8f ? 0.78f : 0.78f * (1f - UMath.Smooth((phase - 1.8f) / 1.2f));
				float cx = -0.21f, cy = 0.21f, r = 0.4f;
				m.Disc(cx, cy, r, r, Cream, 80);
				m.Disc(cx, cy, r * 0.87f, r * 0.87f, new Pigment(0.17f, 0.16f, 0.28f, 1f), 72);
				// Twelve tick marks between 0.73 and 0.83 of the dial radius.
				for (int i = 0; i < 12; i++) { float a = i * (float)Math.PI * 2f / 12f; m.Line(cx + C(a) * r * 0.73f, cy + S(a) * r * 0.73f, cx + C(a) * r * 0.83f, cy + S(a) * r * 0.83f, 0.011f, Cream); }
				// The long hand turns from 0.25 rad at choose 0 to 0.25 + 0.78 × 2.8 ≈ 2.43 rad.
				// The short hand turns the opposite way at 0.27 of that angle.
				float spin = choose * 2.8f + 0.25f;
				m.Line(cx, cy, cx + C(spin) * r * 0.63f, cy + S(spin) * r * 0.63f, 0.024f, Cream);
				m.Line(cx, cy, cx + C(-spin * 0.27f) * r * 0.42f, cy + S(-spin * 0.27f) * r * 0.42f, 0.035f, Cream);
				m.Disc(cx, cy, 0.029f, 0.029f, PeekPink, 26);
				// The pink pointer rides an ellipse with radii 0.15 and 0.12 around (0.21, -0.26),
				// at angle 0.7 + 1.4 × choose.
				float bullet = 0.7f + choose * 1.4f, bx = 0.21f + C(bullet) * 0.15f, by = -0.26f + S(bullet) * 0.12f;
				m.Line(bx - 0.1f, by - 0.055f, bx + 0.1f, by + 0.055f, 0.065f, PeekPink);
				m.Disc(bx + 0.1f, by + 0.055f, 0.035f, 0.035f, Cream, 24);
				if (phase > 0.88f && phase < 1.8f)
				{
					// n runs from 0 to 1 between phase 0.88 and 1.8, sliding the pink dash 0.9 to
					// the right.
					float n = (phase - 0.88f) / 0.92f;
					m.Line(-0.65f + n * 0.9f, -0.43f, -0.42f + n * 0.9f, -0.43f, 0.019f, PeekPink);
				}
				// A dark disc grows to radius sink × 1.6 from phase 2.4 and shrinks again by 3.0,
				// hiding the reset.
				float sink = UMath.Smooth((phase - 2.4f) / 0.25f) * (1f - UMath.Smooth((phase - 2.8f) / 0.2f));
				if (sink > 0f) m.Disc(-0.2f, 0.2f, sink * 1.6f, sink * 1.6f, InkBlue, 80);
			}
		}

		/// <summary>
		/// Appends a 27-radius Plate badge at the shared 54-unit left offset, with a glyph chosen
		/// by variant. Values 1, 2 and 3 have their own glyphs; every other value, including 0,
		/// gets the dial glyph.
		/// </summary>
		internal static void GuardVeilIcon(ArtMesh m, float width, int variant)
		{
			float left = -width / 2f + 54f;
			m.Disc(left, 0f, 27f, 27f, Plate, 40);
			if (variant == 1) { for (int i = 0; i < 8; i++) Quill(m, left + C(i * (float)Math.PI * 2f / 8f) * 13f, S(i * (float)Math.PI * 2f / 8f) * 13f, i * (float)Math.PI * 2f / 8f, 11f, 4f, Mint, Jade); m.Disc(left, 0f, 14f, 14f, Jade, 32); }
			else if (variant == 2) { m.Disc(left, 0f, 20f, 20f, Jade, 40); m.Ring(left, 0f, 23f, 2f, Mint, 0f, 2f * (float)Math.PI, 48); m.Line(left - 12f, 6f, left + 12f, 6f, 4f, Mint); }
			else if (variant == 3) { m.Ring(left, 0f, 19f, 2f, new Pigment(0.6f, 0.9f, 0.94f, 1f), 0.35f, 5.0265484f, 48); m.Disc(left - 6f, 3f, 2f, 4f, Cream, 16); m.Disc(left + 6f, 3f, 2f, 4f, Cream, 16); }
			else { m.Ring(left, 0f, 20f, 2f, Cream, 0f, 2f * (float)Math.PI, 48); m.Line(left, 0f, left - 1f, 13f, 2f, Cream); m.Line(left, 0f, left + 10f, -6f, 2f, PeekPink); }
		}
		/// <summary>
		/// Clears the mesh and rings a circle of radius × 1.12 with twelve outward quills. fortress
		/// lengthens the quills from 0.3 to 0.44 of that radius and gives their shaded half Cream
		/// instead of Jade.
		/// </summary>
		internal static void SpikeCorona(ArtMesh m, float radius, float time, bool fortress)
		{
			m.Clear(); float len = radius * 1.12f;
			for (int i = 0; i < 12; i++) { float a = i * (float)Math.PI * 2f / 12f; Quill(m, C(a) * len, S(a) * len, a, len * (fortress ? 0.44f : 0.3f), len * 0.11f, Mint, fortress ? Cream : Jade); }
			m.Ring(0f, 0f, len, 0.035f, Jade.Alpha(0.55f), 0f, 2f * (float)Math.PI, 72);
		}
		/// <summary>
		/// Clears the mesh and draws an ellipse with radii rx and ry as 64 straight segments in
		/// translucent light cyan.
		/// </summary>
		internal static void VeilOutline(ArtMesh m, float rx, float ry)
		{
			m.Clear(); const int edges = 64;
			for (int i = 0; i < edges; i++)
			{
				float a0 = i * (float)Math.PI * 2f / edges, a1 = (i + 1) * (float)Math.PI * 2f / edges;
				m.Line(C(a0) * rx, S(a0) * ry, C(a1) * rx, S(a1) * ry, 0.025f, new Pigment(0.6f, 0.87f, 0.94f, 0.65f));
			}
		}
		/// <summary>
		/// Clears the mesh and draws two partial arcs at 1.1 and about 1.166 times radius.
		/// </summary>
		internal static void FortressShell(ArtMesh m, float radius, float time)
		{
			m.Clear();
			float r = radius * 1.1f;
			m.Ring(0f, 0f, r, 0.035f, Mint.Alpha(0.72f), 0.15f, 4.9008846f, 72);
			m.Ring(0f, 0f, r * 1.06f, 0.018f, Jade.Alpha(0.5f), 3.5f, 2.5f, 48);
		}
		/// <summary>
		/// Clears the mesh and tints the rectangle from left to right and from bottom to top. It
		/// adds a partial ring of radius 0.48 × height with 32 inward ticks 0.25 long, and an outer
		/// countdown arc.
		/// </summary>
		internal static void FrozenField(ArtMesh m, float left, float right, float bottom, float top, float seconds)
		{
			m.Clear(); m.Rect(left, bottom, right - left, top - bottom, new Pigment(0.11f, 0.09f, 0.24f, 0.12f));
			float cx = (left + right) / 2f, cy = (bottom + top) / 2f, r = (top - bottom) * .48f;
			m.Ring(cx, cy, r, 0.055f, new Pigment(0.63f, 0.67f, 0.9f, 0.12f), 0.3f, (float)Math.PI * 1.44f, 96);
			for (int i = 0; i < 32; i++) { float a = i * (float)Math.PI * 2f / 32f; m.Line(cx + C(a) * r, cy + S(a) * r, cx + C(a) * (r - .25f), cy + S(a) * (r - .25f), 0.04f, Cream.Alpha(0.22f)); }
			// The arc's sweep is -2π × seconds / 7. For example, 3.5 seconds gives timer 0.5 and a
			// half-circle sweep.
			float timer = UMath.Sat(seconds / 7f);
			m.Ring(cx, cy, r + 0.35f, 0.07f, PeekPink.Alpha(0.3f), 1.57f, -(float)Math.PI * 2f * timer, 96);
		}
		/// <summary>
		/// Approximates a quadratic Bézier from (x0, y0) through control (cx, cy) to (x1, y1) with
		/// 16 line segments. Each joint gets a disc of half the stroke width so the bends look
		/// rounded. The start point has no disc.
		/// </summary>
		static void Curve(ArtMesh m, float x0, float y0, float cx, float cy, float x1, float y1, float width, Pigment color)
		{
			float px = x0, py = y0;
			for (int i = 1; i <= 16; i++)
			{
				float t = i / 16f, u = 1f - t;
				float x = u * u * x0 + 2f * u * t * cx + t * t * x1, y = u * u * y0 + 2f * u * t * cy + t * t * y1;
				m.Line(px, py, x, y, width, color); m.Disc(x, y, width * .5f, width * .5f, color, 10); px = x; py = y;
			}
		}
		/// <summary>
		/// Draws a round face of radius r. gaze shifts both pupils sideways by gaze × r. boom
		/// switches the face to Orange with an open toothed mouth and two raised brow curves;
		/// otherwise it is PeekPink with a smile curve.
		/// </summary>
		static void PeekFace(ArtMesh m, float x, float y, float r, bool boom, float gaze)
		{
			Pigment face = boom ? Orange : PeekPink;
			m.Disc(x, y, r, r, face, 64);
			m.Disc(x - r * .32f, y + r * .17f, r * .17f, r * .23f, Cream, 28); m.Disc(x + r * .31f, y + r * .17f, r * .17f, r * .23f, Cream, 28);
			m.Disc(x - r * .32f + gaze * r, y + r * .17f, r * .064f, r * .09f, Dark, 18); m.Disc(x + r * .31f + gaze * r, y + r * .17f, r * .064f, r * .09f, Dark, 18);
			if (boom)
			{
				m.Disc(x + r * .05f, y - r * .38f, r * .31f, r * .19f, Dark, 32);
				for (int i = 0; i < 3; i++) m.Rect(x - r * .15f + i * r * .15f, y - r * .3f, r * .12f, r * .08f, Cream);
				Curve(m, x - r * .48f, y + r * .48f, x - r * .28f, y + r * .66f, x - r * .13f, y + r * .51f, r * .055f, Dark);
				Curve(m, x + r * .12f, y + r * .55f, x + r * .34f, y + r * .7f, x + r * .49f, y + r * .47f, r * .055f, Dark);
			}
			else Curve(m, x - r * .22f, y - r * .35f, x + r * .02f, y - r * .56f, x + r * .29f, y - r * .27f, r * .055f, Dark);
		}
		/// <summary>
		/// Paints a 3-second preview card. boom shows a face bursting forward out of a spiky flash.
		/// The other mode shows a face whose two eyes travel outward on stalks. Both are driven by
		/// the focus window.
		/// </summary>
		internal static void PeekCard(ArtMesh m, float w, float h, float time, bool boom)
		{
			m.Clear(); m.Space(0f, 0f, h, h);
			float hw = w / h, phase = time % 3f;
			// focus opens from phase 0.6 over 0.28 and closes from 1.9 over 0.8.
			float focus = UMath.Smooth((phase - 0.6f) / 0.28f) * (1f - UMath.Smooth((phase - 1.9f) / 0.8f));
			m.Rect(-hw / 2f, -0.5f, hw, 1f, boom ? new Pigment(0.15f, 0.035f, 0.04f, 1f) : new Pigment(0.1f, 0.025f, 0.13f, 1f));
			if (boom)
			{
				const float burstX = 0.23f;
				float burstY = -0.15f;
				// Eleven background spikes around the burst point, each reaching 0.5 + 0.6 ×
				// noise.
				for (int i=0;i<11;i++){float a=i*(float)Math.PI*2f/11f,r=.5f+UMath.Noise(i*89)*.6f;m.Polygon(new Pigment(.29f,.065f,.06f,1),burstX,burstY,burstX+C(a)*r,burstY+S(a)*r,burstX+C(a+.21f)*r,burstY+S(a+.21f)*r);}
				for (int i=0;i<8;i++){float a=i*(float)Math.PI*2f/8f,r=.35f+focus*.35f;m.Polygon(Cream.Alpha(focus*.7f),burstX+C(a)*.27f,burstY+S(a)*.27f,burstX+C(a)*r,burstY+S(a)*r,burstX+C(a+.1f)*r,burstY+S(a+.1f)*r);}
				// As focus goes from 0 to 1, the face grows from radius 0.065 to 0.425 and moves
				// from (-0.33, -0.26) to (0.15, -0.01). Its pink outline ring fades as it arrives.
				float faceR=.065f+focus*.36f,x=-.33f+focus*.48f,y=-.26f+focus*.25f;m.Ring(x,y,faceR+.04f,.012f,PeekPink.Alpha(1f-focus),0,UMath.Tau,48);PeekFace(m,x,y,faceR,true,.025f*S(phase*UMath.Tau/3f));
			}
			else
			{
				// A 6 × 4 grid of arcs 0.3 apart vertically, with odd rows shifted 0.14 so the
				// pattern staggers.
				for(int gy=0;gy<4;gy++)for(int gx=0;gx<6;gx++)
					m.Ring(-hw/2f+gx*.28f+((gy%2)*.14f),-.46f+gy*.3f,.1f,.035f,new Pigment(.23f,.055f,.25f,1),.2f,5.340708f,32);
				// The eyes separate from ±0.1 to ±0.4 as focus rises. The stalk curves end at
				// those eye centres.
				float eyeOff = 0.1f + focus * 0.3f;
				Curve(m,-.2f,-.16f,-.49f,-.02f,-eyeOff,.09f,.019f,PeekPink);
				Curve(m,.2f,-.16f,.49f,-.02f,eyeOff,.09f,.019f,PeekPink);
				for(int i=0;i<2;i++)m.Ring(0f,-.03f,.31f+focus*(.11f+i*.12f),.012f,Cream.Alpha(focus*.3f),.1f+i,4.2097344f,56);
				PeekFace(m,0,-.03f,.285f,false,.055f*S(phase*(float)Math.PI*2f/3f));
				// The eyes are drawn after PeekFace, so they overlap the face rather than sit
				// behind it.
				m.Disc(-eyeOff,.09f,.1f,.16f,Cream,36);m.Disc(eyeOff,.09f,.1f,.16f,Cream,36);
				m.Disc(-eyeOff+.045f,-.005f,.055f,.07f,Cream,24);m.Disc(eyeOff-.045f,-.005f,.055f,.07f,Cream,24);
			}
		}
		/// <summary>
		/// Appends a 24-radius Plate badge at the shared 54-unit offset with a 19-radius face
		/// looking straight ahead.
		/// </summary>
		internal static void PeekIcon(ArtMesh m, float width, bool boom)
		{
			float left = -width / 2f + 54f;
			m.Disc(left, 0f, 24f, 24f, Plate, 40);
			PeekFace(m, left, 0f, 19f, boom, 0f);
		}
		internal static void PeekArrival(ArtMesh m, float time, bool boom, bool departure)
		{
			// Clears the mesh. t runs from 0 to 1 over 0.6 s. A departure ring shrinks from 1.2 to
			// 0. An arrival ring grows from 0.8 by Out(t) times 2.2 for boom or 1.2 otherwise.
			// Thickness and alpha fade with 1 - t.
			m.Clear(); float t = UMath.Sat(time / 0.6f), radius = departure ? 1.2f * (1f - t) : 0.8f + UMath.Out(t) * (boom ? 2.2f : 1.2f);
			Pigment hue = boom ? Orange : PeekPink;
			m.Ring(0, 0, radius, 0.08f * (1f - t) + 0.01f, hue.Alpha(1 - t), t * 2, (float)Math.PI * 1.66f, 64);
			m.Ring(0, 0, radius * 0.8f, 0.035f, Cream.Alpha((1 - t) * 0.6f), -t * 3, (float)Math.PI * 1.3f, 56);
			// A boom arrival adds a radius-3 MissileBlast with a fixed seed, so its noise inputs
			// are the same on every arrival.
			if (boom && !departure) MissileBlast(m, 0, 0, 3f, time, 7919);
		}
		/// <summary>
		/// Draws an upright warning triangle with an exclamation mark, plus two blinking chevrons
		/// pointing along the normal (nx, ny). Nothing is drawn once age reaches launchAt.
		/// </summary>
		internal static void MissileWarning(ArtMesh m, float x, float y, float nx, float ny, float age, float launchAt)
		{
			if (age >= launchAt) return;
			// The marker sits 1.5 units out along the normal. The triangle itself is not rotated
			// by the normal.
			x += nx * 1.5f; y += ny * 1.5f;
			m.Polygon(Red, x, y + 0.8f, x - 0.75f, y - 0.55f, x + 0.75f, y - 0.55f);
			m.Line(x, y + 0.43f, x, y - 0.04f, 0.12f, Cream); m.Disc(x, y - 0.29f, 0.075f, 0.075f, Cream, 18);
			// Alpha blinks between 0.1 and 1.0 at 16 rad/s.
			float blink = 0.55f + 0.45f * S(age * 16f);
			for (int i = 0; i < 2; i++)
			{
				// Chevrons sit 1.2 and 1.75 beyond the marker. Each arm runs back 0.2 against the
				// normal and 0.2 to one side, so the point faces outward.
				float d = 1.2f + i * 0.55f, px = x + nx * d, py = y + ny * d;
				m.Line(px - nx * 0.2f - ny * 0.2f, py - ny * 0.2f + nx * 0.2f, px, py, 0.07f, Red.Alpha(blink));
				m.Line(px, py, px - nx * 0.2f + ny * 0.2f, py - ny * 0.2f - nx * 0.2f, 0.07f, Red.Alpha(blink));
			}
		}
		/// <summary>
		/// Draws a RainBullet at the origin, then rotates only the vertices it just added, from
		/// start onward, to face velocity (vx, vy) and moves them to (x, y).
		/// </summary>
		internal static void RainFlyingBullet(ArtMesh m, float x, float y, float size, bool upgraded, float vx, float vy)
		{
			int start = m.Vertices.Count;
			RainBullet(m, 0f, 0f, size, upgraded, true);
			// A speed below 0.001 is divided by 1 instead, to avoid dividing by zero; such a
			// vector is then scaled rather than normalised.
			float h = UMath.Sqrt(vx * vx + vy * vy); if (h < .001f) h = 1f;
			float nx = vx / h, ny = vy / h;
			// Local +y, the trail side, maps to -(nx, ny), so the head leads along the velocity.
			// For straight-down motion (0, -1), the mapping is X = x + px and Y = y + py, which
			// leaves the default drawing unrotated. Each vertex is read, changed and stored back
			// into the list.
			for (int i = start; i < m.Vertices.Count; i++)
			{
				ArtVertex v = m.Vertices[i];
				float px = v.X, py = v.Y;
				v.X = x - ny * px - nx * py;
				v.Y = y + nx * px - ny * py;
				m.Vertices[i] = v;
			}
		}
		/// <summary>
		/// Clears the mesh and draws the 0.5-second casting effect. A ring shrinks from radius 2.3
		/// to 1.7 while two counter-rotating arcs spin. Three chevrons bob overhead, and a final
		/// ring pops at the end. upgraded switches the hue from Gold to Orange.
		/// </summary>
		internal static void RainCast(ArtMesh m, float time, bool upgraded)
		{
			m.Clear(); float t = UMath.Sat(time / 0.5f), r = UMath.Smooth(t);
			Pigment hue = upgraded ? Orange : Gold;
			float radius = 2.3f - r * 0.6f;
			m.Ring(0f, 0f, radius, 0.055f, hue.Alpha(0.75f), t * 3f, (float)Math.PI * 1.44f, 64);
			m.Ring(0f, 0f, radius + .17f, .025f, hue.Alpha(.35f), -t * 4f, (float)Math.PI * .8f, 48);
			for (int i = 0; i < 3; i++)
			{
				// Chevrons at x -0.7, 0 and 0.7. The cosine term lifts them by up to 0.6 and back
				// over the cast, while r lowers them by up to 0.45.
				float x = (i - 1) * .7f, top = 2.5f + (.5f - .5f * C(t * UMath.Tau)) * .6f - r * .45f;
				m.Line(x - .25f, top + .25f, x, top, .09f, hue); m.Line(x, top, x + .25f, top + .25f, .09f, hue);
				m.Line(x, top + .75f, x, top + .4f, .035f, Cream.Alpha(t));
			}
			// For t above 0.8, b runs from 0 to 1, so the closing ring grows from radius 1.2 to
			// 1.8 and fades to half alpha.
			if (t > .8f) { float b = (t - .8f) * 5f; m.Ring(0f, 0f, 1.2f + b * .6f, .06f, Cream.Alpha(1f - b * .5f), 0f, UMath.Tau, 64); }
		}
		/// <summary>
		/// Draws one falling bullet with its head at (x, y) and its trail rising to y + 5 × size.
		/// Upgraded bullets get a pointed tip below the head and three slanted bands; plain ones
		/// get a round head.
		/// </summary>
		internal static void RainBullet(ArtMesh m, float x, float y, float size, bool upgraded, bool bright = false)
		{
			// Colour cases: plain uses a Cream body with a Gold core. Upgraded uses an Orange body
			// with a Red core. Upgraded and bright uses a Cream body with an Orange core.
			Pigment bodyColor = upgraded && !bright ? Orange : Cream;
			Pigment core = upgraded ? (bright ? Orange : Red) : Gold;
			m.Line(x, y + size * .4f, x, y + size * 5f, size * .18f, core.Alpha(.25f));
			m.Line(x, y + size * .4f, x, y + size * 3.5f, size * .065f, bodyColor.Alpha(.7f));
			m.Rect(x - size * .22f, y, size * .44f, size * 1.25f, core);
			if (upgraded)
			{
				m.Polygon(bodyColor, x - size * .23f, y, x, y - size * .6f, x + size * .23f, y);
				for (int i = 0; i < 3; i++) m.Line(x - size * .2f, y + size * (.3f + i * .28f), x + size * .2f, y + size * (.15f + i * .28f), size * .09f, bodyColor);
			}
			else m.Disc(x, y, size * .22f, size * .35f, bodyColor, 16);
		}
		internal static void RainImpact(ArtMesh m, float x, float y, float age, bool upgraded, float scale = 1f)
		{
			// u reaches 1 at age 0.45. The upgraded ring reaches radius 3.5 × scale instead of 0.8
			// × scale, and all alphas use 1 - u, so the effect is invisible from then on.
			float u = UMath.Sat(age / .45f), radius = (upgraded ? 3.5f : .8f) * UMath.Out(u) * scale;
			Pigment hue = upgraded ? Orange : Gold;
			m.Ring(x, y, radius, (.025f + (1f - u) * .08f) * scale, hue.Alpha(1f - u), 0f, UMath.Tau, 48);
			// Upgraded impacts add six red blobs at 0.28 of the radius, an inner cream arc, and
			// eight orange spokes between 0.55 and 0.95 of the radius.
			if (upgraded) for (int i = 0; i < 6; i++) { float a = i * UMath.Tau / 6f; m.Disc(x + C(a) * radius * .28f, y + S(a) * radius * .28f, radius * .22f, radius * .22f, Red.Alpha((1f - u) * .5f), 18); }
			if (upgraded) m.Ring(x, y, radius * .7f, (.07f * (1 - u) + .015f) * scale, Cream.Alpha((1f - u) * .75f), .3f, 4.775221f, 48);
			if (upgraded) for (int i = 0; i < 8; i++) { float a = i * UMath.Tau / 8f + .17f; m.Line(x + C(a) * radius * .55f, y + S(a) * radius * .55f, x + C(a) * radius * .95f, y + S(a) * radius * .95f, (.045f * (1 - u) + .012f) * scale, Orange.Alpha(1 - u)); }
			// The central flash fades faster, over 0.2 s.
			m.Disc(x, y, radius * .2f, radius * .2f, Cream.Alpha(1f - UMath.Sat(age / .2f)), 20);
			for (int i = 0; i < 5; i++) { float a = i * UMath.Tau / 5f; m.Line(x + C(a) * radius * .4f, y + S(a) * radius * .4f, x + C(a) * radius * .7f, y + S(a) * radius * .7f, .025f, Cream.Alpha(1 - u)); }
		}
		internal static void RainIcon(ArtMesh m, float width, bool upgraded)
		{
			// Appends a 24-radius Plate badge at the shared offset with three size-4 bullets at x
			// offsets -12, 0 and 12. The middle one is raised 8 units.
			float left = -width / 2f + 54f; m.Disc(left, 0, 24, 24, Plate, 40);
			for (int i = 0; i < 3; i++) RainBullet(m, left + (i - 1) * 12, -7 + (i % 2) * 8, 4f, upgraded);
		}

		/// <summary>
		/// Clears the mesh and draws a pulsing violet halo around a unit circle, with four pink
		/// dots orbiting at 1.7 rad/s. The mesh space is set from radius, so the shape is laid out
		/// at unit size.
		/// </summary>
		internal static void DecayGlow(ArtMesh m, float radius, float time)
		{
			m.Clear();
			m.Space(0f, 0f, radius, radius);
			Pigment hue = SupernovaPalette.Violet;
			// pulse swings between 0 and 1 at 9 rad/s and drives both halo alphas and the ring's
			// radius.
			float pulse = 0.5f + 0.5f * S(time * 9f);
			m.Disc(0f, 0f, 1.15f, 1.15f, hue.Alpha(0.035f + 0.035f * pulse), 48);
			m.Ring(0f, 0f, 1.05f + 0.04f * pulse, 0.035f, hue.Alpha(0.15f + 0.15f * pulse), 0f, UMath.Tau, 64);
			for (int p = 0; p < 4; p++)
			{
				float a = time * 1.7f + p * (float)Math.PI * 2f / 4f;
				m.Disc(C(a) * 1.1f, S(a) * 1.1f, 0.025f, 0.025f, SupernovaPalette.Pink.Alpha(0.6f), 12);
			}
		}

		/// <summary>
		/// Paints a 3-second preview card: rain streaks, three large bullets and eight small ones
		/// falling, an impact near the bottom, and a Dark wipe at both ends of the loop.
		/// </summary>
		internal static void RainCard(ArtMesh m, float w, float h, float time, bool upgraded)
		{
			m.Clear(); m.Space(0f, 0f, h, h);
			float phase = time % 3f;
			float hw = w / h;
			Pigment cloudColor = upgraded ? new Pigment(0.25f, 0.09f, 0.07f, 1f) : new Pigment(0.12f, 0.19f, 0.21f, 1f);
			Pigment rainColor = upgraded ? Red : Gold;
			m.Rect(-hw / 2f, -0.5f, hw, 1f, Dark);
			// Nine slanted streaks from i = 0 to 8 at hw / 8 spacing, so the first sits on the
			// left edge and the last on the right. Each carries five faint drops.
			for (int i = 0; i < 9; i++)
			{
				float x = -hw / 2f + i * hw / 8f;
				m.Polygon(cloudColor.Alpha(0.7f), x - .07f, -.5f, x - .025f, -.5f, x + .13f, .5f, x + .075f, .5f);
				for (int j = 0; j < 5; j++) m.Line(x + .01f, -.45f + j * .23f, x + .035f, -.4f + j * .23f, .004f, rainColor.Alpha(0.13f));
			}
			// The three large bullets start 0.16 apart. Each falls from y 0.34 by up to 1.17, to
			// -0.83. They stop being drawn once y reaches -0.75. The middle one is larger: 0.24
			// against 0.16.
			for (int i = 0; i < 3; i++)
			{
				float t = phase - i * .16f, size = i == 1 ? 0.24f : 0.16f;
				float y = 0.34f - UMath.Smooth((t + 0.12f) / 1.8f) * 1.17f;
				float x = -hw * 0.34f + i * hw * 0.34f;
				if (y > -0.75f)
				{
					RainBullet(m, x, y, size, upgraded);
					m.Rect(x - size * .14f, y + size * .25f, size*.055f, size * .85f, Cream.Alpha(0.6f));
					m.Line(x - size * .3f, y + size * 1.08f, x + size * .3f, y + size * 1.08f, size * .09f, rainColor);
					m.Line(x - size * .3f, y + size * 1.3f, x + size * .3f, y + size * 1.3f, size * .1f, Cream.Alpha(0.75f));
				}
			}
			m.Polygon(cloudColor, -hw / 2f, .5f, hw / 2f, .5f, hw / 2f, .23f, -hw / 2f, .4f);
			m.Line(-hw / 2f, .38f, hw / 2f, .21f, .008f, upgraded ? Red : Gold);
			// Eight small bullets, each starting 0.11 later. A bullet is shown only while its
			// local time is between 0 and 1.15. Sizes are 0.045 for i = 0, 3 and 6, and 0.022 for
			// the rest.
			for (int i = 0; i < 8; i++)
			{
				float local = phase - i * .11f;
				if (local < 0 || local > 1.15f) continue;
				// y = 0.62 - 1.1 × local starts above the top edge and reaches 0.62 - 1.265 =
				// -0.645 at local 1.15. x spreads from -hw/2 + 0.08 to hw/2 - 0.08.
				float x = -hw / 2f + .08f + i * (hw - .16f) / 7f, y = .62f - local * 1.1f;
				RainBullet(m, x, y, (i % 3 == 0) ? .045f : .022f, upgraded);
			}
			// Impact window from phase 1.1 to 2.5. u runs from 0 to 1. The upgraded RainImpact
			// gets age u × 0.45, so its whole 0.45 s life plays across the window at 0.1 scale.
			if (phase > 1.1f && phase < 2.5f)
			{
				float u = (phase - 1.1f) / 1.4f;
				if (upgraded) RainImpact(m, hw * .25f, -.3f, u * .45f, true, .1f);
				else for (int i = 0; i < 3; i++) m.Ring(-hw * .2f + i * .22f, -.32f, .05f + u * .1f, .005f, Gold.Alpha(1 - u), 0, UMath.Tau, 40);
				m.Polygon(cloudColor.Alpha(1 - u), -hw / 2f, -.5f, hw / 2f, -.5f, hw / 2f, -.43f + u * .12f, -hw / 2f, -.28f - u * .1f);
				m.Line(-hw / 2f, -.28f - u * .1f, hw / 2f, -.43f + u * .12f, .006f, rainColor.Alpha(1 - u));
			}
			// The wipe covers the card fully at phase = 0, clears by 0.18, and covers it again
			// from 2.5 to 3.0, so the loop wrap never shows. Taking the maximum of the two keeps
			// whichever step is stronger.
			float reset = Math.Max(1f - UMath.Smooth(phase / .18f), UMath.Smooth((phase - 2.5f) / .5f));
			m.Rect(-hw / 2f, -.5f, hw * reset, 1f, Dark);
			// This marker is drawn after the wipe, so it stays visible throughout the loop.
			m.Rect(-hw / 2f + .05f, -.46f, .12f, .008f, upgraded ? Red : Gold);
		}

		/// <summary>
		/// Draws a missile centred at (x, y), rotated by angle and scaled by size. The flame
		/// flickers over time and is longer when locked, and a locked missile gets a Cream nose
		/// instead of Red. Parts are drawn back to front: flame, fins, hull, dark lower half, band,
		/// nose, highlight.
		/// </summary>
		internal static void Missile(ArtMesh m, float x, float y, float size, float angle, bool locked, float time)
		{
			float cos = C(angle), sin = S(angle);
			
			// Rotates each local point by angle, scales it by size and moves it to (x, y) before
			// handing the polygon on. A new array is used, so the literal point lists are left
			// unchanged.
			Action<Pigment, float[]> R = (Pigment color, float[] poly) => {
				var transformed = new float[poly.Length];
				for(int i=0; i<poly.Length; i+=2) {
					transformed[i] = x + size * (poly[i]*cos - poly[i+1]*sin);
					transformed[i+1] = y + size * (poly[i]*sin + poly[i+1]*cos);
				}
				m.Polygon(color, transformed);
			};

			// Flame length is 1.4 when locked or 0.75 otherwise, times a factor between 0.85 and
			// 1.0 from sin(time × 47).
			float flame = (locked ? 1.4f : 0.75f) * (0.85f + 0.15f * S(time * 47f));
			R(Orange.Alpha(0.65f), new float[]{-.65f, -.15f, -.65f, .15f, -.75f - flame, 0});
			R(Cream, new float[]{-.7f, -.07f, -.7f, .07f, -.7f - flame * .65f, 0});
			R(Graphite, new float[]{-.65f, .16f, -1.02f, .57f, -.9f, .14f, -.15f, .1f});
			R(Graphite, new float[]{-.65f, -.16f, -1.02f, -.57f, -.9f, -.14f, -.15f, -.1f});
			R(new Pigment(.35f, .43f, .44f, 1f), new float[]{-.8f, -.2f, .48f, -.2f, .91f, 0, .48f, .2f, -.8f, .2f});
			R(Graphite, new float[]{-.8f, -.2f, .48f, -.2f, .91f, 0, -.8f, 0});
			R(Orange, new float[]{-.48f, -.2f, -.28f, -.2f, -.28f, .2f, -.48f, .2f});
			R(locked ? Cream : Red, new float[]{.48f, -.19f, .91f, 0, .48f, .19f, .35f, 0});
			R(Cream.Alpha(.75f), new float[]{-.15f, .11f, .32f, .11f, .47f, .065f, -.15f, .065f});
		}

		/// <summary>
		/// Draws a pulsing four-arc reticle with outer ticks and a cream centre dot. An invalid
		/// target is always Red; otherwise it is Cyan for orbital or Gold.
		/// </summary>
		internal static void TargetReticle(ArtMesh m, float x, float y, float time, bool valid, bool orbital)
		{
			Pigment hue = (!valid ? Red : orbital ? Cyan : Gold);
			// The radius pulses between 0.99 and 1.11 at 6 rad/s.
			float r = 1.05f + 0.06f * S(time * 6f);
			for (int i = 0; i < 4; i++)
			{
				float a = i * (float)Math.PI * .5f + .15f;
				m.Ring(x, y, r, .055f, hue, a, 0.87964594f, 40);
				m.Line(x + C(a) * 1.3f, y + S(a) * 1.3f, x + C(a) * 1.7f, y + S(a) * 1.7f, .045f, hue);
			}
			m.Disc(x, y, .08f, .08f, Cream, 16);
		}

		/// <summary>
		/// Draws an explosion at (x, y) that grows to radius over 0.65 s and leaves smoke until 1.1
		/// s. Nine puffs, fire blobs and rays are placed by seeded noise.
		/// </summary>
		internal static void MissileBlast(ArtMesh m, float x, float y, float radius, float time, int seed)
		{
			float u = UMath.Sat(time / .65f), ease = UMath.Out(u);
			float blastRadius = radius * ease, smoke = 1f - UMath.Sat(time / 1.1f);
			m.Ring(x, y, blastRadius, .035f + .2f * (1 - u), Cream.Alpha((1 - u) * .8f), .1f, 5.2778754f, 72);
			m.Ring(x, y, blastRadius * .86f, .08f, Orange.Alpha(smoke * .6f), 1.2f, 4.523894f, 64);
			for (int i = 0; i < 9; i++)
			{
				float angle = i * (float)Math.PI * 2f / 9f;
				float lift = .6f + UMath.Noise(seed + i * 17) * .5f;
				// Puff centres sit at 0.35 of the current blast radius and rise by 0.6 × time.
				float cx = x + C(angle) * blastRadius * .35f * lift, cy = y + S(angle) * blastRadius * .35f + time * .6f;
				m.Disc(cx, cy, blastRadius * .19f, blastRadius * .16f, Smoke.Alpha(smoke * .7f), 20);
				m.Disc(cx, cy - .1f, blastRadius * .14f, blastRadius * .1f, Red.Alpha(smoke * .45f), 18);
				float ray = blastRadius * (.65f + UMath.Noise(seed + i * 43) * .4f);
				m.Line(x + C(angle) * ray * .78f, y + S(angle) * ray * .78f, x + C(angle) * ray, y + S(angle) * ray, .035f, Cream.Alpha(smoke));
			}
			// A cream core flash shrinks from a quarter of the radius to nothing over the first
			// 0.22 s.
			float spark = 1f - UMath.Sat(time / .22f);
			m.Disc(x, y, radius * .25f * spark, radius * .25f * spark, Cream.Alpha(spark), 32);
		}

		/// <summary>
		/// Draws a vertical beam column at x whose width is 20% of the horizontal span. For its
		/// first 0.5 s it draws a faint targeting column with guide rails and a shrinking arc
		/// around (x, y). After that it draws the live beam over the vertical band reported by
		/// StrikeRules.Band for this age.
		/// </summary>
		internal static void OrbitalBeam(ArtMesh m, float left, float right, float bottom, float top, float x, float y, float age)
		{
			// rail is the stroke width, 0.12% of the span.
			float width = (right - left) * .20f, rail = (right - left) * .0012f;
			if (age < .5f)
			{
				// threat rises over the 0.5 s targeting phase. fade brings everything in over the
				// first 0.08 s.
				float threat = UMath.Sat(age / .5f), fade = UMath.Smooth(age / .08f);
				m.Rect(x - width / 2f, bottom, width, top - bottom, Cyan.Alpha((.045f + .06f * threat) * fade));
				for (int side = -1; side <= 1; side += 2)
					m.Line(x + side * width / 2f, bottom, x + side * width / 2f, top, rail, Cyan.Alpha(.7f * fade));
				for (int i = 0; i < 10; i++)
				{
					float s = bottom + (top - bottom) * (i + .5f) / 10f;
					m.Line(x - width * .45f, s, x - width * .25f, s + (top - bottom) * .025f, rail, Cyan.Alpha(.35f * fade));
					m.Line(x + width * .45f, s, x + width * .25f, s + (top - bottom) * .025f, rail, Cyan.Alpha(.35f * fade));
				}
				// The targeting arc shrinks to 65% of 0.22 × width as threat reaches 1.
				float arcRadius = width * .22f * (1f - threat * .35f);
				m.Ring(x, y, arcRadius, rail, Cream.Alpha(.75f * fade), age * 4f, 5.0265484f, 48);
				return;
			}
			StrikeRules.Band(age, bottom, top, out float minY, out float maxY);
			// An empty or inverted band draws nothing.
			if (maxY <= minY) return;
			float height = maxY - minY;
			m.Rect(x - width * .54f, minY, width * 1.08f, height, Cyan.Alpha(.08f));
			m.Rect(x - width / 2f, minY, width, height, Cyan.Alpha(.16f));
			// The core is cut into 24 slices. Each edge wobbles sideways by up to 3.5% of width,
			// following a sine of height and age, and each slice's half-width flickers around 0.1
			// × width.
			const int samples = 24;
			for (int i = 0; i < samples; i++)
			{
				float t0 = minY + height * i / samples, t1 = minY + height * (i + 1) / samples;
				float w0 = x + S(t0 / (top - bottom) * 28f + age * 17f) * width * .035f;
				float w1 = x + S(t1 / (top - bottom) * 28f + age * 17f) * width * .035f;
				float cw0 = width * (.1f + .015f * S(age * 31f + i * .8f)), cw1 = width * (.1f + .015f * S(age * 31f + (i + 1) * .8f));
				m.Polygon(Ice.Alpha(.78f), w0 - cw0, t0, w0 + cw0, t0, w1 + cw1, t1, w1 - cw1, t1);
			}
			m.Line(x - width / 2f, minY, x - width / 2f, maxY, rail * 1.8f, Ice.Alpha(.8f));
			m.Line(x + width / 2f, minY, x + width / 2f, maxY, rail * 1.8f, Ice.Alpha(.8f));
			for (int i = 0; i < 9; i++)
			{
				// Nine sparks spaced by 1/9 of the span. As age grows, i/9 - age × 0.63 decreases,
				// so the sparks move down the column. Sparks outside the band are skipped.
				float u = UMath.Frac(i / 9f - age * .63f), sparkY = bottom + u * (top - bottom);
				if (sparkY < minY || sparkY > maxY) continue;
				// The sideways jitter takes a new noise index 12 times a second through (int)(age
				// × 12).
				float jitter = x + (UMath.Noise(i * 31 + (int)(age * 12f)) - .5f) * width * .65f;
				float lo = Math.Max(minY, sparkY - (top - bottom) * .035f), hi = Math.Min(maxY, sparkY + (top - bottom) * .04f);
				m.Line(jitter, lo, x + width * .08f, sparkY, rail * .65f, Ice.Alpha(.8f)); m.Line(x + width * .08f, sparkY, jitter - width * .07f, hi, rail * .65f, Ice.Alpha(.8f));
				float glow = Math.Max(minY, sparkY - (top - bottom) * .055f); m.Line(x + width * .32f, glow, x + width * .32f, sparkY, rail * 1.4f, Cyan.Alpha(.8f));
			}
			// The bright cap sits at the band's lower edge before age 1 and at its upper edge
			// after.
			float capY = age < 1f ? minY : maxY;
			m.Rect(x - width * .54f, capY - rail * 2f, width * 1.08f, rail * 4f, Ice.Alpha(.85f));
		}

		/// <summary>
		/// Appends a 24-radius Plate badge at the shared offset. The orbital glyph is a cyan bar
		/// with an ice arc; the other glyph is a locked, size-17 missile at 0.5 rad with time 0.
		/// </summary>
		internal static void StrikeIcon(ArtMesh m, float width, bool orbital)
		{
			float left = -width / 2f + 54f; m.Disc(left, 0, 24, 24, Plate, 40);
			if (orbital) { m.Rect(left-4,-21,8,36,Cyan); m.Ring(left,12,17,4,Ice,.15f,5.0265484f,40); }
			else Missile(m, left, 0, 17f, .5f, true, 0);
		}

		/// <summary>
		/// Paints a 3-second preview card of two missiles launching diagonally. A red lock mark
		/// flashes before launch, and a Dark wipe with an orange edge hides the missiles' return to
		/// their start.
		/// </summary>
		internal static void HeatCard(ArtMesh m, float w, float h, float time)
		{
			m.Clear(); m.Space(0, 0, h, h); float hw = w / h, ph = time % 3f;
			m.Rect(-hw / 2, -.5f, hw, 1, new Pigment(.07f, .115f, .13f, 1f));
			for (int i = 0; i < 8; i++) m.Ring(-hw * .36f, .37f, .12f + i * .105f, .004f, new Pigment(.19f, .29f, .3f, 1f), .4f + i * .06f, 4.3982296f, 52);
			for (int i = 0; i < 5; i++) m.Line(-hw / 2 + i * .3f, -.5f, -hw / 2 + i * .3f + .13f, .5f, .006f, Graphite.Alpha(.8f));
			// Both travel distances ease from 0 to 1.8 × hw, with the second missile starting 0.2
			// later, and snap to 0 at phase 1.7.
			float three = ph < 1.7f ? UMath.Smooth((ph - .9f) / .7f) * hw * 1.8f : 0f; float two = ph < 1.7f ? UMath.Smooth((ph - 1.1f) / .65f) * hw * 1.8f : 0f;
			// Passing ph × Tau × 2 / 47 makes Missile's sin(time × 47) equal sin(ph × 4π): two
			// flicker cycles per second of phase and six per loop, so the flicker is continuous
			// across the wrap. Each missile is locked only inside its own window, 0.8 to 1.7 here
			// and 0.7 to 1.7 for the second.
			Missile(m, -hw * .3f + two, -.27f + two * .18f, .19f, .27f, ph > .8f && ph < 1.7f, ph * UMath.Tau * 2f / 47f);
			Missile(m, -.03f + three, .04f + three * .3f, .44f, .28f, ph > .7f && ph < 1.7f, ph * UMath.Tau * 2f / 47f);
			// The lock mark opens from phase 0.6 over 0.22 and closes from 1.0 over 0.15.
			float foul = UMath.Smooth((ph - .6f) / .22f) * (1 - UMath.Smooth((ph - 1f) / .15f));
			if (foul > 0) { m.Ring(.39f, .17f, .11f, .005f, Red.Alpha(foul), 0, 4.9008846f, 40); m.Line(.28f, .17f, .5f, .17f, .004f, Cream.Alpha(foul)); }
			// The wipe reaches full width at phase 1.7, exactly when the missiles snap back, so
			// the jump is covered. It retreats from 2.05 over 0.65.
			float arrive = UMath.Smooth((ph - 1.35f) / .35f) * (1 - UMath.Smooth((ph - 2.05f) / .65f));
			m.Rect(-hw / 2, -.5f, hw * arrive, 1, Dark);
			m.Line(-hw / 2 + hw * arrive, -.5f, -hw / 2 + hw * arrive, .5f, .009f, Orange.Alpha(arrive));
		}

		/// <summary>
		/// Paints a 3-second preview card that plays a scaled OrbitalBeam under a station that
		/// docks and releases.
		/// </summary>
		internal static void OrbitalCard(ArtMesh m, float w, float h, float time)
		{
			m.Clear(); m.Space(0, 0, h, h); float hw = w / h, ph = time % 3f;
			m.Rect(-hw / 2, -.5f, hw, 1, new Pigment(.025f, .07f, .14f, 1f));
			for (int i = 0; i < 5; i++) { float x = -hw / 2 + i * .3f; m.Line(x, -.5f, x + .4f, .5f, .003f, new Pigment(.1f, .18f, .26f, 1f)); }
			m.Ring(-hw * .4f, .1f, .65f, .02f, new Pigment(.05f, .13f, .22f, 1f), -.6f, 3.6f, 64);
			// Maps phase onto beam age: 0 to 0.55 covers targeting (0 to 0.5), 0.55 to 0.8 covers
			// 0.5 to 1, 0.8 to 1.85 covers 1 to 4, 1.85 to 2.2 covers 4 to 4.5, and after that age
			// holds at 5. For example, phase 1.325 gives 1 + 0.525 / 1.05 × 3 = 2.5.
			float beamAge = ph < .55f ? ph / .55f * .5f : ph < .8f ? .5f + (ph - .55f) / .25f * .5f : ph < 1.85f ? 1f + (ph - .8f) / 1.05f * 3f : ph < 2.2f ? 4f + (ph - 1.85f) / .35f * .5f : 5f;
			OrbitalBeam(m, -hw / 2, hw / 2, -.46f, .31f, .15f, -.2f, beamAge);
			m.Polygon(Graphite, new[] { -hw / 2, -.5f, hw / 2, -.5f, hw / 2, -.43f, .1f, -.45f, -.2f, -.39f, -hw / 2, -.41f });
			// attached opens over the first 0.55 and closes from 2.2 over 0.8, widening the
			// Graphite arc and shortening the cyan one.
			float attached = UMath.Smooth(ph / .55f) * (1 - UMath.Smooth((ph - 2.2f) / .8f));
			m.Ring(.15f, .34f, .26f, .065f, Graphite, .05f + attached * .12f, 5.152212f, 56);
			m.Ring(.15f, .34f, .2f, .018f, Cyan.Alpha(.7f), .2f - attached * .2f, 4.712389f, 56);
			m.Rect(.11f, .27f, .08f, .11f, Ice); m.Polygon(Graphite, new[] { -.05f, .5f, .35f, .5f, .3f, .39f, .02f, .39f });
		}

		/// <summary>
		/// Recolours warm vertices of an already built mesh in place. A colour qualifies when R
		/// exceeds G by more than 0.12 and G exceeds B by more than 0.06. It then becomes (0.72R,
		/// 0.25R, R) with alpha kept. Orange (1, 0.39, 0.08) becomes (0.72, 0.25, 1). Red and Gold
		/// also qualify. Cream (1, 0.94, 0.76) fails the first test and stays as it is.
		/// </summary>
		internal static void TintSupernova(ArtMesh mesh)
		{
			for (int i = 0; i < mesh.Vertices.Count; i++)
			{
				ArtVertex v = mesh.Vertices[i]; Pigment c = v.Color;
				if (c.R > c.G + .12f && c.G > c.B + .06f)
				{
					float brightness = c.R;
					v.Color = new Pigment(brightness * .72f, brightness * .25f, brightness, c.A);
					mesh.Vertices[i] = v;
				}
			}
		}

		/// <summary>
		/// Paints a 4-second looping card: a ringed star collapses inward, flashes a white
		/// afterimage burst, then relaxes.
		/// </summary>
		internal static void SupernovaCard(ArtMesh m, float w, float h, float time)
		{
			m.Clear(); m.Space(0f, 0f, h, h); float ph = time % 4f, hw = w / h;
			Pigment violet = SupernovaPalette.Violet, pink = SupernovaPalette.Pink, white = SupernovaPalette.White, ink = SupernovaPalette.Ink;
			m.Rect(-hw / 2, -.5f, hw, 1, ink);
			for (int i = -4; i <= 4; i++) m.Polygon(new Pigment(.15f, .09f, .23f, 1f), i * .21f - .3f, -.5f, i * .21f - .2f, -.5f, i * .21f + .34f, .5f, i * .21f + .18f, .5f);
			// fall opens from phase 0.7 over 0.9 and closes from 2.6 over 1.4, which reaches 1 at
			// the 4.0 wrap.
			float fall = UMath.Smooth((ph - .7f) / .9f) * (1 - UMath.Smooth((ph - 2.6f) / 1.4f));
			// afterimage is nonzero only from phase 1.6 to 2.5, fading from 1. The white rays grow
			// outward by Out over the same span.
			float afterimage = ph >= 1.6f && ph < 2.5f ? 1f - UMath.Smooth((ph - 1.6f) / .9f) : 0f;
			float y = .04f;
			m.Disc(.02f, y, .32f + fall * .04f, .32f + fall * .04f, Dark, 40);
			for (int i = 0; i < 9; i++)
			{
				// Nine petals whose radius shrinks from 0.4 to 0.2 as fall rises. They sway by
				// 0.14 rad once per 4-second loop; every third petal is pink.
				float base0 = i * (float)Math.PI * 2 / 9 + .14f * UMath.Sin(ph * (float)Math.PI * 2 / 4), r = .4f - fall * .2f;
				m.Polygon(i % 3 == 0 ? pink : violet, C(base0) * r, y + S(base0) * r, C(base0 - .07f) * (r + .07f), y + S(base0 - .07f) * (r + .07f), C(base0 + .1f) * (r + .04f), y + S(base0 + .1f) * (r + .04f));
			}
			for (int i = 0; i < 3; i++) m.Ring(.02f, y, .34f + i * .045f - fall * .06f, .004f, i == 0 ? pink : new Pigment(.36f, .23f, .49f, 1f), i * 2 + ph * .15f * (1f - fall), 2.8f, 80);
			// The ink disc hides the petal bases and grows with fall, so the centre darkens as the
			// star collapses.
			m.Disc(.02f, y, .16f + fall * .06f, .16f + fall * .06f, ink, 40);
			if (afterimage > 0f)
			{
				float grow = UMath.Out((ph - 1.6f) / .9f);
				for (int i = 0; i < 8; i++) { float a = i * (float)Math.PI * 2 / 8f; m.Polygon(white.Alpha(afterimage), .02f, y, C(a - .03f) * (.18f + grow * .7f), y + S(a - .03f) * (.18f + grow * .7f), C(a + .03f) * (.18f + grow * .7f), y + S(a + .03f) * (.18f + grow * .7f)); }
				m.Ring(.02f, y, .06f + grow * .65f, .012f, white.Alpha(afterimage), 0, UMath.Tau, 80);
				m.Disc(.02f, y, .045f + afterimage * .08f, .045f + afterimage * .08f, white, 40);
			}
			else m.Disc(.02f, y, .018f, .018f, pink, 40);
			m.Line(-hw / 2 + .05f, -.43f, -hw / 2 + .19f, -.43f, .007f, violet);
			m.Line(hw / 2 - .2f, -.43f, hw / 2 - .05f, -.43f, .003f, pink);
		}

		/// <summary>
		/// Clears the mesh and draws a unit-radius danger zone for progress clamped to p. The fill
		/// brightens with p, a pink arc fills by -Tau × p, and six violet rings sweep inward. The
		/// core pulses and a ring of twelve teeth sits near the edge.
		/// </summary>
		internal static void SupernovaWarning(ArtMesh m, float radius, float progress)
		{
			m.Clear(); m.Space(0f, 0f, radius, radius);
			float p = UMath.Sat(progress); Pigment violet = SupernovaPalette.Violet, pink = SupernovaPalette.Pink;
			m.Disc(0f, 0f, 1f, 1f, violet.Alpha(.05f + .08f * p), 96);
			m.Ring(0f, 0f, 1f, .008f, violet, 0f, UMath.Tau, 128);
			m.Ring(0f, 0f, .98f, .012f, pink, (float)Math.PI * .5f, -UMath.Tau * p, 128);
			// Ring radius is 0.12 + 0.72 × (1 - Frac(p × 1.5 + i/6)), so the six rings stay 1/6 of
			// a cycle apart and contract as p rises. Their rotation grows with p², so it speeds up
			// near the end.
			for (int i = 0; i < 6; i++) { float a = i * UMath.Tau / 6f + p * p * 2.6f, t = .72f * (1 - UMath.Frac(p * 1.5f + i / 6f)) + .12f; m.Ring(0, 0, t, .008f, violet.Alpha(.5f), a, 1.3f, 80); m.Line(C(a) * .75f, S(a) * .75f, C(a + .27f) * (.22f + .05f * C(p * 20f)), S(a + .27f) * (.22f + .05f * C(p * 20f)), .005f, pink.Alpha(p * .65f)); }
			m.Disc(0, 0, .15f + .03f * p, .15f + .03f * p, violet.Alpha(.13f + .15f * p), 40);
			m.Ring(0, 0, .12f, .012f, pink.Alpha(.6f + .4f * p), 0, UMath.Tau, 80); m.Disc(0, 0, .075f + .01f * S(p * 36), .075f + .01f * S(p * 36), SupernovaPalette.Ink, 40);
			for (int i=0;i<12;i++){float a=i*(float)Math.PI*2/12;m.Polygon(violet.Alpha(.5f),C(a)*.92f,S(a)*.92f,C(a-.02f)*.96f,S(a-.02f)*.96f,C(a+.02f)*.96f,S(a+.02f)*.96f);}
		}

		/// <summary>
		/// Clears the mesh and draws a unit-radius violet blast aged age. The early return comes
		/// after Clear, so ages above 2.8 leave the mesh empty.
		/// </summary>
		internal static void SupernovaBlast(ArtMesh m, float radius, float age, int seed)
		{
			m.Clear(); m.Space(0f, 0f, radius, radius);
			// hold keeps the rays and debris at full strength until age 1, then fades them over
			// 1.7 s.
			float hold = 1f - UMath.Smooth((age - 1f) / 1.7f);
			Pigment violet = SupernovaPalette.Violet, pink = SupernovaPalette.Pink, white = SupernovaPalette.White;
			if (age > 2.8f) return;
			float core = UMath.Out(age / .6f);
			float spark = 1f - UMath.Sat(age / .18f), glow = 1f - UMath.Smooth((age - .18f) / .8f);
			m.Disc(0, 0, .22f + core * .28f, .22f + core * .28f, violet.Alpha(glow * .11f), 72);
			for (int i = 0; i < 7; i++)
			{
				// Seven glowing orbs at evenly spaced angles nudged by noise. They move out from
				// 0.12 to 0.43 as core grows.
				float angle = i * (float)Math.PI * 2f / 7f + UMath.Noise(seed + i * 37) * .25f;
				float distance = .12f + core * .31f, size = .055f + UMath.Noise(seed + i * 71) * .065f;
				float px = C(angle) * distance, py = S(angle) * distance;
				m.Disc(px, py, size * 1.7f, size * 1.7f, violet.Alpha(glow * .16f), 28);
				m.Disc(px, py, size, size, Pigment.Blend(pink, white, .35f).Alpha(glow * .7f), 28);
				m.Ring(px, py, size * 1.12f, .009f, white.Alpha(glow * .8f), angle, 2.8f, 80);
			}
			// Four shock rings, each starting 0.035 later and lasting 0.08 longer, with
			// alternating white and violet.
			for (int i = 0; i < 4; i++) { float sh = UMath.Out((age - i * .035f) / (.65f + i * .08f)); m.Ring(0, 0, .02f + sh * (1.03f + i * .055f), .008f + .022f * (1 - sh), (i % 2 == 0 ? white : violet).Alpha((1 - sh) * .85f), 0, UMath.Tau, 128); }
			for (int i = 0; i < 16; i++)
			{
				float a = i * (float)Math.PI * 2 / 16 + UMath.Noise(seed + i) * .12f, outer = (.3f + UMath.Noise(seed + i * 91) * .75f) * core;
				m.Polygon(violet.Alpha(hold * .55f), 0, 0, C(a - .04f) * outer, S(a - .04f) * outer, C(a) * outer * 1.15f, S(a) * outer * 1.15f, C(a + .04f) * outer, S(a + .04f) * outer);
				float prevX = 0f, prevY = 0f;
				// Each ray is drawn as five segments. Their sideways offset is noise × 0.12 scaled
				// by p, so the zigzag widens toward the tip, and it is rotated into the ray's
				// direction.
				for (int j = 1; j <= 5; j++)
				{
					float p = j / 5f, jagged = (UMath.Noise(seed + i * 33 + j) - .5f) * .12f * p;
					float pointX = C(a) * outer * p - S(a) * jagged, pointY = S(a) * outer * p + C(a) * jagged;
					m.Line(prevX, prevY, pointX, pointY, .003f + (1 - p) * .005f, (i % 3 == 0 ? white : pink).Alpha(hold * (1 - UMath.Sat(age / 1.4f))));
					prevX = pointX; prevY = pointY;
				}
			}
			// 42 short debris streaks at seeded angles. Their distance grows in proportion to age
			// + 0.05.
			for (int i = 0; i < 42; i++) { float a = UMath.Noise(seed + i * 713) * UMath.Tau, d = (.2f + UMath.Noise(seed + i * 97) * .8f) * (age + .05f); m.Line(C(a) * d, S(a) * d, C(a) * (d - .025f), S(a) * (d - .025f), .004f, (i % 3 == 0 ? white : violet).Alpha(hold)); }
			m.Ring(0, 0, .18f + core * .2f, .04f * (1 - UMath.Sat(age / 1.5f)), violet.Alpha(hold), 0, UMath.Tau, 80);
			m.Disc(0, 0, .16f + .12f * spark, .16f + .12f * spark, pink.Alpha(1 - UMath.Sat(age / .7f)), 40); m.Disc(0, 0, .1f + .16f * spark, .1f + .16f * spark, white.Alpha(1 - UMath.Sat(age / .35f)), 40);
		}

		/// <summary>
		/// C and S forward to UMath.Cos and UMath.Sin so the drawing code stays short.
		/// </summary>
		static float C(float a) { return UMath.Cos(a); }
		static float S(float a) { return UMath.Sin(a); }

		/// <summary>
		/// Draws three thick arc blades 120° apart, starting at rotation + 0.2, with ring thickness
		/// 0.62 × radius, around a centre disc of 0.23 × radius.
		/// </summary>
		internal static void Trefoil(ArtMesh m, float x, float y, float radius, Pigment color, float rotation = 0f)
		{
			for (int i = 0; i < 3; i++) m.Ring(x, y, radius, radius * .62f, color, rotation + i * UMath.Tau / 3f + .2f, 1.0471976f, 60);
			m.Disc(x, y, radius * .23f, radius * .23f, color, 24);
		}

		/// <summary>
		/// Paints a looping card of a sealed dial that charges, opens three petals with a flash,
		/// then closes.
		/// </summary>
		internal static void Card(ArtMesh m, float w, float h, float time)
		{
			m.Clear(); m.Space(0f, 0f, h, h);
			// % and * are evaluated left to right, so ph is (time % 3) × 3.2 and runs from 0 to
			// 9.6 over the 3-second loop. The windows below are in these stretched units, so ph
			// 3.2 is 1 second in.
			float hw = w / h, ph = time % 3f * 3.2f;
			m.Rect(-hw / 2f, -.5f, hw, 1f, Dark);
			for (int i = -7; i <= 7; i++) { float x = i * .19f; m.Polygon(Plate.Alpha(.6f), x - .35f, -.6f, x - .28f, -.6f, x + .25f, .6f, x + .18f, .6f); }
			for (int i = 0; i < 16; i++)
			{
				float a = i * UMath.Tau / 16f, r = .46f;
				m.Line(C(a) * r, .04f + S(a) * r, C(a) * (r + .025f), .04f + S(a) * (r + .025f), .004f, Brass.Alpha(.5f));
			}
			// open rises from ph 3.2 to 3.9 and falls from 7.4 over 2.2, reaching 1 at 9.6.
			float open = UMath.Smooth((ph - 3.2f) / .7f) * (1f - UMath.Smooth((ph - 7.4f) / 2.2f));
			// charge rises from ph 2.2 over 1, then is multiplied by 1 - open, so it drops as the
			// petals part.
			float charge = UMath.Smooth((ph - 2.2f) / 1f) * (1f - open);
			// burst runs from 0 to 1 between ph 3.9 and 4.5. flash is 1 - burst only inside that
			// span.
			float burst = UMath.Sat((ph - 3.9f) / .6f);
			float flash = ph >= 3.9f && ph < 4.5f ? 1f - burst : 0f;
			// spin completes one sine cycle per 9.6 units, so its value at the wrap matches the
			// start.
			float cy = .045f, spin = .12f * S(ph * UMath.Tau / 9.6f);
			m.Ring(0f, cy, .4f, .003f, Brass, -.5f, 4.6f, 80);
			m.Ring(0f, cy, .375f, .014f, Plate, 1.5f, 4.5f, 80);
			m.Ring(0f, cy, .36f - charge * .014f, .008f, Orange.Alpha(.75f), spin, UMath.Tau, 80);
			m.Disc(0f, cy, .333f, .333f, new Pigment(.025f, .028f, .04f, 1f), 40);
			m.Ring(0f, cy, .322f, .021f, Brass.Alpha(.45f), 0f, UMath.Tau, 80);
			for (int i = 0; i < 28; i++) { float a = i * UMath.Tau / 28f; m.Line(C(a) * .3f, cy + S(a) * .3f, C(a) * .285f, cy + S(a) * .285f, .003f, (i % 7 == 0 ? Gold : Brass).Alpha(.8f)); }
			m.Disc(0f, cy, .1f + open * .045f + flash * .045f, .1f + open * .045f + flash * .045f, Red, 40);
			m.Disc(0f, cy, .06f + open * .05f, .06f + open * .05f, Orange, 40);
			m.Disc(0f, cy, .022f + open * .04f + flash * .06f, .022f + open * .04f + flash * .06f, Cream, 40);
			// Three petals 120° apart from 0.45 rad. They slide outward by up to 0.11 as open
			// rises.
			for (int i = 0; i < 3; i++)
			{
				float a = i * UMath.Tau / 3f + .45f, spread = open * .11f;
				float px = C(a) * spread, py = cy + S(a) * spread, a0 = a - .48f, a1 = a + .48f;
				m.Polygon(new Pigment(.25f, .18f, .18f, 1f), px + C(a0) * .14f, py + S(a0) * .14f, px + C(a0) * .27f, py + S(a0) * .27f, px + C(a1) * .27f, py + S(a1) * .27f, px + C(a1) * .14f, py + S(a1) * .14f);
				m.Line(px + C(a0) * .14f, py + S(a0) * .14f, px + C(a1) * .14f, py + S(a1) * .14f, .008f, Gold);
				m.Ring(px, py, .252f, .045f, Red, a - .33f, .66f, 60);
				m.Ring(px, py, .238f, .008f, Orange, a - .33f, .66f, 60);
			}
			// The trefoil fades out as the petals open.
			Trefoil(m, 0f, cy, .108f, Dark.Alpha(1f - open));
			if (flash > 0f)
			{
				m.Ring(0f, cy, .17f + burst * .55f, .018f * (1f - burst) + .002f, Cream.Alpha(flash), 0f, UMath.Tau, 80);
				m.Line(-hw / 2f, cy, hw / 2f, cy, .006f * flash, Cream.Alpha(flash * .8f));
			}
			m.Ring(0f, cy, .42f, .004f, Gold.Alpha(.75f), -.7f + spin, .45f, 80);
			m.Ring(0f, cy, .42f, .004f, Brass, 2.3f - spin, .85f, 80);
			m.Rect(-hw / 2f + .06f, -.43f, .12f, .009f, Red);
			m.Rect(-hw / 2f + .06f, -.45f, .065f, .004f, Brass);
			m.Rect(hw / 2f - .19f, -.43f, .13f, .004f, Brass);
		}

		/// <summary>
		/// Clears the mesh and draws a red unit-radius danger zone for progress clamped to p. It
		/// has a gold fill arc, three inward-sweeping rings, 24 edge teeth that deepen with p, a
		/// shrinking centre ring and a trefoil.
		/// </summary>
		internal static void Warning(ArtMesh m, float radius, float progress)
		{
			m.Clear(); m.Space(0f, 0f, radius, radius);
			float p = UMath.Sat(progress);
			m.Disc(0f, 0f, 1f, 1f, Red.Alpha(.065f + p * .07f), 96);
			m.Ring(0f, 0f, 1f, .008f, Red.Alpha(.9f), 0f, UMath.Tau, 128);
			m.Ring(0f, 0f, .972f, .012f, Gold.Alpha(.8f), 1.5707964f, -p * UMath.Tau, 128);
			for (int i = 0; i < 3; i++)
			{
				// Ring radius is 0.18 + 0.77 × (1 - Frac(p × 1.45 + i/3)). Alpha is 0.1 + 0.18 ×
				// r, so larger rings are brighter.
				float r = .18f + .77f * (1f - UMath.Frac(p * 1.45f + i / 3f));
				m.Ring(0f, 0f, r, .008f, Red.Alpha(.1f + .18f * r), i * 2 + p * .3f, 1.15f, 80);
			}
			for (int i = 0; i < 24; i++)
			{
				// Teeth deepen from 0.018 at p 0 to 0.043 at p 1.
				float a = i * UMath.Tau / 24f, outer = .915f, depth = .018f + .025f * p;
				m.Polygon(Red.Alpha(.4f + .4f * p), C(a) * (outer - depth), S(a) * (outer - depth), C(a - .018f) * outer, S(a - .018f) * outer, C(a + .018f) * outer, S(a + .018f) * outer);
			}
			m.Ring(0f, 0f, .15f - .04f * p, .006f, Cream.Alpha(.5f + .4f * p), 0f, UMath.Tau, 80);
			Trefoil(m, 0f, 0f, .075f, Red.Alpha(.8f));
		}

		/// <summary>
		/// Clears the mesh and draws a unit-radius mushroom explosion aged age: shock waves, a
		/// fireball, side smoke, a rising stem and cap, and ballistic sparks. Seeded noise varies
		/// the shapes. The early return comes after Clear, so from age 3.2 the mesh is left empty.
		/// </summary>
		internal static void Explosion(ArtMesh m, float radius, float age, int seed)
		{
			m.Clear(); m.Space(0f, 0f, radius, radius);
			// Negative ages are drawn as age 0. fade starts at 1.15 s and is complete by 3.05 s.
			float t = Math.Max(0f, age), fade = 1f - UMath.Smooth((t - 1.15f) / 1.9f);
			if (t >= 3.2f) return;
			// Three shock waves, each starting 0.07 later and lasting 0.9 s. Each also carries
			// eight gold arc dashes.
			for (int wave = 0; wave < 3; wave++)
			{
				float local = t - wave * .07f;
				if (local < 0f || local > .9f) continue;
				float grow = UMath.Out(local / .9f), alpha = (1f - grow) * .9f;
				m.Ring(0f, 0f, .04f + grow * (1.05f + wave * .12f), .012f + .035f * (1f - grow), (wave == 0 ? Cream : Orange).Alpha(alpha), 0f, UMath.Tau, 128);
				for (int i = 0; i < 8; i++) m.Ring(0f, 0f, .12f + grow * 1.18f, .012f * (1f - grow) + .002f, Gold.Alpha(alpha * .7f), i * UMath.Tau / 8f + wave * .2f, .23f, 80);
			}
			// core grows over the first 0.13 s. fire fades from 0.14 s over 0.7 s, and the
			// fireball is skipped once it reaches zero.
			float core = UMath.Out(t / .13f), fire = 1f - UMath.Smooth((t - .14f) / .7f);
			if (fire > 0f)
			{
				for (int i = 0; i < 18; i++)
				{
					float a = i * UMath.Tau / 18f + UMath.Noise(seed + i) * .12f, reach = (.36f + UMath.Noise(seed + i * 43) * .38f) * core;
					m.Polygon(Red.Alpha(fire * .85f), 0f, 0f, C(a - .13f) * reach * .55f, S(a - .13f) * reach * .55f, C(a) * reach, S(a) * reach, C(a + .13f) * reach * .55f, S(a + .13f) * reach * .55f);
				}
				for (int i = 0; i < 7; i++)
				{
					float a = i * UMath.Tau / 7f, n = UMath.Noise(seed + 62 + i);
					m.Disc(C(a) * .16f * core, S(a) * .15f * core, (.17f + n * .06f) * core, (.15f + n * .06f) * core, Orange.Alpha(fire * .88f), 28);
				}
				m.Disc(0f, 0f, .24f * core, .21f * core, Gold.Alpha(fire), 40);
				m.Disc(0f, 0f, .16f * core, .14f * core, Cream.Alpha(fire), 40);
			}
			// Fourteen ground puffs alternating left and right. They spread outward over 1.4 s and
			// blend from Orange toward Smoke as time passes.
			for (int i = 0; i < 14; i++)
			{
				float side = i % 2 == 0 ? -1f : 1f, n = UMath.Noise(seed + 110 + i * 13);
				float px = side * (.08f + UMath.Out(t / 1.4f) * (.25f + n * .56f)), py = -.05f + S(i * 3.1f) * .055f + t * .03f;
				m.Disc(px, py, (.075f + n * .075f) * UMath.Out(t / .22f), .035f + n * .06f, Pigment.Blend(Orange, Smoke, UMath.Sat(t * 1.25f + n * .3f)).Alpha(fade * .68f), 24);
			}
			// The stem height grows from 0.12 to 0.81 as rise goes from 0 to 1. stem widens it in
			// over about 0.32 s.
			float rise = UMath.Out((t - .08f) / 1.3f), stem = UMath.Out((t - .1f) / .32f), height = .12f + .69f * rise;
			m.Polygon(Pigment.Blend(Orange, Smoke, UMath.Sat(t * .65f)).Alpha(fade * stem), -.15f * stem, 0f, -.11f * stem, height * .44f, -.2f * stem, height, .21f * stem, height, .1f * stem, height * .41f, .15f * stem, 0f);
			for (int i = 0; i < 5; i++)
			{
				float along = (i + .5f) / 5f, n = UMath.Noise(seed + 400 + i);
				float px = S(i * 3.4f + t * 1.6f) * (.025f + .05f * rise), py = along * height, size = (.12f + n * .055f) * stem;
				m.Disc(px, py, size, size * 1.12f, Pigment.Blend(Gold, Smoke, UMath.Sat(t * .66f + along * .08f + n * .16f)).Alpha(fade * .86f), 28);
				m.Disc(px - size * .23f, py - size * .15f, size * .47f, size * .68f, Orange.Alpha((1f - UMath.Sat(t / 1.3f)) * fade * .45f), 24);
			}
			// The cap rises from 0.13 to 0.77 and widens with rise. Its seven puffs sit on a
			// half-ellipse with u from -1 to 1, so the end puffs sit at capY and the middle one
			// 0.16 higher.
			float capY = .13f + .64f * rise, capWidth = (.22f + .37f * rise) * stem;
			for (int i = 0; i < 7; i++)
			{
				float u = (i - 3) / 3f, n = UMath.Noise(seed + 800 + i * 37), wobble = t * .75f + i * 2.1f;
				float px = u * capWidth + S(wobble) * .018f * rise, py = capY + UMath.Sqrt(1f - u * u) * .16f + n * .055f, size = (.14f + n * .1f) * stem;
				Pigment tone = Pigment.Blend(Red, Smoke, UMath.Sat(t * .6f + n * .2f));
				m.Disc(px, py, size, size * (.85f + n * .2f), tone.Alpha(fade * .95f), 32);
				m.Disc(px - size * .23f, py - size * .3f, size * .67f, size * .5f, Orange.Alpha(fade * Math.Max(0f, 1f - t / 1.6f) * .75f), 28);
			}
			for (int i = 0; i < 9; i++)
			{
				float u = (i - 4) / 4f, n = UMath.Noise(seed + 1500 + i * 71);
				float px = u * capWidth, py = capY - .035f + S(i * 2.7f + t * 1.4f) * .03f, size = (.08f + n * .08f) * stem;
				m.Disc(px, py, size * 1.12f, size * .7f, Pigment.Blend(Orange, Smoke, UMath.Sat(t * .65f + n * .2f)).Alpha(fade * .9f), 28);
				m.Ring(px, py, size * .83f, size * .1f, Gold.Alpha(fade * Math.Max(0f, 1f - t / 1.4f) * .65f), 3.1f + n * .3f, 2.1f, 40);
			}
			// 46 sparks. vy is |sin a| × speed + 0.12, so every spark starts upward, and gravity
			// pulls it back with 0.32 t². A spark is skipped after its own life, 0.65 + 1.45 ×
			// noise.
			for (int i = 0; i < 46; i++)
			{
				float n = UMath.Noise(seed + i * 173), a = UMath.Noise(seed + i * 31 + 90) * UMath.Tau, speed = .25f + n * .72f;
				float vx = C(a) * speed, vy = Math.Abs(S(a)) * speed + .12f, life = .65f + UMath.Noise(seed + i * 83) * 1.45f;
				if (t > life) continue;
				// The tail starts at the spark's position 0.11 s earlier, or at the origin while t
				// is below 0.11.
				float px = vx * t, py = vy * t - .32f * t * t, tail = Math.Min(t, .11f);
				Pigment spark = (i % 4 == 0 ? Smoke : i % 3 == 0 ? Gold : Orange).Alpha((1f - t / life) * .9f);
				m.Line(px, py, vx * (t - tail), vy * (t - tail) - .32f * (t - tail) * (t - tail), .003f + n * .006f, spark);
				if (i % 4 == 0) m.Polygon(spark, px - .009f, py, px, py + .014f, px + .013f, py, px, py - .01f);
			}
			// The white flash fades over the first 0.13 s while its disc grows.
			float flash = 1f - UMath.Sat(t / .13f);
			m.Disc(0f, 0f, .08f + .24f * (1f - flash), .08f + .22f * (1f - flash), Cream.Alpha(flash), 64);
		}

		/// <summary>
		/// Clears the mesh and draws the ability panel using w, h and fixed sizes directly: a
		/// chamfered backing plate and a gauge at 54 from the left edge. The gauge has a charge
		/// arc, a trefoil, a ready glow and an optional casting arc.
		/// </summary>
		internal static void Hud(ArtMesh m, float w, float h, float charge, bool ready, float casting, float time)
		{
			m.Clear(); m.Space(0f, 0f, 1f, 1f);
			float left = -w / 2f, bottom = -h / 2f;
			// Eight vertices cut the corners by 11, 15, 10 and 11 units.
			m.Polygon(new Pigment(.055f, .05f, .065f, .95f), left + 11f, bottom, left + w - 15f, bottom, left + w, bottom + 15f, left + w, bottom + h - 10f, left + w - 10f, bottom + h, left + 11f, bottom + h, left, bottom + h - 11f, left, bottom + 11f);
			Pigment trim = ready ? Gold : Brass;
			m.Line(left + 14f, bottom + h - 1f, left + w - 12f, bottom + h - 1f, 1f, trim.Alpha(.55f));
			m.Line(left + 14f, bottom + 1f, left + w - 16f, bottom + 1f, 1f, trim.Alpha(.35f));
			float cx = left + 54f, cy = 0f, ring = 36f;
			m.Disc(cx, cy, 31f, 31f, Plate, 40);
			m.Ring(cx, cy, ring, 3.5f, Brass.Alpha(.45f), 0f, UMath.Tau, 100);
			// charge is on a 0–100 scale, so 50 fills half the arc. Ready forces a full arc.
			float fill = ready ? 1f : UMath.Sat(charge / 100f);
			m.Ring(cx, cy, ring, 3.5f, ready ? Gold : Orange, 1.5707964f, -UMath.Tau * fill, 100);
			for (int i = 0; i < 24; i++)
			{
				float a = i * UMath.Tau / 24f, outer = i % 6 == 0 ? 46f : 44f;
				m.Line(cx + C(a) * 41f, S(a) * 41f, cx + C(a) * outer, S(a) * outer, 1f, Brass.Alpha(.65f));
			}
			Trefoil(m, cx, cy, 20f, ready ? Cream : Orange.Alpha(.65f + fill * .35f), -.1f);
			if (ready)
			{
				float pulse = .5f + .5f * S(time * 3.2f);
				m.Ring(cx, cy, 48f + pulse, 1f, Gold.Alpha(.2f + .25f * pulse), 0f, UMath.Tau, 80);
				m.Ring(cx, cy, 43f, 1.4f, Cream, time * .65f, .55f, 80);
				m.Polygon(Gold, left + w - 20f, bottom + h - 16f, left + w - 13f, bottom + h - 16f, left + w - 13f, bottom + h - 9f);
			}
			// The casting progress arc sits inside the gauge at radius 29 and grows with casting
			// clamped by Sat.
			if (casting > 0f) m.Ring(cx, cy, 29f, 4f, Red, 1.5707964f, -UMath.Tau * UMath.Sat(casting), 100);
			m.Line(left + 108f, bottom + 20f, left + 108f, bottom + h - 20f, 1f, Brass.Alpha(.6f));
			m.Rect(left + 122f, bottom + 17f, 20f, 2f, ready ? Gold : Red);
		}

		/// <summary>
		/// Clears the mesh and draws pulsing brackets around a bar of width w and height h, with
		/// outward chevrons, a scanning highlight and a bobbing badge above.
		/// </summary>
		internal static void HealthReady(ArtMesh m, float w, float h, float time)
		{
			m.Clear(); m.Space(0f, 0f, 1f, 1f);
			// h is floored at 0.001 so the unit-based sizes never collapse to zero. pulse swings
			// between 0.44 and 1.0.
			float unit = Math.Max(.001f, h), pulse = .72f + .28f * S(time * 5.2f);
			float reach = unit * 1f, stroke = unit * .17f;
			foreach (int side in new[] { -1, 1 })
			{
				// Each bracket sits 0.65 units outside the bar's half-width. Its top and bottom
				// caps reach 0.9 units back toward the bar, and its chevron points away from the
				// bar.
				float x = side * (w * .5f + unit * .65f);
				m.Line(x, -reach, x, reach, stroke, Gold.Alpha(pulse));
				m.Line(x, reach, x - side * unit * .9f, reach, stroke, Gold.Alpha(pulse));
				m.Line(x, -reach, x - side * unit * .9f, -reach, stroke, Gold.Alpha(pulse));
				m.Line(x + side * unit * .65f, -unit * .5f, x + side * unit * 1.05f, 0f, stroke, Cream.Alpha(pulse));
				m.Line(x + side * unit * 1.05f, 0f, x + side * unit * .65f, unit * .5f, stroke, Cream.Alpha(pulse));
			}
			m.Line(-w * .5f, -reach, w * .5f, -reach, stroke * .65f, Gold.Alpha(.7f));
			// time × 0.75 grows by 1 every 1.33 s, and Frac of it moves the highlight from the
			// bar's left end toward its right.
			float scan = -w * .5f + UMath.Frac(time * .75f) * w;
			m.Line(scan - w * .07f, reach, scan + w * .07f, reach, stroke * 1.2f, Cream.Alpha(pulse));
			// The badge bobs by 0.12 units with the same sine as pulse, so its motion stays in
			// step with the glow.
			float badgeY = unit * 2.45f, bob = unit * .12f * S(time * 5.2f);
			m.Polygon(new Pigment(.08f, .08f, .1f, 1f), 0f, badgeY + unit * 1.4f + bob, unit * 1.25f, badgeY + bob, 0f, badgeY - unit * 1.4f + bob, -unit * 1.25f, badgeY + bob);
			m.Polygon(Gold, unit * .22f, badgeY + unit * 1.1f + bob, -unit * .72f, badgeY - unit * .04f + bob, -unit * .08f, badgeY - unit * .04f + bob, -unit * .3f, badgeY - unit * 1.05f + bob, unit * .74f, badgeY + unit * .23f + bob, unit * .11f, badgeY + unit * .23f + bob);
			m.Line(-unit * .8f, badgeY - unit * 1f + bob, -unit * 1.25f, badgeY + bob, stroke * .7f, Cream.Alpha(pulse));
		}
	}
}
