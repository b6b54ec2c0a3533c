using System;

namespace Buddies.Lab
{
    /// <summary>
    /// The lab's developer switches. PhonePreview opens the phone side of the bench: PREVIEW ON
    /// PHONE over adb into a DEV build, CLEAR PREVIEW, and the DEV APK on the BUILD menu. It is
    /// retired until further notice (the PLAYER APK is the build); LAB_PHONE_PREVIEW=1 in the
    /// lab's environment turns it back on.
    /// </summary>
    internal static class LabDev
    {
        internal static bool PhonePreview = Environment.GetEnvironmentVariable("LAB_PHONE_PREVIEW") == "1";
    }
}
