/*
 * Attribute holding an array of nullability flag bytes. The single-byte constructor wraps its
 * value in a one-element array, while the array constructor keeps the array it is given.
 */
#nullable enable

namespace System.Runtime.CompilerServices
{
    using System;

    /// <summary>
    /// Records the nullability of a type reference. Used by the compiler.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Event | AttributeTargets.Field | AttributeTargets.GenericParameter | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte flags)
        {
            this.NullableFlags = new byte[] { flags };
        }

        /// <summary>
        /// Stores the given reference without copying, so later changes to that array show through
        /// NullableFlags.
        /// </summary>
        public NullableAttribute(byte[] flags)
        {
            this.NullableFlags = flags;
        }
    }
}
