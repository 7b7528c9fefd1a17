/*
 * List of SapParameter whose Add overloads build the parameter from a name and a string, DataTable
 * or dictionary value, so callers need not construct SapParameter.
 */
using System.Collections.Generic;
using System.Data;

namespace SAPConnector
{
    public class SapParameterCollection : List<SapParameter>
    {
        public void Add(string name, string value)
        {
            Add(new SapParameter(name, value));
        }
        public void Add(string name, DataTable value)
        {
            Add(new SapParameter(name, value));
        }
        public void Add(string name, IDictionary<string, object> value)
        {
            Add(new SapParameter(name, value));
        }
    }
}
