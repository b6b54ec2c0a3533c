namespace Buddies.Cards
{
    /// <summary>
    /// Which input the card honours in expanded, inspect, and flipped states.
    /// </summary>
    public static class CardLock
    {
        public static bool Swipes(bool expanded, bool inspect, bool flipped)
        { return !expanded && !inspect && !flipped; }   // a swipe while inspecting is a reflex, not a request

        public static bool FaceKeys(bool inspectOn, bool flipped)
        { return !inspectOn && !flipped; }

        public static bool TripleTap(bool flipped)      { return !flipped; }   // a triple tap on the back does nothing

        public static bool WindowDrag(bool inspect, bool flipped)
        { return inspect && !flipped; }                 // on the back the window holds still

        public static bool Sways(bool expanded, bool flipped)
        { return !expanded && !flipped; }

        /// <summary>
        /// Pinch works in expanded as well as inspect, unlike the window drag, which needs inspect.
        /// </summary>
        public static bool Pinch(bool inspect, bool expanded, bool flipped)
        { return !flipped && (inspect || expanded); }   // expanded counts too

        /// <summary>
        /// Busy: a fling is tossing the window, a drag is moving it, or the
        /// back is turning. Named so the flip key's guard reads as a decision.
        /// </summary>
        public static bool Busy(bool flinging, bool down, bool turning) { return flinging || down || turning; }
    }
}
