/*
 * Contract for turning objects into JSON text and back by runtime type.
 */
using System;

namespace Braroro.Elvovia.Libs.Serialization
{
    public interface IJsonSerializer
    {
        string Serialize(object value);

        object Deserialize(string json, Type type);
    }
}
