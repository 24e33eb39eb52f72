using System;

namespace CysaRa.Content;

// The arithmetic, worked out without Unity's vector types.
internal static class DragBuildMath
{
	// How thick a rib has to be before its height is worth keeping.
	internal const float Thin = 0.1f;

	// How close to parallel a ray and a plane or line may be before they are treated as not meeting at all.
	internal const float Edge = 0.08f;

	// The most steps a count is allowed to reach either way.
	internal const int Farthest = 1_000;

	// How many steps along the step vector the offset covers, rounded away from zero and held within Farthest either way.
	internal static int Steps(float dx, float dy, float dz, float sx, float sy, float sz)
	{
		// A step vector shorter than about 0.01 gives no direction, so the count is 0 rather than
		// a division by almost nothing.
		float s2 = sx * sx + sy * sy + sz * sz;
		if (s2 < 0.0001f) return 0;
		float along = (dx * sx + dy * sy + dz * sz) / s2;
		if (float.IsNaN(along) || float.IsInfinity(along)) return 0;
		// Clamping before the cast keeps the int conversion in range; an offset of 2.5 steps
		// rounds to 3, and -2.5 to -3.
		along = Math.Max(-Farthest, Math.Min(Farthest, along));
		return (int)Math.Round(along, MidpointRounding.AwayFromZero);
	}

	// The two caps, the larger first, each at least 1.
	internal static void Caps(int wide, int deep, out int most, out int least)
	{
		int a = Math.Max(1, wide);
		int b = Math.Max(1, deep);
		most = Math.Max(a, b);
		least = Math.Min(a, b);
	}

	// Brings both counts inside the caps, giving the larger cap to the longer count, and returns whether either moved.
	internal static bool Cap(ref int a, ref int b, int wide, int deep)
	{
		Caps(wide, deep, out int most, out int least);
		int orig_a = a;
		int orig_b = b;
		if (Math.Abs(a) >= Math.Abs(b))
		{
			// A count of n pieces past the start needs a cap of n+1, hence cap minus one; caps of
			// 5 and 3 let counts of 7 and -2 become 4 and -2.
			a = Clamp(a, most - 1);
			b = Clamp(b, least - 1);
		}
		else
		{
			a = Clamp(a, least - 1);
			b = Clamp(b, most - 1);
		}
		return a != orig_a || b != orig_b;
	}

	private static int Clamp(int n, int most)
	{
		if (most < 0) most = 0;
		// Keeps n within -most..most, so a count can run either way from the start.
		return n <= most ? n < -most ? -most : n : most;
	}

	// How many pieces the two counts add up to, counting the one the drag began on.
	internal static int Total(int left, int right) => (Math.Abs(left) + 1) * (Math.Abs(right) + 1);

	// Whether rows are laid along the first direction. The flatter of the two directions goes first; when they rise about equally, the
	// longer count goes first, and a tie goes to the first.
	internal static bool AFirst(float upA, float upB, int a, int b)
	{
		float oa = Math.Abs(upA);
		float ob = Math.Abs(upB);
		// Directions rising within 0.3 of each other count as equally flat.
		if (Math.Abs(oa - ob) > 0.3f) return oa < ob;
		return Math.Abs(a) >= Math.Abs(b);
	}

	// Where piece number index stands along both directions: 0 is the one the drag began on, and rows run along whichever direction
	// aFirst picks.
	internal static void Offset(int index, int a, int b, bool aFirst, out int i, out int j)
	{
		// A zero count steps as positive, which is harmless since its only offset is 0.
		int sa = a < 0 ? -1 : 1;
		int sb = b < 0 ? -1 : 1;
		int row;
		if (aFirst)
		{
			row = Math.Abs(a) + 1;
			// With a = 2, b = -1 and rows along a, the row holds 3, so index 4 lands at i = 1, j =
			// -1.
			i = index % row * sa;
			j = index / row * sb;
		}
		else
		{
			row = Math.Abs(b) + 1;
			j = index % row * sb;
			i = index / row * sa;
		}
	}

	// How many more of a piece the materials go round for. A resource that is not needed does not limit it.
	internal static int Afford(int[] have, int[] need)
	{
		int n = int.MaxValue;
		if (have == null || need == null) return n;
		for (int i = 0, j = Math.Min(have.Length, need.Length); i < j; i++)
			if (need[i] > 0) n = Math.Min(n, Math.Max(0, have[i]) / need[i]);
		return n;
	}

	// How far along a ray a plane stands, and whether it stands ahead within reach at all: a ray running nearly parallel to a plane
	// meets it at no place.
	internal static bool Meet(float ox, float oy, float oz, float rx, float ry, float rz, float px, float py, float pz, float nx, float ny, float nz, float far, out float t)
	{
		t = 0f;
		float r = (float)Math.Sqrt((double)(rx * rx + ry * ry + rz * rz));
		float n = (float)Math.Sqrt((double)(nx * nx + ny * ny + nz * nz));
		if (r < 0.0001f || n < 0.0001f) return false;
		float cosine = rx * nx + ry * ny + rz * nz;
		// Compared against Edge times both lengths, so unnormalized ray and normal vectors are
		// judged by angle only.
		if (Math.Abs(cosine) < Edge * r * n) return false;
		// The hit point is ox + t * r, so t * r is the distance in world units that reach is
		// measured by.
		t = ((px - ox) * nx + (py - oy) * ny + (pz - oz) * nz) / cosine;
		return t > 0f && t * r <= far;
	}

