/*
 * Declares an internal, module-only, non-inherited attribute whose constructor stores one integer
 * in its readonly Version field.
 */
using System;

namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Module, Inherited = false)]internal sealed class RefSafetyRulesAttribute(int version):Attribute{public readonly int Version=version;}
