/*
 * Declares the delegate and interface shapes used to read and write extension data, resolve a
 * contract for each type, get and set a member's value on a target, construct objects from an
 * argument array, and run serialization and error callbacks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Newtonsoft.Json.Serialization
{
    public delegate IEnumerable<KeyValuePair<object, object>> ExtensionDataGetter(object o);

    public delegate void ExtensionDataSetter(object o, string key, object value);

    public interface IContractResolver
    {
        JsonContract ResolveContract(Type type);
    }

    public interface IValueProvider
    {
        void SetValue(object target, object value);
        object GetValue(object target);
    }

    public delegate object ObjectConstructor<T>(params object[] args);

    public delegate void SerializationCallback(object o, StreamingContext context);

    public delegate void SerializationErrorCallback(object o, StreamingContext context, ErrorContext errorContext);
}
