/*
 * An immutable key and value pair. The value is untyped, so any object fits.
 */
namespace Braroro.Elvovia.TC.Libs.DataModels
{
    public class Parameter
    {
        public Parameter(string key, object value)
        {
            this.Key = key;
            this.Value = value;
        }

        public string Key { get; }

        public object Value { get; }
    }
}
