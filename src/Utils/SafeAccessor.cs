/*
 * Null and exception guards that turn a failure into a fallback value. The delegate-based methods
 * catch any exception, log it as a warning and return the given default. SafeArray, SafeList,
 * SafeDictionary and SafeString only replace null with an empty value.
 */
using System;
using UnityEngine;

namespace Summon3D.Utils
{
    /// <summary>
    /// 安全访问工具类
    /// 提供null-safe的属性访问和方法调用
    /// </summary>
    public static class SafeAccessor
    {
        /// <summary>
        /// 安全获取值，避免空引用异常
        /// </summary>
        public static T GetValue<T>(Func<T> getter, T defaultValue = default)
        {
            try
            {
                // A null getter also ends up in the catch, because invoking it throws. The caller
                // cannot tell a returned default apart from a real value equal to it.
                return getter();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"安全访问失败: {ex.Message}");
                return defaultValue;
            }
        }

        /// <summary>
        /// 安全执行Action
        /// </summary>
        public static void Execute(Action action)
        {
            try
            {
                // The failure is only logged, so the caller has no way to learn that the action
                // did not complete.
                action();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"安全执行失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 安全执行Func并返回结果
        /// </summary>
        public static T Execute<T>(Func<T> func, T defaultValue = default)
        {
            try
            {
                return func();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"安全执行失败: {ex.Message}");
                return defaultValue;
            }
        }

        /// <summary>
        /// 安全获取数组，避免null引用
        /// </summary>
        public static T[] SafeArray<T>(T[] array)
        {
            // Array.Empty gives a shared empty array. The List and Dictionary helpers below create
            // a new empty collection each time, so filling one leaves the caller's null field
            // unchanged.
            return array ?? Array.Empty<T>();
        }

        /// <summary>
        /// 安全获取List，避免null引用
        /// </summary>
        public static System.Collections.Generic.List<T> SafeList<T>(System.Collections.Generic.List<T> list)
        {
            return list ?? new System.Collections.Generic.List<T>();
        }

        /// <summary>
        /// 安全获取Dictionary，避免null引用
        /// </summary>
        public static System.Collections.Generic.Dictionary<TKey, TValue> SafeDictionary<TKey, TValue>(
            System.Collections.Generic.Dictionary<TKey, TValue> dictionary)
        {
            return dictionary ?? new System.Collections.Generic.Dictionary<TKey, TValue>();
        }

        /// <summary>
        /// 安全获取字符串，避免null引用
        /// </summary>
        public static string SafeString(string str)
        {
            return str ?? string.Empty;
        }

        /// <summary>
        /// 安全访问对象属性
        /// </summary>
        public static TResult SafeProperty<TObject, TResult>(
            TObject obj, 
            Func<TObject, TResult> propertyGetter, 
            TResult defaultValue = default)
            where TObject : class
        {
            // A null obj returns defaultValue without any log, whereas a getter that throws logs a
            // warning first.
            if (obj == null)
                return defaultValue;

            try
            {
                return propertyGetter(obj);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"安全属性访问失败: {ex.Message}");
                return defaultValue;
            }
        }
    }
}
