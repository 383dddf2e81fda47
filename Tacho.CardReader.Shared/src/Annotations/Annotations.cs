/*
 * Declares marker attributes that annotate code elements with contracts such as non-null values,
 * non-null collection items, pure methods and view location formats. None of the code here reads
 * them back at run time. Each class only fixes where it may be applied through AttributeUsage, and
 * a few also keep a constructor argument in a read-only property. Classes with AllowMultiple set
 * may be applied more than once to the same element, and each instance holds its own value.
 */
using System;

namespace Tacho.CardReader.Shared.Annotations
{
    /// <summary>
    /// Marker only: the element is never null. Nothing checks it at run time.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
        AttributeTargets.Delegate | AttributeTargets.Field | AttributeTargets.Event |
        AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.GenericParameter)]
    public sealed class NotNullAttribute : Attribute { }

    /// <summary>
    /// Marks the items held by the annotated element as not null; it carries no data, and nothing
    /// enforces it.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
        AttributeTargets.Delegate | AttributeTargets.Field)]
    public sealed class ItemNotNullAttribute
    : Attribute
    {
        public ItemNotNullAttribute() { }
    }

    /// <summary>
    /// Counterpart of ItemNotNull for items that may be null, with the same targets and no stored
    /// data.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
        AttributeTargets.Delegate | AttributeTargets.Field)]
    public sealed class ItemCanBeNullAttribute
    : Attribute
    {
        public ItemCanBeNullAttribute() { }
    }

    /// <summary>
    /// AllowMultiple lets one parameter, property or field carry several providers, each keeping
    /// its own Name.
    /// </summary>
    [AttributeUsage(
    AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Field,
    AllowMultiple = true)]
    public sealed class ValueProviderAttribute
        : Attribute
    {
        public ValueProviderAttribute([NotNull] string name)
        {
            Name = name;
        }

        [NotNull] public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class InvokerParameterNameAttribute
        : Attribute { }

    /// <summary>
    /// Applicable to any element; the parameterless constructor chains to the bool one with true,
    /// so a bare LocalizationRequired sets Required to true.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class LocalizationRequiredAttribute : Attribute
    {
        public LocalizationRequiredAttribute() : this(true) { }

        public LocalizationRequiredAttribute(bool required)
        {
            Required = required;
        }

        public bool Required { get; }
    }

    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Struct)]
    public sealed class CannotApplyEqualityOperatorAttribute
        : Attribute { }

    /// <summary>
    /// Applied to itself with typeof(Attribute), declaring that the attribute classes it marks are
    /// expected to derive from Attribute; AllowMultiple allows several required base types on one
    /// class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    [BaseTypeRequired(typeof(Attribute))]
    public sealed class BaseTypeRequiredAttribute
        : Attribute
    {
        public BaseTypeRequiredAttribute([NotNull] Type baseType)
        {
            BaseType = baseType;
        }

        [NotNull] public Type BaseType { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class InstantHandleAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PureAttribute
        : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SourceTemplateAttribute
        : Attribute { }

    #region ASP.NET

    /// <summary>
    /// The four location format attributes share one shape: each stores a format string in Format
    /// and may be repeated on an assembly, field or property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly |
                    AttributeTargets.Field | AttributeTargets.Property,
        AllowMultiple = true)]
    public sealed class AspMvcAreaMasterLocationFormatAttribute
        : Attribute
    {
        public AspMvcAreaMasterLocationFormatAttribute([NotNull] string format)
        {
            Format = format;
        }

        [NotNull] public string Format { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly |
                    AttributeTargets.Field | AttributeTargets.Property,
        AllowMultiple = true)]
    public sealed class AspMvcAreaPartialViewLocationFormatAttribute
        : Attribute
    {
        public AspMvcAreaPartialViewLocationFormatAttribute([NotNull] string format)
        {
            Format = format;
        }

        [NotNull] public string Format { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly |
                    AttributeTargets.Field | AttributeTargets.Property,
        AllowMultiple = true)]
    public sealed class AspMvcAreaViewLocationFormatAttribute
        : Attribute
    {
        public AspMvcAreaViewLocationFormatAttribute([NotNull] string format)
        {
            Format = format;
        }

        [NotNull] public string Format { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly |
                    AttributeTargets.Field | AttributeTargets.Property,
        AllowMultiple = true)]
    public sealed class AspMvcMasterLocationFormatAttribute
        : Attribute
    {
        public AspMvcMasterLocationFormatAttribute([NotNull] string format)
        {
            Format = format;
        }

        [NotNull] public string Format { get; }
    }

    #endregion
}
