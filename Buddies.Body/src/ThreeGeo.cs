/*
 * Supplies the colours and meshes for a scene laid out the way three.js lays its scenes out. Col
 * turns hue, saturation and lightness into RGB through Hue2Rgb and does no linear conversion,
 * while Hex decodes a packed 0xRRGGBB integer and converts each channel from sRGB to linear. Each
 * shape builder fills parallel vertex, normal and UV lists plus a triangle index list, then hands
 * them to Finish to become a Unity Mesh. LightSign can then check a finished mesh's triangle
 * winding against its normals.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.Body {
/// <summary>
/// The numbers the three.js-style scene builds its geometry and its colours out of: HSL and sRGB
/// colour conversions, and sphere, torus, cylinder, circle and plane meshes in three.js vertex
/// order with their generated UVs.
/// </summary>
public static class ThreeGeo {
	// Shared colour source.
	public static Vector3 Col(double h, double s, double l) {
		// Wraps any hue into [0, 360) before scaling to [0, 1); for example, h = -30 gives (-30 +
		// 360) % 360 = 330, so H is about 0.9167.
		double H = ((h % 360.0) + 360.0) % 360.0 / 360.0;
		H -= Math.Floor(H);
		s = s < 0.0 ? 0.0 : (s > 1.0 ? 1.0 : s);
		l = l < 0.0 ? 0.0 : (l > 1.0 ? 1.0 : l);
		// With no saturation, every channel equals the lightness, so the result is grey.
		if (s == 0.0) { float v = (float)l; return new Vector3(v, v, v); }
		// Standard HSL: h = 0, s = 1, l = 0.5 gives q = 1 and p = 0, which yields (1, 0, 0), pure
		// red.
		double q = l <= 0.5 ? l * (1.0 + s) : l + s - l * s;
		double p = 2.0 * l - q;
		return new Vector3(
			(float)Hue2Rgb(p, q, H + 1.0 / 3.0),
			(float)Hue2Rgb(p, q, H),
			(float)Hue2Rgb(p, q, H - 1.0 / 3.0));
	}

	static double Hue2Rgb(double p, double q, double t) {
		// t arrives as H plus or minus one third, so it can lie just outside [0, 1); one wrap
		// brings it back.
		if (t < 0.0) t += 1.0;
		if (t > 1.0) t -= 1.0;
		if (t < 1.0 / 6.0) return p + (q - p) * 6.0 * t;
		if (t < 0.5) return q;
		if (t < 2.0 / 3.0) return p + (q - p) * 6.0 * (2.0 / 3.0 - t);
		return p;
	}

	/// <summary>
	/// sRGB -> linear, with the same pow(c*0.9478673+0.0521327, 2.4) curve as three.js.
	/// </summary>
	public static float SrgbToLinear(float c) => c < 0.04045f ? c * 0.07739938f : Mathf.Pow(c * 0.9478673f + 0.0521327f, 2.4f);

	/// <summary>The inverse companion: linear -> sRGB.</summary>
	public static float LinearToSrgb(float c) => c < 0.0031308f ? c * 12.92f : 1.055f * Mathf.Pow(c, 0.41666f) - 0.055f;

	/// <summary>
	/// Channels are split out of 0xRRGGBB and made linear; 0xff8000 gives red 1.0 and green
	/// 128/255, about 0.502, which becomes about 0.216 linear.
	/// </summary>
	public static Vector3 Hex(int rgb) => new Vector3(
		SrgbToLinear(((rgb >> 16) & 0xff) / 255f),
		SrgbToLinear(((rgb >> 8) & 0xff) / 255f),
		SrgbToLinear((rgb & 0xff) / 255f));

	public static Vector4 V4(Vector3 v) => new Vector4(v.x, v.y, v.z, 1f);

	// --- shapes, three.js vertex order, UVs as generated -------------------------------------------

	static Mesh Finish(string name, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> idx) {
		var m = new Mesh { name = name };
		m.SetVertices(v);
		m.SetNormals(n);
		// A null UV list leaves channel 0 unset instead of failing.
		if (uv != null) m.SetUVs(0, uv);
		m.SetTriangles(idx, 0);
		// Bounds are recalculated only after the vertices and triangles are in place.
		m.RecalculateBounds();
		return m;
	}

	/// <summary>radius 1, parameterised like three.js's SphereGeometry.</summary>
	public static Mesh Sphere(int ws = 20, int hs = 14) {
		var V = new List<Vector3>(); var N = new List<Vector3>(); var U = new List<Vector2>();
		var Idx = new List<int>();
		var grid = new List<int[]>();
		int vi = 0;
		for (int iy = 0; iy <= hs; iy++) {
			var row = new int[ws + 1];
			double v = iy / (double)hs;
			// Each pole row has every vertex at the same point, so its u is shifted half a segment
			// to centre it over its triangle.
			double uOffset = iy == 0 ? 0.5 / ws : iy == hs ? -0.5 / ws : 0;
			for (int ix = 0; ix <= ws; ix++) {
				double u = ix / (double)ws;
				double th = u * Math.PI * 2, ph = v * Math.PI;
				var p = new Vector3(
					(float)(-Math.Cos(th) * Math.Sin(ph)), (float)Math.Cos(ph), (float)(Math.Sin(th) * Math.Sin(ph)));
				V.Add(p);
				N.Add(p.normalized);
				U.Add(new Vector2((float)(u + uOffset), (float)(1 - v)));
				row[ix] = vi++;
			}
			grid.Add(row);
		}
		for (int iy = 0; iy < hs; iy++) {
			for (int ix = 0; ix < ws; ix++) {
				// The four corners of one grid quad; the pole rows each emit only one of the two
				// triangles, since the other would be degenerate. With the defaults 20 and 14 this
				// gives 21 x 15 = 315 vertices and 520 triangles.
				int a = grid[iy][ix + 1], b = grid[iy][ix], c = grid[iy + 1][ix], d = grid[iy + 1][ix + 1];
				if (iy != 0) { Idx.Add(a); Idx.Add(b); Idx.Add(d); }
				if (iy != hs - 1) { Idx.Add(b); Idx.Add(c); Idx.Add(d); }
			}
		}
		return Finish("sphere", V, N, U, Idx);
	}

	/// <summary>three.js TorusGeometry(R, r, radial, tubular, arc).</summary>
	public static Mesh Torus(double R, double r, int radial, int tubular, double arc) {
		var V = new List<Vector3>(); var N = new List<Vector3>(); var U = new List<Vector2>();
		var Idx = new List<int>();
		for (int j = 0; j <= radial; j++) {
			for (int i = 0; i <= tubular; i++) {
				// u runs round the ring up to arc, and v runs round the tube; the last column and
				// row repeat the first positions so the UVs can reach 1.
				double u = i / (double)tubular * arc, v = j / (double)radial * Math.PI * 2;
				var p = new Vector3(
					(float)((R + r * Math.Cos(v)) * Math.Cos(u)),
					(float)((R + r * Math.Cos(v)) * Math.Sin(u)),
					(float)(r * Math.Sin(v)));
				var ct = new Vector3((float)(R * Math.Cos(u)), (float)(R * Math.Sin(u)), 0);
				V.Add(p);
				// The normal points from the tube's centre line at this u out to the vertex.
				N.Add((p - ct).normalized);
				U.Add(new Vector2(i / (float)tubular, j / (float)radial));
			}
		}
		for (int j = 1; j <= radial; j++) {
			for (int i = 1; i <= tubular; i++) {
				// Vertex (i, j) is stored at (tubular + 1) * j + i, so a, b, c and d are the
				// corners of one quad.
				int a = (tubular + 1) * j + i - 1, b = (tubular + 1) * (j - 1) + i - 1,
				    c = (tubular + 1) * (j - 1) + i, d = (tubular + 1) * j + i;
				Idx.AddRange(new[] { a, b, d, b, c, d });
			}
		}
		return Finish("torus", V, N, U, Idx);
	}

	/// <summary>
	/// three.js CylinderGeometry(rt, rb, h, rs): the side rings, then a cap for each end whose
	/// radius is above 0.
	/// </summary>
	public static Mesh Cylinder(double rt, double rb, double h, int rs) {
		var V = new List<Vector3>(); var N = new List<Vector3>(); var U = new List<Vector2>();
		var Idx = new List<int>();
		double centre = h / 2;
		// The normal's y follows the side's slope, so a tapered side is lit as sloped rather than
		// upright.
		double slope = (rb - rt) / h;
		var grid = new List<int[]>();
		int vi = 0;
		for (int y = 0; y <= 1; y++) {
			var row = new int[rs + 1];
			double radius = y * (rb - rt) + rt;
			for (int x = 0; x <= rs; x++) {
				double u = x / (double)rs, th = u * Math.PI * 2;
				double s = Math.Sin(th), co = Math.Cos(th);
				V.Add(new Vector3((float)(radius * s), (float)(-y * h + centre), (float)(radius * co)));
				N.Add(new Vector3((float)s, (float)slope, (float)co).normalized);
				U.Add(new Vector2((float)u, 1 - y));
				row[x] = vi++;
			}
			grid.Add(row);
		}
		for (int x = 0; x < rs; x++) {
			int a = grid[0][x], b = grid[1][x], c = grid[1][x + 1], d = grid[0][x + 1];
			// A zero-radius end collapses its row to one point, so the triangle that touches it is
			// dropped, which leaves a cone its tip.
			if (rt > 0) { Idx.AddRange(new[] { a, b, d }); }
			if (rb > 0) { Idx.AddRange(new[] { b, c, d }); }
		}
		for (int side = 1; side >= 0; side--) {
			double radius = side == 1 ? rt : rb;
			if (radius <= 0) continue;
			float sign = side == 1 ? 1 : -1;
			// Each cap has rs separate centre vertices, one per wedge, so each wedge can pair with
			// its own centre vertex.
			int centreIndex = vi;
			for (int x = 1; x <= rs; x++) {
				V.Add(new Vector3(0, (float)(centre * sign), 0)); N.Add(new Vector3(0, sign, 0));
				U.Add(new Vector2(0.5f, 0.5f)); vi++;
			}
			int start = vi;
			for (int x = 0; x <= rs; x++) {
				double u = x / (double)rs, th = u * Math.PI * 2;
				V.Add(new Vector3((float)(radius * Math.Sin(th)), (float)(centre * sign), (float)(radius * Math.Cos(th))));
				N.Add(new Vector3(0, sign, 0));
				// The cap's v coordinate is flipped by the sign, so the top and bottom caps mirror
				// each other in texture space.
				U.Add(new Vector2((float)(Math.Cos(th) * 0.5 + 0.5), (float)(Math.Sin(th) * 0.5 * sign + 0.5)));
				vi++;
			}
			for (int x = 0; x < rs; x++) {
				int a = centreIndex + x, b = start + x;
				// The winding is reversed on the bottom cap so that both caps face outward along
				// their own normal.
				if (side == 1) Idx.AddRange(new[] { b, b + 1, a });
				else Idx.AddRange(new[] { b + 1, b, a });
			}
		}
		return Finish("cylinder", V, N, U, Idx);
	}

	/// <summary>THREE.CircleGeometry(1, n): centre + n+1 ring, UVs on a unit square.</summary>
	public static Mesh Circle(int segs) {
		var V = new List<Vector3> { Vector3.zero }; var N = new List<Vector3> { Vector3.forward };
		var U = new List<Vector2> { new Vector2(0.5f, 0.5f) }; var Idx = new List<int>();
		for (int s = 0; s <= segs; s++) {
			double a = s / (double)segs * Math.PI * 2;
			V.Add(new Vector3((float)Math.Cos(a), (float)Math.Sin(a), 0)); N.Add(Vector3.forward);
			U.Add(new Vector2((float)(Math.Cos(a) + 1) / 2f, (float)(Math.Sin(a) + 1) / 2f));
		}
		// Index 0 is the centre, and ring vertices start at 1; the ring's last vertex repeats its
		// first, which closes the fan.
		for (int s = 1; s <= segs; s++) { Idx.Add(s); Idx.Add(s + 1); Idx.Add(0); }
		return Finish("circle", V, N, U, Idx);
	}

	/// <summary>THREE.PlaneGeometry(1, 1).</summary>
	public static Mesh Plane() {
		var V = new List<Vector3> {
			new Vector3(-.5f, .5f, 0), new Vector3(.5f, .5f, 0),
			new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0) };
		var N = new List<Vector3> { Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward };
		var U = new List<Vector2> { new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 0), new Vector2(1, 0) };
		// There are two triangles, top-left/bottom-left/top-right and
		// bottom-left/bottom-right/top-right, sharing the diagonal 2 to 1.
		var Idx = new List<int> { 0, 2, 1, 2, 3, 1 };
		return Finish("plane", V, N, U, Idx);
	}

	/// <summary>
	/// 1 when most triangles wind the same way as their vertex normals, -1 when most wind against them.
	/// </summary>
	public static float LightSign(Mesh m) {
		Vector3[] Vt = m.vertices, Nt = m.normals; int[] Ti = m.triangles;
		int lit = 0, dark = 0;
		for (int t = 0; t < Ti.Length; t += 3) {
			Vector3 a = Vt[Ti[t]], b = Vt[Ti[t + 1]], c = Vt[Ti[t + 2]];
			Vector3 geo = Vector3.Cross(b - a, c - a);
			var nrm = Nt[Ti[t]] + Nt[Ti[t + 1]] + Nt[Ti[t + 2]];
			// The geometric normal from the cross product is compared against the sum of the three
			// vertex normals.
			if (Vector3.Dot(geo, nrm) > 0) lit++; else dark++;
		}
		// A tie, including a mesh with no triangles, counts as lit and returns 1.
		return lit < dark ? -1f : 1f;
	}
}
}
