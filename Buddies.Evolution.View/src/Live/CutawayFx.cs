using UnityEngine;
using EvoHomesView = Buddies.Evolution.View.Live.HomesView;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// The cutaway: the walls of the home the followed buddy is inside are cut off at
    /// HomeLook.KCutH above its floor, so the camera sees in. The cut opens and closes over a
    /// third of a second; when the focus moves to another home the old cut closes in the second
    /// slot while the new one opens. Each slot goes to the home shaders as one global vector,
    /// _HearthCut / _HearthCut2 = (centre x, centre z, radius scaled by the opening, cut height);
    /// a radius of 0 cuts nothing.
    /// </summary>
    public sealed class CutawayFx
    {
        const float EASE = 3f;

        int _id = -1;
        float _k, _k2;
        Vector4 _a, _a2;

        /// <summary>One frame: focusId is the home the buddy is inside, -1 for none.</summary>
        public void Tick(float dt, int focusId, HomesView homes)
        {
            Vector3 c = Vector3.zero; float rw = 0f, floorY = 0f, top = 0f;
            Step(dt, focusId, focusId >= 0 && homes != null && homes.Place(focusId, out c, out rw, out floorY, out top), c, rw, floorY);
        }

        public void Tick(float dt, int focusId, EvoHomesView homes)
        {
            Vector3 c = Vector3.zero; float rw = 0f, floorY = 0f, top = 0f;
            Step(dt, focusId, focusId >= 0 && homes != null && homes.Place(focusId, out c, out rw, out floorY, out top), c, rw, floorY);
        }

        void Step(float dt, int focusId, bool found, Vector3 c, float rw, float floorY)
        {
            if (focusId != _id)
            {
                // The cut still open hands over to the second slot and closes there.
                if (_id >= 0 && _k > 0f) { _a2 = _a; _k2 = _k; }
                _id = focusId;
                _k = 0f;
            }
            if (found) _a = new Vector4(c.x, c.z, rw * 1.08f, floorY + HomeLook.KCutH);
            _k = Mathf.MoveTowards(_k, found ? 1f : 0f, dt * EASE);
            _k2 = Mathf.MoveTowards(_k2, 0f, dt * EASE);
            Shader.SetGlobalVector(HomeLook.IdCut, new Vector4(_a.x, _a.y, _a.z * _k, _a.w));
            Shader.SetGlobalVector(HomeLook.IdCut2, new Vector4(_a2.x, _a2.y, _a2.z * _k2, _a2.w));
        }

        /// <summary>Closes both cuts at once (the homes hidden or the scene gone).</summary>
        public void Release()
        {
            _id = -1;
            _k = _k2 = 0f;
            Shader.SetGlobalVector(HomeLook.IdCut, Vector4.zero);
            Shader.SetGlobalVector(HomeLook.IdCut2, Vector4.zero);
        }
    }
}
