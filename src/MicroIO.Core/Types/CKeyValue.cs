/*
 * A settable key and value pair; the parameterless constructor lets serializers create it.
 */
namespace MicroIO.Core.Types
{
    public class CKeyValue<TKey, TValue>
    {
        public CKeyValue()
        {
        }

        public CKeyValue(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        public TKey Key { get; set; }

        public TValue Value { get; set; }
    }
}