	// How far along the line through a point along a direction lies the point closest to a ray, and whether it can be worked out at all,
	// which nearly parallel ones cannot be.
	internal static bool Along(float ox, float oy, float oz, float rx, float ry, float rz, float px, float py, float pz, float ux, float uy, float uz, float far, out float s)
	{
		s = 0f;
		float w0x = px - ox;
		float w0y = py - oy;
		float w0z = pz - oz;
		float d = ux * ux + uy * uy + uz * uz;
		float e = ux * rx + uy * ry + uz * rz;
		float b = rx * rx + ry * ry + rz * rz;
		float wU = ux * w0x + uy * w0y + uz * w0z;
		float wR = rx * w0x + ry * w0y + rz * w0z;
		float det = d * b - e * e;
		// det is d * b times the squared sine of the angle between the two, so this rejects lines
		// closer than about 0.08 of a radian-sine to parallel.
		if (d < 0.0001f || b < 0.0001f || det < Edge * Edge * d * b) return false;
		s = (e * wR - b * wU) / det;
		// t is the ray's own parameter; only a point ahead of the eye and within reach counts.
		float t = (d * wR - e * wU) / det;
		return t > 0f && t * (float)Math.Sqrt(b) <= far;
	}

	// The ridge that is turned most squarely to a ray of sight, or -1 when there is no usable ridge.
	internal static int Facing(float rx, float ry, float rz, float[] nx, float[] ny, float[] nz)
	{
		int bestRidge = -1;
		float best = -1f;
		if (nx == null || ny == null || nz == null) return bestRidge;
		float r = (float)Math.Sqrt((double)(rx * rx + ry * ry + rz * rz));
		for (int i = 0, j = Math.Min(nx.Length, Math.Min(ny.Length, nz.Length)); i < j; i++)
		{
			float n = (float)Math.Sqrt((double)(nx[i] * nx[i] + ny[i] * ny[i] + nz[i] * nz[i]));
			if (n < 0.0001f || r < 0.0001f) continue;
			// Both sides of a ridge count the same, hence the absolute value; the small margin
			// makes an earlier ridge win a near tie.
			float square = Math.Abs(rx * nx[i] + ry * ny[i] + rz * nz[i]) / (n * r);
			if (square > best + 0.0001f)
			{
				best = square;
				bestRidge = i;
			}
		}
		return bestRidge;
	}

	// Whether a group of points all lie on one straight line, and if they do the direction along it: the two points furthest apart set
	// the direction, every other one has to fall on that same line, and the direction is turned to point up z, then y, then x.
	internal static bool Collinear(float[] xs, float[] ys, float[] zs, out float dx, out float dy, out float dz)
	{
		dx = 0f;
		dy = 0f;
		dz = 0f;
		if (xs == null || ys == null || zs == null) return false;
		int n = Math.Min(xs.Length, Math.Min(ys.Length, zs.Length));
		int bestI = -1, bestJ = -1;
		float best = -1f;
		for (int i = 0; i < n; i++)
			for (int j = i + 1; j < n; j++)
			{
				float ex = xs[j] - xs[i];
				float ey = ys[j] - ys[i];
				float ez = zs[j] - zs[i];
				float pos = ex * ex + ey * ey + ez * ez;
				if (pos > best)
				{
					best = pos;
					bestI = i;
					bestJ = j;
				}
			}
		// Points that all sit within Thin of each other give no direction worth using.
		if (bestI < 0 || best < Thin * Thin) return false;
		float lx = xs[bestJ] - xs[bestI];
		float ly = ys[bestJ] - ys[bestI];
		float lz = zs[bestJ] - zs[bestI];
		float length = (float)Math.Sqrt((double)best);
		for (int i = 0; i < n; i++)
		{
			float rx = xs[i] - xs[bestI];
			float ry = ys[i] - ys[bestI];
			float rz = zs[i] - zs[bestI];
			float cx = ry * lz - rz * ly;
			float cy = rz * lx - rx * lz;
			float cz = rx * ly - ry * lx;
			// The cross product length divided by the line length is each point's distance from
			// the line.
			float off = (float)Math.Sqrt((double)(cx * cx + cy * cy + cz * cz)) / length;
			if (off > Thin) return false;
		}
		// Flipping to a fixed sign makes the same line give the same direction whichever point was
		// found first.
		if (lz < -0.0001f || Math.Abs(lz) <= 0.0001f && (ly < -0.0001f || Math.Abs(ly) <= 0.0001f && lx < 0f))
		{
			lx = 0f - lx;
			ly = 0f - ly;
			lz = 0f - lz;
		}
		dx = lx;
		dy = ly;
		dz = lz;
		return true;
	}
}
