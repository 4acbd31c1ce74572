// Stand-in of the host platform's data entities: a record as a property bag, and its type.
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.Orm.DataEntity
{
    public class DynamicObject
    {
        private readonly Dictionary<string, object> values;

        public DynamicObject(IDictionary<string, object> values)
        {
            this.values = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>A property the record does not hold reads as null.</summary>
        public object this[string name] => this.values.TryGetValue(name, out var value) ? value : null;
    }

    public class DynamicObjectCollection : List<DynamicObject>
    {
    }

    /// <summary>The form and the properties that a load fills; null properties means all.</summary>
    public class DynamicObjectType
    {
        public string FormId { get; set; }
        public IList<string> Properties { get; set; }
    }
}
