/*
 * Compares instances of T by one public instance property, chosen by name. The constructor
 * compiles a delegate that reads that property. Equals and GetHashCode then call this delegate
 * instead of using reflection each time.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Web;

namespace BelsaRix.Modules
{
    public class FastPropertyComparer<T> : IEqualityComparer<T>
    {
        private Func<T, object> getPropertyValueFunc;

        /// <summary>
        /// 构造函数，需要制定比较的属性名
        /// </summary>
        /// <param name="propertyName">需要比较的属性名</param>
        public FastPropertyComparer(string propertyName)
        {
            // Property names are matched case-sensitively; an unknown name throws
            // ArgumentException at construction.
            var property = typeof(T).GetProperty(propertyName, BindingFlags.Public | BindingFlags.GetProperty | BindingFlags.Instance);
            if (property == null)
            {
                throw new ArgumentException(string.Format("{0} is not a property of type {1}.", propertyName, typeof(T)));
            }

            // 取出该propertyName的get方法
            var obj = Expression.Parameter(typeof(T), "obj");
            var propertyExpression = Expression.Property(obj, property);
            // Convert to object boxes value-type properties, so an int property holding 5 on two
            // instances compares equal through the boxed Equals.
            this.getPropertyValueFunc = Expression.Lambda<Func<T, object>>(Expression.Convert(propertyExpression, typeof(object)), obj).Compile();
        }

        public bool Equals(T x, T y)
        {
            // The delegate reads the property straight from x and y, so both must be non-null
            // instances.
            object propertyValueOfX = this.getPropertyValueFunc(x);
            object propertyValueOfY = this.getPropertyValueFunc(y);
            // Two null property values count as equal; null against non-null is unequal.
            if (propertyValueOfX == null)
            {
                return propertyValueOfY == null;
            }
            return propertyValueOfX.Equals(propertyValueOfY);
        }

        public int GetHashCode(T obj)
        {
            object propertyValueOfObj = this.getPropertyValueFunc(obj);
            if (propertyValueOfObj == null)
            {
                // Null values hash to 0, which keeps GetHashCode consistent with Equals treating
                // two nulls as equal.
                return 0;
            }
            return propertyValueOfObj.GetHashCode();
        }
    }
}
