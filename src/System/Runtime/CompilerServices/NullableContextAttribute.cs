#nullable enable

namespace System.Runtime.CompilerServices
{
    using System;

    /// <summary>
    /// Declares the nullable context defined for all contained elements following its
    /// application and until superseded by a NullableContext attribute or the enclosing
    /// metadata scope ends.
    /// </summary>
    [AttributeUsage(AttributeTargets.Delegate | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        /// <summary>
        /// Default nullability for contained members that carry no NullableAttribute of their own.
        /// </summary>
        public readonly byte Flag;

        public NullableContextAttribute(byte flag)
        {
            this.Flag = flag;
        }
    }
}
