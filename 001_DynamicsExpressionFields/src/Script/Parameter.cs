/*
 * Holds a named value with its type, used to pass named arguments into a Lambda and to describe a
 * lambda's parameters.
 */
using System;

namespace DynamicsExpressionFields.Script
{
    public class Parameter
    {
        public Parameter(string name, object value)
        {
            // The type is taken from the value, so a null value is refused here.
            if (value == null)
                throw new ArgumentNullException("value");

            Name = name;
            Type = value.GetType();
            Value = value;
        }

        /// <summary>
        /// Allows an explicit type with no value, as in a lambda's parameter list.
        /// </summary>
        public Parameter(string name, Type type, object value = null)
        {
            Name = name;
            Type = type;
            Value = value;
        }

        public string Name { get; private set; }

        public Type Type { get; private set; }

        public object Value { get; private set; }
    }
}
