using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Buddies.Evolution.Organism {
	/// An arrival, described the way a neighbour sees it.
	public sealed class NeighbourSnap {
		public int Id;
		public double X, Y, Hx, Hy;
		public int LastAction;
		public bool Alive, Asleep, Calling, Carried, Body;
		public int Lv;
		public int EvAction;
		public double EvVs;
		public long EvRound = -1;
		/// Which kind of event fired last (`-1` none).
		public int EvKind = -1;
	}
	/// A fault the vale's loop has absorbed.
	public sealed class ValeFault {
		public Sim Sim;
		public string Where;
		public Exception Error;
		public long Tick;
	}
	/// One thing a life carries out of its step: born / died / buried / arrived / departed.
	public sealed class ValeEvent {
		public int Kind;
		public Sim Sim;
		public string Id;
		/// The world's tick its step was in.
		public long Tick;
		/// A crossing's far end.
		public string To;
		public const int BORN = 0, DIED = 1, BURIED = 2, ARRIVED = 3, DEPARTED = 4;
		/// A departure read as the life moving out (to the archive or another vale).
		public const int MOVED = DEPARTED;
		/// The wilds' happenings as the vale's sounds number them: a stir of the water (a splash
		/// when loud, a ripple when soft).
		public enum L { Stir = 2 }
		public static readonly string[] NAMES = {
			"born", "died", "buried", "arrived", "departed",
		};
	}
	/// A tick paused between steps.
	public sealed class ValeCursor {
		/// 0 = at the step's start; other phases carry K, I and N as their own position.
		public int Phase;
		public int K, I, N;
		public bool AtBoundary { get { return Phase == 0; } }
	}
	/// Raising one vale and admitting its arrivals.
	public static class ValeSpecies {
		/// Marks the vale as a vivarium with a life scale of at least `1`.
		public static void World(ValeShared v, int lifeScale) {
			if (v == null) return;
			v.Vivarium = true;
			v.LifeScale = Math.Max(1, lifeScale);
		}
		/// The species of the world, from its first founder.
		public static void FormatOf(ValeShared v, Sim first) {
			if (v == null || first == null) return;
			v.BodyVale = Body.IsBody(first);
			v.MindVale = MindGenome.Is(first);
			v.FormVale = FormGenome.Is(first);
		}
		/// An operated world's setup: life scale, species, and the operated flag.
		public static void FoundOperated(ValeShared v, int lifeScale, Sim first) {
			if (v == null) return;
			World(v, lifeScale);
			FormatOf(v, first);
			v.Operated = true;
		}
		/// Founds the germs of a body vale and has every resident carry them.
		public static void FoundGerms(ValeShared v) {
			if (v == null || !v.BodyVale) return;
			GermEnv.FoundVale(v);
			foreach (var r in v.Residents) GermEnv.Carry(v, r);
		}
		/// Why an arrival may not join this vale; null when it may.
		public static string Refusal(ValeShared v, Sim sim) {
			if (v == null || sim == null) return "no vale or no life";
			// Only the first 12 characters of the genome seed go into a refusal message; a null
			// seed shows as "?" and takes length 0, so Substring never runs past the end.
			string head = (sim.GenomeSeed ?? "?").Substring(0, Math.Min(12, (sim.GenomeSeed ?? "").Length));
			// The duplicate check runs before the format checks, so an arrival whose seed matches
			// a resident is refused as a duplicate even if its format also differs. Two null seeds
			// count as equal.
			foreach (var r in v.Residents) if (r != null && r.GenomeSeed == sim.GenomeSeed) return "an arrival was refused: a life with id " + (sim.GenomeSeed ?? "?").Substring(0, Math.Min(12, (sim.GenomeSeed ?? "").Length)) + " already lives here (one life per id)";
			// A vale holds genomes of one format only: body or not, mind or not, form or not.
			if (Body.IsBody(sim) != v.BodyVale) return "an arrival was refused: " + (Body.IsBody(sim) ? "a body genome" : "an E1 (non-body) genome") + " cannot join a vale of " + (v.BodyVale ? "body" : "E1") + " genomes (id " + head + ")";
			// Reached only when the body flags agree, so the non-mind wording can name the
			// arrival's own body or E1 kind.
			if (MindGenome.Is(sim) != v.MindVale) return "an arrival was refused: " + (MindGenome.Is(sim) ? "a mind genome" : Body.IsBody(sim) ? "a body genome" : "an E1 genome") + " cannot join a vale of " + (v.MindVale ? "mind" : "body") + " genomes (id " + head + ")";
			if (FormGenome.Is(sim) != v.FormVale) return "an arrival was refused: " + (FormGenome.Is(sim) ? "a form genome" : "an older (non-form) genome") + " cannot join a vale of " + (v.FormVale ? "form" : "non-form") + " genomes (id " + head + ")";
			return null;
		}
		/// Attaches an arrival to the vale: it gets a copy of the vale's marks and the daylight of the first
		/// resident that has one (200 otherwise), and the arrival is recorded.
		/// Returns `false` when the arrival is refused (`Refusal`'s reason is traced).
		public static bool Arrive(ValeShared v, Sim sim, int kind, double ux, double uy) {
			string why = Refusal(v, sim);
			// A null vale refuses with nothing traced, because there is no vale to trace to.
			if (why != null) { if (v != null) v.Trace(why); return false; }
			ValeShared.Attach(sim, v, ux, uy);
			// Each arrival gets its own list copied from the vale's marks, so later edits to the
			// vale's list do not reach it through this reference.
			Doors2D.SetMarks2(sim, new List<WorldMark>(v.Marks));
			double d = 200;
			// The arrival itself is skipped because Attach has already placed it among the
			// residents, so it must not take its own light.
			foreach (var m in v.Residents) if (m != sim && m.Light != null) { d = m.Light.Value; break; }
			Doors.SetDaylight(sim, d);
			Link.Arrived(v, sim, kind);
			if (v.BodyVale) GermEnv.Arrived(v, sim);
			// The birth tick is set last, after Link.Arrived, which presumably creates or fetches
			// the life record this line writes to.
			Link.LifeOf(sim).BornTick = v.Tick;
			return true;
		}
	}
	/// One life's or one vale's saved JSON, gzipped at the fastest level, with the SHA-256 of the JSON.
	public sealed class VaultBytes {
		public byte[] Gz;
		public string Sha;
		public int JsonBytes;
	}
	/// Packs a life or a vale into `VaultBytes`.
	public static class VaultPack {
		public const int CHUNK = 8192;
		private const int POOL_MAX = 2;
		/// Serializes one life and packs it.
		public static VaultBytes Pack(Sim sim) {
			if (sim == null) throw new ArgumentNullException("sim");
			var w = Json.W.Rent();
			try {
				Serialize.WriteTo(sim, w);
				return PackText(w.Builder);
			} finally { w.Release(); }
		}
		public static VaultBytes PackVale(ValeShared v) {
			if (v == null) throw new ArgumentNullException("v");
			var w = Json.W.Rent();
			try {
				v.WriteTo(w);
				return PackText(w.Builder);
			} finally { w.Release(); }
		}
		public static VaultBytes PackText(StringBuilder sb) {
			if (sb == null) throw new ArgumentNullException("sb");
			var ctx = RentCtx();
			// ctx.Bytes may be replaced by a larger array here; the pooled context keeps the grown
			// buffer for later packings.
			int n = Utf8(sb, ctx.Chars, ref ctx.Bytes);
			// The hash covers the uncompressed UTF-8 JSON, so it does not change with the gzip
			// level.
			string sha = Hex(ctx.Sha.ComputeHash(ctx.Bytes, 0, n), ctx.HexChars);
			var ms = ctx.Ms;
			// The pooled stream still holds the previous packing's bytes; clearing length and
			// position stops them leaking into this output.
			ms.SetLength(0); ms.Position = 0;
			// leaveOpen is true so the pooled MemoryStream survives; disposing the GZipStream
			// flushes the gzip trailer before ToArray runs.
			using (var gz = new GZipStream(ms, CompressionLevel.Fastest, true)) gz.Write(ctx.Bytes, 0, n);
			var bytes = new VaultBytes { Gz = ms.ToArray(), Sha = sha, JsonBytes = n };
			// The context is not released if an exception is thrown above; it is then dropped, and
			// the pool makes a new one later.
			ReleaseCtx(ctx);
			return bytes;
		}
		/// Encodes the builder as UTF-8 into `buf` chunk by chunk (never splitting a surrogate pair),
		/// growing it as needed; returns the byte count.
		public static int Utf8(StringBuilder sb, char[] chunk, ref byte[] buf) {
			if (sb == null) throw new ArgumentNullException("sb");
			if (chunk == null || chunk.Length < 2) throw new ArgumentException("the chunk must hold 2 chars or more", "chunk");
			Encoding enc = Encoding.UTF8;
			int len = sb.Length, read = 0, written = 0;
			// The first sizing assumes one byte per char plus one chunk's worst case, e.g. 20000
			// ASCII chars with an 8192 chunk gives 20000 + 24579.
			Grow(ref buf, 0, len + enc.GetMaxByteCount(Math.Min(len, chunk.Length)));
			while (read < len) {
				int take = Math.Min(chunk.Length, len - read);
				sb.CopyTo(read, chunk, 0, take);
				// A high surrogate at a chunk's end is held back and re-read at the start of the
				// next chunk, so the pair is encoded together. This needs a chunk of at least 2
				// chars, or take would drop to 0 and the loop would never end.
				if (read + take < len && char.IsHighSurrogate(chunk[take - 1])) take--;
				Grow(ref buf, written, written + enc.GetMaxByteCount(take));
				written += enc.GetBytes(chunk, 0, take, buf, written);
				read += take;
			}
			return written;
		}
		private static void Grow(ref byte[] buf, int keep, int need) {
			int have = buf == null ? 0 : buf.Length;
			if (have >= need) return;
			// Growth is at least 1.5 times, e.g. 1000 bytes needing 1001 grows to 1500.
			var grown = new byte[Math.Max(need, have + (have >> 1))];
			// Only the first keep bytes are copied; bytes past what has been written need not
			// survive.
			if (keep > 0) Buffer.BlockCopy(buf, 0, grown, 0, keep);
			buf = grown;
		}
		private static string Hex(byte[] hash, char[] output) {
			for (int i = 0; i < hash.Length; i++) {
				output[2 * i] = "0123456789abcdef"[hash[i] >> 4];
				output[2 * i + 1] = "0123456789abcdef"[hash[i] & 15];
			}
			return new string(output, 0, 2 * hash.Length);
		}
		private sealed class Ctx {
			public byte[] Bytes;
			public readonly char[] Chars = new char[CHUNK];
			public readonly MemoryStream Ms = new MemoryStream();
			public readonly SHA256 Sha = SHA256.Create();
			/// <summary>
			/// 64 chars hold the hex of a 32-byte SHA-256 digest.
			/// </summary>
			public readonly char[] HexChars = new char[64];
		}
		private static readonly object poolLock = new object();
		private static readonly Ctx[] pool = new Ctx[POOL_MAX];
		private static int poolN;
		/// One packing's own chunk/output/hash scratch — pooled, at most two kept.
		private static Ctx RentCtx() {
			// The slot is cleared so the pool keeps no reference to a context that is out on loan.
			lock (poolLock) { if (poolN > 0) { var c = pool[--poolN]; pool[poolN] = null; return c; } }
			return new Ctx();
		}
		private static void ReleaseCtx(Ctx c) {
			// When the pool is full the context is dropped rather than kept.
			lock (poolLock) { if (poolN < POOL_MAX) pool[poolN++] = c; }
		}
	}
}
