/*
 * Holds one text per Language; the constructor adds every enum member with a null value, so any
 * defined Language is a present key.
 */
using System.Collections.Generic;

namespace JallaLor.Core.Domain
{
    public class MultiLingualString
    {
        public MultiLingualString()
        {
            Value = new Dictionary<Language, string>();
            foreach (Language l in System.Enum.GetValues(typeof(Language)))
            {
                Value.Add(l, null);
            }
        }

        public IDictionary<Language, string> Value { get; }
    }
}
