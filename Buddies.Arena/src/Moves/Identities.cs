/*
 * Registers a bespoke effect factory for each move catalog name with MoveFxLib. The registrations
 * are split into five groups: basic, heavy, tactical, ultimate and self moves. RegisterAll is the
 * single entry point and runs every group in a fixed order. Each factory is a lambda, so every
 * call to it builds a new effect instance rather than sharing one.
 */
using Buddies.Habitat.Stage;

namespace Buddies.Arena.Moves
{
    /// <summary>Catalog entry-name → bespoke move fx identity (design C4).</summary>
    public static class Identities
    {
        /// <summary>
        /// Every Register call pairs a catalog entry name with a factory for its effect class; the
        /// name string is the lookup key.
        /// </summary>
        static void Basic()
        {
            MoveFxLib.Register("pulse_strike", () => new PulseStrikeFx());
            MoveFxLib.Register("kinetic_impact", () => new KineticImpactFx());
            MoveFxLib.Register("static_discharge", () => new StaticDischargeFx());
            MoveFxLib.Register("thermal_singe", () => new ThermalSingeFx());
            MoveFxLib.Register("cryo_shard", () => new CryoShardFx());
        }
        static void Heavy()
        {
            MoveFxLib.Register("overload_slam", () => new OverloadSlamFx());
            MoveFxLib.Register("tectonic_crush", () => new TectonicCrushFx());
            MoveFxLib.Register("voltage_torrent", () => new VoltageTorrentFx());
            MoveFxLib.Register("magma_burst", () => new MagmaBurstFx());
            MoveFxLib.Register("glacial_spike", () => new GlacialSpikeFx());
        }
        static void Tactical()
        {
            MoveFxLib.Register("signal_jammer", () => new SignalJammerFx());
            MoveFxLib.Register("armor_etch", () => new ArmorEtchFx());
            MoveFxLib.Register("neural_dampener", () => new NeuralDampenerFx());
            MoveFxLib.Register("system_overclock", () => new SystemOverclockFx());
            MoveFxLib.Register("repair_protocol", () => new RepairProtocolFx());
        }
        static void Ultimate()
        {
            MoveFxLib.Register("singularity_collapse", () => new SingularityCollapseFx());
            MoveFxLib.Register("supernova_flare", () => new SupernovaFlareFx());
            MoveFxLib.Register("absolute_zero", () => new AbsoluteZeroFx());
            MoveFxLib.Register("gigavolt_storm", () => new GigavoltStormFx());
            MoveFxLib.Register("omega_protocol", () => new OmegaProtocolFx());
        }
        /// <summary>
        /// This group has six entries where the other groups have five: one guard plus five
        /// catalyst variants.
        /// </summary>
        static void Self()
        {
            MoveFxLib.Register("standard_guard", () => new StandardGuardFx());
            MoveFxLib.Register("catalyst_refract", () => new CatalystRefractFx());
            MoveFxLib.Register("catalyst_phase", () => new CatalystPhaseFx());
            MoveFxLib.Register("catalyst_regrow", () => new CatalystRegrowFx());
            MoveFxLib.Register("catalyst_overclock", () => new CatalystOverclockFx());
            MoveFxLib.Register("catalyst_surge", () => new CatalystSurgeFx());
        }
        /// <summary>
        /// Calls Basic, Heavy, Tactical, Ultimate and Self in that order, registering 26 names in
        /// total.
        /// </summary>
        internal static void RegisterAll()
        {
            Basic(); Heavy(); Tactical(); Ultimate(); Self();
        }
    }
}
