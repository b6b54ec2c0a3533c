namespace Buddies.Body.Kit
{
    /// <summary>One key of a track: a phase (or seconds, until the clip is scaled), a value, and
    /// the ease into it from the key before.</summary>
    public struct ActKey
    {
        public float T, V;
        public ActEase E;

        public ActKey(float t, float v, ActEase e = ActEase.InOutQuad) { T = t; V = v; E = e; }
    }

    /// <summary>One channel's keys; an additive track adds onto the layers below instead of
    /// blending over them.</summary>
    public sealed class ActTrack
    {
        public readonly A Ch;
        public readonly bool Add;
        public readonly ActKey[] Keys;

        public ActTrack(A ch, bool add, ActKey[] keys)
        {
            Ch = ch; Add = add; Keys = keys ?? new ActKey[0];
        }
    }

    /// <summary>A named moment of a clip, at a phase.</summary>
    public struct ActEvent
    {
        public string Name;
        public float T;

        public ActEvent(string name, float t) { Name = name; T = t; }
    }
}
