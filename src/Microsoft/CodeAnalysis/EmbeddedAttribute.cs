/*
 * Declares an empty, sealed, assembly-internal attribute class named EmbeddedAttribute.
 */
namespace Microsoft.CodeAnalysis;
internal sealed class EmbeddedAttribute:System.Attribute{}
