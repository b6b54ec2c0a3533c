using System;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// Backed by byte; Ok is 0 and is the default value of the enum.
    /// </summary>
    public enum ViabilityCode : byte
    {
        Ok, MissingKernel, BrainNoCompile, Exception, DiesInFirstExecution, TooLong,
        Died = DiesInFirstExecution,
        // The check itself threw (007 GenViability), as Exception; the aliases come last, so a
        // code still prints by its first name.
        FirstRunThrew = Exception,
    }
}
