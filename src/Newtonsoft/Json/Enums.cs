/*
 * Declares the public option enums that choose how JSON is read and written, plus one internal
 * enum for the kind of open container. Each member has an explicit value, so the numbers stay
 * fixed if members are reordered. Three of the enums are flag sets in which a combined member
 * equals the OR of its parts.
 */
using System;

namespace Newtonsoft.Json
{
    public enum ConstructorHandling
    {
        Default = 0,
        AllowNonPublicDefaultConstructor = 1,
    }

    public enum DateFormatHandling
    {
        IsoDateFormat = 0,
        MicrosoftDateFormat = 1,
    }

    public enum DateParseHandling
    {
        None = 0,
        DateTime = 1,
        DateTimeOffset = 2,
    }

    public enum DateTimeZoneHandling
    {
        Local = 0,
        Utc = 1,
        Unspecified = 2,
        RoundtripKind = 3,
    }

    /// <summary>
    /// IgnoreAndPopulate is 3, the OR of Ignore (1) and Populate (2), so a test for either bit
    /// succeeds on it.
    /// </summary>
    [Flags]
    public enum DefaultValueHandling
    {
        Include = 0,
        Ignore = 1,
        Populate = 2,
        IgnoreAndPopulate = 3,
    }

    public enum FloatFormatHandling
    {
        String = 0,
        Symbol = 1,
        DefaultValue = 2,
    }

    public enum FloatParseHandling
    {
        Double = 0,
        Decimal = 1,
    }

    public enum Formatting
    {
        None = 0,
        Indented = 1,
    }

    internal enum JsonContainerType
    {
        None = 0,
        Object = 1,
        Array = 2,
        Constructor = 3,
    }

    public enum MemberSerialization
    {
        OptOut = 0,
        OptIn = 1,
        Fields = 2,
    }

    public enum MetadataPropertyHandling
    {
        Default = 0,
        ReadAhead = 1,
        Ignore = 2,
    }

    public enum MissingMemberHandling
    {
        Ignore = 0,
        Error = 1,
    }

    public enum NullValueHandling
    {
        Include = 0,
        Ignore = 1,
    }

    public enum ObjectCreationHandling
    {
        Auto = 0,
        Reuse = 1,
        Replace = 2,
    }

    /// <summary>
    /// All is 3, which is Objects (1) OR Arrays (2); None is 0, so a test for any bit fails on it.
    /// </summary>
    [Flags]
    public enum PreserveReferencesHandling
    {
        None = 0,
        Objects = 1,
        Arrays = 2,
        All = 3,
    }

    public enum ReferenceLoopHandling
    {
        Error = 0,
        Ignore = 1,
        Serialize = 2,
    }

    public enum Required
    {
        Default = 0,
        AllowNull = 1,
        Always = 2,
        DisallowNull = 3,
    }

    public enum StringEscapeHandling
    {
        Default = 0,
        EscapeNonAscii = 1,
        EscapeHtml = 2,
    }

    /// <summary>
    /// All (3) covers Objects and Arrays, while Auto (4) is a separate bit that All does not
    /// include.
    /// </summary>
    [Flags]
    public enum TypeNameHandling
    {
        None = 0,
        Objects = 1,
        Arrays = 2,
        All = 3,
        Auto = 4,
    }
}
