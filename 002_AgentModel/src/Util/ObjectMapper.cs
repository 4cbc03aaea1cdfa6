/*
 * Copies values between objects of different types by matching public instance property names
 * through reflection. For each writable destination property with the same name, MapTo takes one
 * of four paths: rebuild a List<T>, assign the value directly, convert it to an enum, or recurse
 * into a nested object. Recursion goes through MapToGeneric, which closes MapTo over the property
 * types. Property arrays come from a per-type cache that is filled on first use.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Collections.Immutable;
using System.Linq;

namespace AgentModel.Util
{
    public static class ObjectMapper
    {
        /// <summary>
        /// This cache is a plain Dictionary guarded by a lock, so calls from several threads at once
        /// share it safely.
        /// </summary>
        private static readonly Dictionary<Type, PropertyInfo[]> _propertyCache = new Dictionary<Type, PropertyInfo[]>();

        /// <summary>
        /// Properties are read from the declared TSource, so properties that exist only on a
        /// derived runtime type are not copied. Names match case-sensitively, and a null source
        /// value leaves the destination's constructor default.
        /// </summary>
        public static TDest MapTo<TSource, TDest>(TSource source) where TDest : new()
        {
            if (source == null) return default;

            var dest = new TDest();
            var srcProps = GetProperties(typeof(TSource));
            var destProps = GetProperties(typeof(TDest));

            foreach (var srcProp in srcProps)
            {
                var destProp = destProps.FirstOrDefault(p => p.Name == srcProp.Name);
                if (destProp == null || !destProp.CanWrite)
                    continue;

                var rawValue = srcProp.GetValue(source);
                if (rawValue == null)
                    continue;

                // 1. 리스트 처리
                if (IsGenericList(srcProp.PropertyType) && IsGenericList(destProp.PropertyType))
                {
                    var srcItemType = srcProp.PropertyType.GetGenericArguments()[0];
                    var destItemType = destProp.PropertyType.GetGenericArguments()[0];

                    var sourceList = (IEnumerable)rawValue;
                    var destListType = typeof(List<>).MakeGenericType(destItemType);
                    var destList = (IList)Activator.CreateInstance(destListType);

                    foreach (var item in sourceList)
                    {
                        // Value-type and string items that the destination item type accepts are
                        // copied as they are. Every other item, including a class instance of the
                        // same type, is mapped into a new object.
                        var mapped = destItemType.IsAssignableFrom(srcItemType) && (srcItemType.IsValueType || srcItemType == typeof(string))
                            ? item
                            : MapToGeneric(item!, srcItemType, destItemType);
                        destList.Add(mapped);
                    }

                    destProp.SetValue(dest, destList);
                }
                // 2. 타입이 같으면 직접 대입
                else if (destProp.PropertyType.IsAssignableFrom(srcProp.PropertyType)
                    || Nullable.GetUnderlyingType(srcProp.PropertyType) == destProp.PropertyType)
                {
                    // Reached for assignable types and for T? into T, e.g. an int? holding 5 into
                    // an int; a reference value is shared, not copied.
                    destProp.SetValue(dest, rawValue);
                }
                // 3. Enum 처리 (string/int → enum)
                else if (destProp.PropertyType.IsEnum)
                {
                    if (srcProp.PropertyType.IsEnum)
                    {
                        // 다른 enum 타입 → 이름으로 변환
                        var enumValue = Enum.Parse(destProp.PropertyType, rawValue.ToString()!);
                        destProp.SetValue(dest, enumValue);
                    }
                    else if (srcProp.PropertyType == typeof(int) || srcProp.PropertyType == typeof(string))
                    {
                        try
                        {
                            // Accepts a member name in any case or a number such as 2; a failed
                            // parse leaves the property at its default.
                            var enumValue = Enum.Parse(destProp.PropertyType, rawValue.ToString()!, ignoreCase: true);
                            destProp.SetValue(dest, enumValue);
                        }
                        catch
                        {
                            // 매핑 실패 시 스킵
                        }
                    }
                }
                // 4. 중첩 객체 처리
                else if (!destProp.PropertyType.IsPrimitive && destProp.PropertyType != typeof(string))
                {
                    // Any other non-primitive, non-string destination is mapped recursively;
                    // mismatched primitives match no branch and keep their default.
                    var mapped = MapToGeneric(rawValue, srcProp.PropertyType, destProp.PropertyType);
                    destProp.SetValue(dest, mapped);
                }
            }

            return dest;
        }

        /// <summary>
        /// MakeGenericMethod enforces MapTo's new() constraint and throws ArgumentException for a
        /// type without a public parameterless constructor. Exceptions thrown inside MapTo arrive
        /// wrapped in TargetInvocationException.
        /// </summary>
        private static object? MapToGeneric(object source, Type sourceType, Type destType)
        {
            var method = typeof(ObjectMapper)
                .GetMethod(nameof(MapTo), BindingFlags.Static | BindingFlags.Public)!
                .MakeGenericMethod(sourceType, destType);

            return method.Invoke(null, new object[] { source });
        }

        /// <summary>
        /// Public instance properties, inherited ones included, are looked up once per type and
        /// then served from the cache.
        /// </summary>
        private static PropertyInfo[] GetProperties(Type type)
        {
            lock (_propertyCache)
            {
                if (_propertyCache.ContainsKey(type))
                    return _propertyCache[type];

                var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
                _propertyCache[type] = props;
                return props;
            }
        }

        /// <summary>
        /// Arrays, IList&lt;T&gt; and other collections do not match and take the other paths.
        /// </summary>
        private static bool IsGenericList(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        }
    }
}
