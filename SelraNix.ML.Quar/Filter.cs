/*
 * A single named criterion that holds a field name and up to two string values.
 */
using System;

namespace SelraNix.ML.Quar
{
    [Serializable]
    public class Filter
    {
        public String FieldName;
        public String Value;
        public String Value2;

        public Filter(String fieldname, String value, String value2)
        {
            FieldName = fieldname;
            Value = value;
            Value2 = value2;

        }
    }
}
