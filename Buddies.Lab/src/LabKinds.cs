namespace Buddies.Lab
{
    /// <summary>What a lab message is: Done green, Warn amber, Refused red, Info plain. Ok, Error and
    /// Plain are the same three under the names some callers use.</summary>
    internal enum MsgKind
    {
        Info,
        Done,
        Warn,
        Refused,
        Plain = Info,
        Ok = Done,
        Error = Refused,
    }

    /// <summary>The BUILD menu's jobs (LabBuild).</summary>
    internal enum BuildKind { DevApk, PlayerApk, ShipIt, Preview, StyleLab, Gates }

    /// <summary>A SHIP IT step's light.</summary>
    internal enum Lamp { Off, Todo, Busy, Done, Bad }
}
