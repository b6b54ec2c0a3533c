/*
 * Loads a pinned GLB file of body-part meshes, turns each named part into a normalised Unity Mesh,
 * and caches the result process-wide. Load (a coroutine using UnityWebRequest) and FromFile
 * (synchronous) both return the static cached kit if one exists, and otherwise pass the bytes to
 * FromBytes. FromBytes checks the MD5, runs Parse, and records each problem in Warning instead of
 * throwing. Parse reads the JSON chunk with MiniJsonReader and the binary chunk directly, and
 * Normalise centres, scales and re-normals each part. A kit with warnings is still cached; only a
 * failed web request leaves the cache empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace Buddies.Body {
  // External GLB part kit, loaded from a single file. Each part is centred and scaled to a
  // unit half-extent box; node transforms are discarded and normals are recomputed.
  public sealed class PartsKit {
    public const string RelPath = "kit/buddy-parts.glb";
    /// <summary>
    /// Stored as lowercase hex, the same format Md5Hex produces. A mismatch only adds a warning,
    /// and parsing still proceeds.
    /// </summary>
    public const string ExpectedMd5 = "cab2481441be90b44eb48b7944f20c15";
    /// <summary>
    /// Part names are matched after numeric suffixes are stripped from node names.
    /// </summary>
    public static readonly string[] PART_NAMES = { "body", "head", "ear", "horn", "armU", "armL", "hand", "legU", "legL", "foot", "tooth" };
    /// <summary>
    /// These parts get the limb scaling in Normalise.
    /// </summary>
    private static readonly HashSet<string> LIMB_PARTS = new HashSet<string> { "armU", "armL", "legU", "legL" };

    public readonly Dictionary<string, Mesh> Mesh = new Dictionary<string, Mesh>();
    /// <summary>
    /// Holds a per-part value from ThreeGeo.LightSign, filled alongside Mesh.
    /// </summary>
    public readonly Dictionary<string, float> LightSign = new Dictionary<string, float>();
    public string Md5 = "";
    public string Warning = "";
    /// <summary>
    /// Shared by Load and FromFile; it is set once and never cleared here.
    /// </summary>
    private static PartsKit _cached;

    // True only when EVERY expected part is present AND no warning.
    public bool Ok => Warning.Length == 0 && Mesh.Count == PART_NAMES.Length;
    public static PartsKit Cached => _cached;

    public static IEnumerator Load(Action<PartsKit> done) {
      // Later calls return the first kit immediately, whichever path loaded it.
      if (_cached != null) { done(_cached); yield break; }
      string url = Application.streamingAssetsPath + "/" + RelPath;
      // A path with no scheme is turned into a file URL, and a path that already contains one is
      // used as is.
      if (!url.Contains("://")) url = "file://" + url;
      using (var req = UnityWebRequest.Get(url)) {
        yield return req.SendWebRequest();
        if (req.result != UnityWebRequest.Result.Success) {
          // The failure kit is passed to done but not cached, so a later call tries the request
          // again.
          var fail = new PartsKit { Warning = "KIT LOAD FAILED: " + req.error + " @ " + url };
          Debug.LogError("[KIT] " + fail.Warning);
          done(fail); yield break;
        }
        _cached = FromBytes(req.downloadHandler.data);
      }
      done(_cached);
    }

    // Synchronous variant of Load.
    public static PartsKit FromFile(string path) {
      if (_cached != null) return _cached;
      // path is ignored once any kit is cached.
      _cached = FromBytes(File.ReadAllBytes(path));
      return _cached;
    }

    public static PartsKit FromBytes(byte[] b) {
      var k = new PartsKit();
      k.Md5 = Md5Hex(b);
      if (k.Md5 != ExpectedMd5) k.Warning = "KIT MD5 MISMATCH got " + k.Md5 + " expected " + ExpectedMd5;
      // Parse errors are caught and appended, so meshes read before the failure are kept, and the
      // missing-part check below still runs.
      try { k.Parse(b); } catch (Exception e) { k.Warning += (k.Warning.Length > 0 ? " | " : "") + "KIT PARSE FAILED: " + e.Message; }
      var missing = new List<string>();
      foreach (var n in PART_NAMES) if (!k.Mesh.ContainsKey(n)) missing.Add(n);
      // Warnings are joined with " | ", so one string can carry MD5, parse and missing-part
      // messages together.
      if (missing.Count > 0) k.Warning += (k.Warning.Length > 0 ? " | " : "") + "kit missing: " + string.Join(",", missing);
      if (k.Warning.Length > 0) Debug.LogError("[KIT] " + k.Warning);
      else Debug.Log("[KIT] buddy-parts.glb md5=" + k.Md5 + " (pinned OK) parts=" + k.Mesh.Count);
      return k;
    }

    private void Parse(byte[] b) {
      // Checks the 12-byte GLB header's magic number. The first chunk's length is read at byte 12,
      // and its JSON text starts at byte 20.
      if (b.Length < 20 || BitConverter.ToUInt32(b, 0) != 0x46546C67) throw new Exception("not a GLB");
      int jsonLen = (int)BitConverter.ToUInt32(b, 12);
      string json = Encoding.UTF8.GetString(b, 20, jsonLen);
      // Binary data is taken to start right after the JSON chunk and the next 8-byte chunk header.
      int bin = 20 + jsonLen + 8;

      var root = (Dictionary<string, object>)MiniJsonReader.Parse(json);
      var nodes = (List<object>)root["nodes"];
      var meshes = (List<object>)root["meshes"];
      var accessors = (List<object>)root["accessors"];
      var views = (List<object>)root["bufferViews"];

      foreach (var node in nodes) {
        var nd = (Dictionary<string, object>)node;
        if (!nd.ContainsKey("mesh") || !nd.ContainsKey("name")) continue;
        var name = Regex.Replace((string)nd["name"], @"[._]\d+$", "");   // "hand.001" -> "hand"
        // The first node to produce a given part name wins; later duplicates and unknown names are
        // skipped.
        if (Array.IndexOf(PART_NAMES, name) < 0 || Mesh.ContainsKey(name)) continue;
        // Only the first primitive of the node's mesh is read, and node transforms are not
        // applied.
        var prim = (Dictionary<string, object>)((List<object>)((Dictionary<string, object>)meshes[ToInt(nd["mesh"])])["primitives"])[0];
        var attrs = (Dictionary<string, object>)prim["attributes"];
        var pos = ReadVec3(b, bin, accessors, views, ToInt(attrs["POSITION"]));
        var idx = ReadIndices(b, bin, accessors, views, ToInt(prim["indices"]));
        Normalise(name, pos, idx);
      }
    }

    private static int ToInt(object o) => Convert.ToInt32(o);

    private static Vector3[] ReadVec3(byte[] b, int bin, List<object> acc, List<object> views, int ai) {
      var a = (Dictionary<string, object>)acc[ai];
      // 5126 is the glTF FLOAT component type.
      if (ToInt(a["componentType"]) != 5126) throw new Exception("POSITION not float");
      var v = (Dictionary<string, object>)views[ToInt(a["bufferView"])];
      int off = bin + (v.ContainsKey("byteOffset") ? ToInt(v["byteOffset"]) : 0) +
                (a.ContainsKey("byteOffset") ? ToInt(a["byteOffset"]) : 0);
      // Without byteStride the positions are tightly packed as 3 floats of 4 bytes each, so stride
      // 12 puts vertex 2 at off + 24.
      int stride = v.ContainsKey("byteStride") ? ToInt(v["byteStride"]) : 12;
      int count = ToInt(a["count"]);
      var r = new Vector3[count];
      for (int i = 0; i < count; i++) {
        int p = off + i * stride;
        r[i] = new Vector3(BitConverter.ToSingle(b, p), BitConverter.ToSingle(b, p + 4), BitConverter.ToSingle(b, p + 8));
      }
      return r;
    }

    private static int[] ReadIndices(byte[] b, int bin, List<object> acc, List<object> views, int ai) {
      var a = (Dictionary<string, object>)acc[ai];
      int ct = ToInt(a["componentType"]);
      var v = (Dictionary<string, object>)views[ToInt(a["bufferView"])];
      int off = bin + (v.ContainsKey("byteOffset") ? ToInt(v["byteOffset"]) : 0) +
                (a.ContainsKey("byteOffset") ? ToInt(a["byteOffset"]) : 0);
      int count = ToInt(a["count"]);
      var r = new int[count];
      for (int i = 0; i < count; i++) {
        switch (ct) {
          // 5125 is unsigned int (4 bytes) and 5123 is unsigned short (2 bytes); any other type is
          // read as single bytes. No byteStride is applied to indices.
          case 5125: r[i] = (int)BitConverter.ToUInt32(b, off + i * 4); break;
          case 5123: r[i] = BitConverter.ToUInt16(b, off + i * 2); break;
          default: r[i] = b[off + i]; break;
        }
      }
      return r;
    }

    // Scale by half-extent (NOT bounding-sphere fit) so each part fills a unit box.
    private void Normalise(string name, Vector3[] p, int[] idx) {
      // p is rewritten in place, and the same array becomes the mesh's vertices.
      var lo = p[0]; var hi = p[0];
      foreach (var v in p) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
      var c = (lo + hi) * 0.5f;
      for (int i = 0; i < p.Length; i++) { var d = p[i] - c; d.y = -d.y; p[i] = d; }   // centre and flip Y
      // Bounds are recomputed after centring, and the half-extents come from these.
      lo = p[0]; hi = p[0];
      foreach (var v in p) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
      // Half-extents are floored at 0.001, so a flat part does not divide by zero.
      float hx = Mathf.Max(1e-3f, (hi.x - lo.x) / 2), hy = Mathf.Max(1e-3f, (hi.y - lo.y) / 2), hz = Mathf.Max(1e-3f, (hi.z - lo.z) / 2);
      // Limbs share one scale for X and Z (the larger half-extent) and get half height.
      var s = LIMB_PARTS.Contains(name)
        ? new Vector3(1f / Mathf.Max(hx, hz), 0.5f / hy, 1f / Mathf.Max(hx, hz))
        : new Vector3(1f / hx, 1f / hy, 1f / hz);       // torso / head / hand: full-size box
      // Limb example: hx 0.2, hz 0.1 and hy 2 give scale (5, 0.25, 5), so x spans ±1, z ±0.5 and y
      // ±0.5. A non-limb with the same extents fills ±1 on every axis.
      for (int i = 0; i < p.Length; i++) p[i] = Vector3.Scale(p[i], s);
      // Recompute normals from the scaled geometry: accumulate each face's winding-implied
      // cross product, normalise, and flip all of them if most point toward the centre.
      var acc = new Vector3[p.Length];
      for (int t = 0; t < idx.Length; t += 3) {
        int a = idx[t], bI = idx[t + 1], cI = idx[t + 2];
        // Cross product of the two edges from b. Its length is twice the triangle's area, so
        // larger faces weigh more in each vertex sum.
        var fn = Vector3.Cross(p[cI] - p[bI], p[a] - p[bI]);
        acc[a] += fn; acc[bI] += fn; acc[cI] += fn;
      }
      int flipped = 0;
      for (int i = 0; i < acc.Length; i++) {
        float m = acc[i].magnitude;
        // A vertex used by no triangle, or only by degenerate ones, keeps a zero normal.
        acc[i] = m > 0 ? acc[i] / m : acc[i];
        if (Vector3.Dot(p[i], acc[i]) < 0) flipped++;    // vertex normal opposes its own offset
      }
      // Treats each vertex position as its outward direction, which holds because the part is
      // centred at the origin. More than half of the vertices (by integer division) must disagree
      // before all normals flip.
      if (flipped > p.Length / 2) for (int i = 0; i < acc.Length; i++) acc[i] = -acc[i];
      var m2 = new Mesh { name = "kit." + name, hideFlags = HideFlags.DontSave };
      m2.vertices = p; m2.normals = acc; m2.triangles = idx;
      m2.RecalculateBounds();
      Mesh[name] = m2;
      // LightSign is computed from the finished mesh, so it sees the final vertices and normals.
      LightSign[name] = ThreeGeo.LightSign(m2);
    }

    private static string Md5Hex(byte[] data) {
      using (var md5 = MD5.Create()) {
        var h = md5.ComputeHash(data);
        var sb = new StringBuilder(32);
        // Two lowercase hex digits per byte, giving 32 characters for the 16-byte digest.
        foreach (var x in h) sb.Append(x.ToString("x2"));
        return sb.ToString();
      }
    }
  }

  // Minimal JSON -> Dictionary/List/double/string/bool parser.
  public static class MiniJsonReader {
    /// <summary>
    /// Recursive descent over the string with one shared cursor. Malformed input surfaces as
    /// whatever exception the indexing or double.Parse throws, which FromBytes catches. Numbers
    /// always come back as double, so PartsKit converts them with Convert.ToInt32.
    /// </summary>
    public static object Parse(string s) { int i = 0; return Val(s, ref i); }

    private static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

    private static object Val(string s, ref int i) {
      Ws(s, ref i);
      char c = s[i];
      if (c == '{') {
        var o = new Dictionary<string, object>(); i++; Ws(s, ref i);
        if (s[i] == '}') { i++; return o; }
        // After each key, the single i++ steps over the colon without checking it, and the final
        // i++ steps over the closing brace.
        while (true) { Ws(s, ref i); var k = Str(s, ref i); Ws(s, ref i); i++; o[k] = Val(s, ref i); Ws(s, ref i); if (s[i] == ',') { i++; continue; } break; }
        i++; return o;
      }
      if (c == '[') {
        var a = new List<object>(); i++; Ws(s, ref i);
        if (s[i] == ']') { i++; return a; }
        while (true) { a.Add(Val(s, ref i)); Ws(s, ref i); if (s[i] == ',') { i++; continue; } break; }
        i++; return a;
      }
      if (c == '"') return Str(s, ref i);
      // Literals are matched by prefix, and anything else falls through to the number scan.
      if (s.Substring(i).StartsWith("true")) { i += 4; return true; }
      if (s.Substring(i).StartsWith("false")) { i += 5; return false; }
      if (s.Substring(i).StartsWith("null")) { i += 4; return null; }
      int st = i;
      while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
      // The scan accepts any run of sign, digit, dot and exponent characters and leaves validation
      // to double.Parse with the invariant culture.
      return double.Parse(s.Substring(st, i - st), CultureInfo.InvariantCulture);
    }

    private static string Str(string s, ref int i) {
      // Called with i on the opening quote; it returns with i just past the closing quote.
      var sb = new StringBuilder(); i++;
      while (s[i] != '"') {
        if (s[i] == '\\') {
          i++;
          // n, r, t, f and b map to control characters, and any other escaped character passes
          // through, so \", \\ and \/ decode to themselves.
          char c = s[i];
          if (c == 'u') { sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; }
          else sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c == 'f' ? '\f' : c == 'b' ? '\b' : c);
        } else sb.Append(s[i]);
        i++;
      }
      i++; return sb.ToString();
    }
  }
}
