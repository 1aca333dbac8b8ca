#nullable enable

namespace System.Runtime.CompilerServices
{
    using System;

    /// <summary>
    /// Records the version of the ref safety rules the module was compiled with.
    /// </summary>
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        /// <summary>
        /// Version of the ref safety rules the module was compiled under; applied once per module.
        /// </summary>
        public readonly int Version;

        public RefSafetyRulesAttribute(int version)
        {
            Version = version;
        }
    }
}
