using System;

namespace TaskMining.Common
{
    /// <summary>
    /// Represent the existance or not of an object without need to work with nulls or exceptions. 
    /// </summary>
    public readonly struct Maybe<T> where T : class
    {
        readonly bool _isSomething;
        readonly T _value;

        public bool IsSomething => _isSomething;
        public bool IsNothing => !_isSomething;

        /// <summary>
        /// Built from default fields, so it equals default(Maybe&lt;T&gt;), including unassigned
        /// fields and array elements.
        /// </summary>
        public static Maybe<T> Nothing { get; } = new Maybe<T>();

        /// <summary>
        /// The only place that sets _isSomething; reached only from FromValue with a non-null
        /// value.
        /// </summary>
        Maybe(T value)
        {
            _isSomething = true;
            _value = value;
        }

        /// <summary>
        /// Value of the object
        /// </summary>
        /// <returns>Returns the value of the object. If the object does not exist will throw an exception InvalidOperationException</returns>
        public T Value
        {
            get
            {
                if (!IsSomething)
                {
                    throw new InvalidOperationException("Value not assigned");
                }

                return _value;
            }
        }

        /// <summary>
        /// Converting a null T yields Nothing rather than throwing.
        /// </summary>
        public static implicit operator Maybe<T>(T value)
        {
            return FromValue(value);
        }

        /// <summary>
        ///  Construct a Maybe<typeparamref name="T"/> with a value. If the value is equals to null include the Nothing  in the Maybe<typeparamref name="T"/>
        /// </summary>
        /// <returns>Maybe<typeparamref name="T"/></returns>
        public static Maybe<T> FromValue(T value)
        {
            // A null value becomes Nothing, so IsSomething true always means Value is non-null.
            return (value != null) ? new Maybe<T>(value) : Nothing;
        }
    }
}
