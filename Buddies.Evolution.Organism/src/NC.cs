namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The chemical slots the brain reads as neural signals, by the role the brain gives them.
    /// Several roles may read one chemical.
    /// </summary>
    public enum NC
    {
        Flow = 3,           // reward
        Tension = 4,        // punish
        Arousal = 9,        // adrenalin
        CortF = 10,         // cortisol
        Mood = 11,          // serotonin
        Vigor = 12,         // dopamine
        SelfLove = 13,      // oxytocin
        NovelAct = 14,      // novelty
        Structure = 15,     // develop: the young's long eligibility
        Hunger = 16,
        Fatigue = 17,
        Target = 19,        // fear of the thing in view
        BuddyAffect = 20,   // loneliness
        Boredom = 21,
        NeedPlay = 21,
        NeedVenture = 22,   // curiosity
        NeedGoal = 23,      // mastery
        NeedThirst = 32,
        NeedMate = 33,      // link
        NeedNurture = 34,
        EyePred = 338,      // MindEye.T_ERR
        SelfGoal = 346,     // the mind's own goal pressure (MindSelf)
    }
}
