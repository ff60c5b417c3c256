/*
 * Compares values of possibly different types, formats values with the invariant culture, and
 * sorts an observable collection in place. EqualsIgnoreType brings both operands to one type
 * through their TypeDescriptor converters before comparing them, element by element for arrays.
 * ToInvariantString uses reflection to find a ToString overload that takes an IFormatProvider.
 * Sort orders a copy and then moves items inside the original collection to match it.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;

namespace SYTAREX.MvvmLight.Utilities
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// If either operand is null the result is false, even when both are null; any exception
        /// thrown during conversion or comparison also gives false.
        /// </summary>
        public static bool EqualsIgnoreType(this object obj1, object obj2)
        {
            try
            {
                if (obj1 != null && obj2 != null)
                {
                    Type type1 = obj1.GetType();
                    Type type2 = obj2.GetType();
                    // For obj1 = 5 and obj2 = "5", the Int32 converter can convert from string, so
                    // obj2 becomes 5 and the final Equals returns true.
                    if (type1 != type2)
                    {
                        TypeConverter converter1 = TypeDescriptor.GetConverter(type1);
                        TypeConverter converter2 = TypeDescriptor.GetConverter(type2);
                        // The four checks run in order, and only the first that succeeds converts
                        // one side; the later checks are then skipped.
                        if (converter1 != null && converter2 != null)
                        {
                            if (converter1.CanConvertFrom(type2))
                            {
                                obj2 = converter1.ConvertFrom(obj2);
                                type2 = type1;
                            }
                            else if (converter1.CanConvertTo(type2))
                            {
                                obj1 = converter1.ConvertTo(obj1, type2);
                                type1 = type2;
                            }
                            else if (converter2.CanConvertFrom(type1))
                            {
                                obj1 = converter2.ConvertFrom(obj1);
                                type1 = type2;
                            }
                            else if (converter2.CanConvertTo(type1))
                            {
                                obj2 = converter2.ConvertTo(obj2, type1);
                                type2 = type1;
                            }
                            else
                            {
                                // When no converter can bridge the two types, both sides are
                                // compared as their string forms.
                                obj1 = converter1.ConvertToString(obj1);
                                type1 = obj1.GetType();
                                obj2 = converter2.ConvertToString(obj2);
                                type2 = obj2.GetType();
                            }
                        }
                    }
                    // After a conversion, type1 holds the type both values now share, so the
                    // element-wise branch runs only when obj1 is an array.
                    if (type1.IsArray)
                    {
                        dynamic array1 = obj1;
                        dynamic array2 = obj2;
                        // Elements are compared by dynamic dispatch with the != operator rather
                        // than Equals; arrays of different lengths give false.
                        if (array1 != null && array2 != null && array1.Length == array2.Length)
                        {
                            for (int i = 0; i < array1.Length; i++)
                            {
                                if (array1[i] != array2[i])
                                {
                                    return false;
                                }
                            }
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return obj1.Equals(obj2);
                    }
                }
            }
            catch
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Gets an invariant string representation of the object.
        /// </summary>
        public static string ToInvariantString(this object obj)
        {
            MethodInfo methodInfo;
            Type type = obj.GetType();

            try
            {
                // Passing the parameter types selects the one-argument overload; a lookup that
                // throws is treated as having no such overload.
                methodInfo = type.GetMethod("ToString", new Type[] { typeof(IFormatProvider) });
            }
            catch
            {
                methodInfo = null;
            }

            if (methodInfo != null)
            {
                // Types such as double expose this overload, so 1.5 formats as "1.5" whatever the
                // current culture is.
                return methodInfo.Invoke(obj, new object[] { CultureInfo.InvariantCulture }) as string;
            }
            else
            {
                // Without that overload, the result is whatever the type's own ToString returns.
                return obj.ToString();
            }

        }
        /// <summary>
        /// A null collection is left unchanged; a null comparer makes List.Sort fall back to the
        /// default comparer for T.
        /// </summary>
        public static void Sort<T>(this ObservableCollection<T> collection, IComparer<T> comparer)
        {
            if (collection != null)
            {
                // The sorted copy fixes each item's target index, while Move rearranges the
                // original instance and raises one move notification per step instead of replacing
                // the collection.
                List<T> sortedCopy = collection.ToList<T>();
                sortedCopy.Sort(comparer);
                for (int index = 0; index < sortedCopy.Count; index++)
                {
                    // Moves run in sorted order, so each item is placed at its final index; it is
                    // taken from its current place at or after that index, so duplicate and
                    // equal-valued items end up in comparer order too.
                    collection.Move(collection.Skip(index).ToList().IndexOf(sortedCopy[index]) + index, index);
                }
            }
        }
    }
}
