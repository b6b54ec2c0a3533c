using System;

namespace Buddies.Lab
{
    /// <summary>
    /// Marks a static method that native code calls back into.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class MonoPInvokeCallbackAttribute : Attribute
    {
        /// <summary>
        /// The type is only recorded for AOT marshalling of the callback; the constructor keeps
        /// nothing.
        /// </summary>
        public MonoPInvokeCallbackAttribute(Type t)
        {
        }
    }
}
