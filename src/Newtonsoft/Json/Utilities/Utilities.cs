/*
 * Declares internal helpers: a parameterless factory delegate, list and dictionary interfaces that
 * expose the object they wrap, a method-call delegate that takes its target first, and enums for
 * parse outcomes and time-zone kinds.
 */
using System.Collections;

namespace Newtonsoft.Json.Utilities
{
    internal delegate T Creator<T>();

    internal interface IWrappedCollection : IList
    {
        object UnderlyingCollection { get; }
    }

    internal interface IWrappedDictionary : IDictionary
    {
        object UnderlyingDictionary { get; }
    }

    internal delegate TResult MethodCall<T, TResult>(T target, params object[] args);

    internal enum ParseResult
    {
        None = 0,
        Success = 1,
        Overflow = 2,
        Invalid = 3,
    }

    internal enum ParserTimeZone
    {
        Unspecified = 0,
        Utc = 1,
        LocalWestOfUtc = 2,
        LocalEastOfUtc = 3,
    }
}
