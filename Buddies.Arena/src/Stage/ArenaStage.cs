using System.Collections.Generic;
using Buddies.Arena.Kit;
using Buddies.Habitat.Kit;
using static Buddies.Habitat.Kit.ValeMath;
using Buddies.Habitat.Stage;
using UnityEngine;

namespace Buddies.Arena.Stage
{
    // One contest's room: the valley stage (its own content through a SHARED kit), the duel ring
    // under the fighters. World XY is plan columns (x east, y north = -z); the contest reads
    // along Axis in the ground plane, fighter 0 at the negative end.
    public sealed class ArenaStage : System.IDisposable
    {
        public const float HALF_GAP = 2.9f;   // centres; each fighter stands this far off the spot along the axis
        public const float CONTACT = 2f;
        public const float RING_R = 5.2f;

        // how far (degrees) the fighters turn toward the camera in FacingYaw
        public const float CHEAT_DEG = 18f;
        public readonly ArenaSite Site;
        public readonly ValeStage Vale;
        public readonly Terrain Terrain;
        public readonly Transform World;
        public Vector3 Spot; // designed origin of the contest acre (world xz)
        public UnityEngine.Color Accent;

        // Unit vector of the contest frame, fighter 0 at the negative end; FacingYaw below is
        // derived from this same vector, so bodies and intent never disagree about which way is ahead.
        public Vector3 Axis = Vector3.right;

        // Where the camera is, seen from the contest (unit, horizontal). The constructor points
        // it toward the room camera.
        public Vector3 Toward = Vector3.forward;

        // Reach: the furthest either fighter sits, plus arms. The scene sizes the camera from this.
        public float Reach { get { return HALF_GAP + 0.9f; } }

        public ArenaRing Ring => _ring;
        private readonly ArenaRing _ring;

        public static readonly Dictionary<string, UnityEngine.Color> Accents = new()
        {
            { "abyssal", Hex(0x2FE0D0) },
            { "crystal", Hex(0xB58CFF) },
            { "volcanic", Hex(0xFF8A3C) },
            { "digital", Hex(0x39D8FF) },
        };

        public static UnityEngine.Color Hex(int rgb) =>
            new((rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);

        public ArenaStage(Transform parent, ValeKits kits, ArenaSite site, double todT, ValeFx fx)
        {
            Site = site;
            World = new GameObject("arena-world").transform;
            World.SetParent(parent, false);
            Vale = new ValeStage(World, kits);
            Vale.Fx = fx;
            Vale.Build(site.Layout, todT);
            Terrain = new Terrain(site.Layout.Seed, site.World, site.Layout.Env != null) { Flat = site.Layout.FlatDisc };
            // Plan Y maps to world -z, matching the x east, y north = -z convention above.
            Spot = new Vector3((float)site.X, (float)site.Y, -(float)site.Z);
            // An unknown theme falls back to the same cyan as "digital".
            Accent = Accents.ContainsKey(site.Theme) ? Accents[site.Theme] : Hex(0x39D8FF);
            Toward = Vector3.back; // the camera stands toward the room's south
            _ring = new ArenaRing(World, this);
        }

        /// <summary>
        /// Terrain is sampled in plan coordinates, so z is negated back.
        /// </summary>
        public float GroundY(Vector3 p) => (float)Terrain.Y(p.x, -p.z);

        // resting spot for fighter 0 / 1, snapped to the ground
        public Vector3 Home(int side)
        {
            var p = Spot + Axis * (side == 0 ? -HALF_GAP : HALF_GAP);
            p.y = GroundY(p);
            return p;
        }

        // Yaw that points a fighter toward the other one, cheated toward the camera by
        // 0.31415927 rad (CHEAT_DEG) so the body stays camera-facing.
        public float FacingYaw(int side)
        {
            Vector3 to = (side == 0 ? Axis : -Axis)
                + Toward * Mathf.Tan(0.31415927f);
            to.y = 0f;
            to.Normalize();
            // Atan2 of the negated components gives the yaw under this negated-forward convention.
            return Mathf.Atan2(-to.x, -to.z);
        }

        // The stage's light gains over the valley's globals: sun and sky scaled, the accent
        // as a face FILL plus a little of the rim.
        public const float STAGE_KEY = 1.3f, STAGE_AMB = 1.25f, STAGE_FILL = 0.12f, STAGE_RIM = 0.55f;
        public void StageLights()
        {
            // The scaled values are read from the current globals and written back. Calling this
            // twice compounds the gains, so it must run once after the valley sets its lights.
            Vector4 dk = Shader.GetGlobalVector(ValeIds.BL_KeyCol), da = Shader.GetGlobalVector(ValeIds.BL_Amb),
                    dr = Shader.GetGlobalVector(ValeIds.BL_RimCol);
            Vector4 a = new Vector4(Accent.r, Accent.g, Accent.b, 0f);
            Shader.SetGlobalVector(ValeIds.BL_KeyCol, new Vector4(dk.x * STAGE_KEY, dk.y * STAGE_KEY, dk.z * STAGE_KEY, dk.w));
            Shader.SetGlobalVector(ValeIds.BL_Amb, new Vector4(da.x * STAGE_AMB + a.x * STAGE_FILL, da.y * STAGE_AMB + a.y * STAGE_FILL, da.z * STAGE_AMB + a.z * STAGE_FILL, da.w));
            // Rim leans toward the accent per channel and keeps its own alpha.
            Vector4 rim = Vector4.Lerp(dr, a * 1.5f, STAGE_RIM); rim.w = dr.w;
            Shader.SetGlobalVector(ValeIds.BL_RimCol, rim);
        }

        public void Tick(float dt, float t, Camera cam, Vector4[] fighters, int n)
        {
            Vale.SetResidents(fighters, n);
            Vale.Tick(dt, t, cam);
            _ring.Tick(dt, t);
            // The duel's sky: once, the first frame a camera exists and a piece is set
            // (it must arrive lazily). Idempotent guards below.
            if (_sky == null && !_skyTried && cam != null && ArenaSky.Piece.Length > 0)
            { _skyTried = true; _sky = ArenaSky.Attach(cam); }
            if (_sky != null) _sky.Frame(t);
        }
        private ArenaSky _sky; private bool _skyTried;
        public void Dispose()
        {
            if (_sky != null) ArenaUtil.Kill(_sky.gameObject);
            _ring.Dispose(); Vale.Dispose();
            if (World != null) ArenaUtil.Kill(World.gameObject);
        }
    }
}
