/*
 * Gives data objects two copy modes. Clone copies every field reference as is, so collections stay
 * shared with the original. Deep_Clone builds a new T and copies its public properties by
 * reflection, giving List<> and Dictionary<,> properties their own containers while the elements
 * inside stay shared.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using weldeLix.Tools;

namespace weldeLix.Models.DOs
{
    public class DO : ICloneable
    {
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Only the containers are new. For a Modulos list of two items, the clone gets a new list
        /// holding the same two objects, so adding to it leaves the original alone but editing an
        /// item shows in both.
        /// </summary>
        public virtual T Deep_Clone<T>() where T : DO, new()
        {
            T dOriginal = this as T;
            T dReturn = new T();

            // Properties are read from T, so properties declared only on a more derived runtime
            // type are not copied.
            foreach (var prop in dReturn.GetType().GetProperties())
            {
                // Any other type from System.Collections.Generic, such as a HashSet, matches
                // neither branch and keeps the value new T() gave it.
                if ( prop.PropertyType.Namespace == "System.Collections.Generic" )
                {
                    if (prop.PropertyType.IsGenericType && prop.PropertyType.GetGenericTypeDefinition() ==
                        typeof(List<>))
                    {
                        Type @do = prop.PropertyType.GetGenericArguments()[0];
                        Type listType = typeof(List<>).MakeGenericType(@do);
                        
                        var destList = (System.Collections.IList) Activator.CreateInstance(listType);
                        
                        var origList = prop.GetValue(dOriginal, null) as System.Collections.IList;
                        // A null list is skipped, so the clone keeps whatever the constructor of T
                        // set.
                        if (origList == null) continue;
                        
                        foreach ( var data in origList )
                        {
                            destList.Add(data);
                        }

                        prop.SetValue(dReturn,destList, null);
                    }
                    else if (prop.PropertyType.IsGenericType && prop.PropertyType.GetGenericTypeDefinition() ==
                        typeof(Dictionary<,>))
                    {
                        Type keyType = prop.PropertyType.GetGenericArguments()[0];
                        Type valueType = prop.PropertyType.GetGenericArguments()[1];
                        Type dictType = typeof(Dictionary<,>).MakeGenericType(keyType,valueType);

                        var destDict = (System.Collections.IDictionary) Activator.CreateInstance(dictType);
                        
                        var origDict = prop.GetValue(dOriginal, null) as System.Collections.IDictionary;
                        if (origDict == null) continue;
                        
                        foreach ( var key in origDict.Keys)
                        {
                            destDict.Add(key,origDict[key]);
                        }

                        prop.SetValue(dReturn,destDict, null);
                    }
                    
                }
                else
                {
                    // Strings, value types and plain object references are copied as is, so nested
                    // objects stay shared.
                    var value = prop.GetValue(dOriginal, null);
                    prop.SetValue(dReturn, value, null);
                }
            }
            
            return dReturn;
        }
    }
}
