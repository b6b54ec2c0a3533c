using System;
using Buddies.Net;

namespace Buddies.Data
{
    public sealed partial class ArchiveStore : IDisposable
    {
        /// <summary>Seal one buddy into a stasis capsule made on this phone (offline): its parts, the
        /// capsule code, then the buddy leaves into it. Refused with the reason StasisOf gives.</summary>
        public CapsuleSeal CapsuleSeal(string seed)
        {
            lock (Gate)
            {
                string why;
                var p = StasisOf(seed, out why);
                if (p == null) throw new InvalidOperationException("CapsuleSeal: " + why);
                string code = CapsuleKit.MakeStasis(p.Seed, "OPERATOR-" + Soul12.Substring(0, 4).ToUpperInvariant(), p.Soul,
                    NowMs(), p.Nick, p.Wins, p.Losses, p.Draws, p.Battles, p.Sha, p.Gz);
                if (code == null) throw new InvalidOperationException("CapsuleSeal: its life is too large for a capsule");
                ReleaseIntoCapsule(p, code);
                return new CapsuleSeal { Code = code };
            }
        }
    }
}
