/*
 * Holds one boxed value whose contents can be replaced or stepped by one in place, without
 * swapping the instance stored in the variable dictionary.
 */
using System;

namespace CallFlow.CFD
{
    /// <summary>
    /// Wrapper class for variable values. The purpose of this class is to always pass a reference 
    /// to the underlying value object and never update previously passed instances of Variable, 
    /// event if the Variables Dictionary value is updated. This ensures captures of the variable 
    /// values in lambda expressions remain unchanged.
    /// </summary>
    public class Variable
    {
        public Variable(object initialValue)
        {
            this.Value = initialValue;
        }

        /// <summary>
        /// Can only be changed through Increment, Decrement or Set, so every holder of this
        /// instance sees the change.
        /// </summary>
        public object Value { get; private set; }

        public void Increment()
        {
            // Only long, int and short values change; null and any other type, such as a string or
            // double, are left untouched.
            if (this.Value != null)
            {
                // An exact type match is used, so a value is stepped only when its runtime type is
                // one of these three.
                if (this.Value.GetType() == typeof(long))
                {
                    this.Value = Convert.ToInt64(this.Value) + 1;
                }
                else if (this.Value.GetType() == typeof(int))
                {
                    this.Value = Convert.ToInt32(this.Value) + 1;
                }
                else if (this.Value.GetType() == typeof(short))
                {
                    this.Value = Convert.ToInt16(this.Value) + 1;
                }
            }
        }

        public void Decrement()
        {
            if (this.Value != null)
            {
                if (this.Value.GetType() == typeof(long))
                {
                    this.Value = Convert.ToInt64(this.Value) - 1;
                }
                else if (this.Value.GetType() == typeof(int))
                {
                    this.Value = Convert.ToInt32(this.Value) - 1;
                }
                else if (this.Value.GetType() == typeof(short))
                {
                    this.Value = Convert.ToInt16(this.Value) - 1;
                }
            }
        }

        public void Set(object newValue)
        {
            // Any object, including null, can be stored; a later Increment or Decrement does
            // nothing unless it is one of the three integer types.
            this.Value = newValue;
        }
    }
}
