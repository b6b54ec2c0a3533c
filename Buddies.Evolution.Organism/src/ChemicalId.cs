namespace Buddies.Evolution.Organism
{
    /// <summary>Chemical slots by the name the read-outs show.</summary>
    public enum ChemicalId
    {
        HealthCapacity = 8,     // heal
        Norepinephrine = 9,     // adrenalin
        Serotonin = 11,
        Acetylcholine = 15,     // develop
        Repletion = 16,         // hunger: the need to eat
        SocialSmell = 16,       // the smell drive follows hunger
        Fearfulness = 19,
        Loneliness = 20,
        Boredom = 21,
        Curiosity = 22,
        Certainty = 23,         // mastery
        OrganReserve = 24,      // glycogen
        Stress = 25,
        Comfort = 26,
        Trust = 27,             // presence
        Reassurance = 28,       // solace
        Workmanship = 29,       // craft
        Pride = 30,             // make
        Tending = 31,           // nestle
        Dominance = 35,         // contest
        Toxicity = 7,
        Wakefulness = 69,       // transcription factor 5, the wake clock
        Antigen0 = 80,
        Antibody0 = 88,
    }
}
