/*
 * Wraps Unity's JsonUtility in catch-all error handling and adds regex-based readers that pull out
 * single fields without a full parse. Parse, Serialize and ParseNested hand the text straight to
 * JsonUtility. ParseWithKey first cuts one key's value out of the text and wraps it again as a
 * data field, so the private Wrapper<T> can carry it. GetString and GetNestedString never
 * deserialize. Every method logs a failure and returns a fallback instead of throwing.
 */
using System;
using UnityEngine;

namespace Summon3D.Utils
{
    /// <summary>
    /// JSON解析工具类
    /// 封装JsonUtility的解析逻辑，提供统一的解析方法
    /// </summary>
    public static class JsonParser
    {
        /// <summary>
        /// 解析JSON到指定类型
        /// </summary>
        public static T Parse<T>(string json, T defaultValue = default)
        {
            try
            {
                // FromJson needs a serializable class or struct. defaultValue is returned only
                // when it throws, so text that parses but lacks some fields still yields an object
                // with those fields left at their defaults.
                return JsonUtility.FromJson<T>(json);
            }
            catch (Exception ex)
            {
                Debug.LogError($"JSON解析失败: {ex.Message}");
                return defaultValue;
            }
        }

        /// <summary>
        /// 序列化对象到JSON字符串
        /// </summary>
        public static string Serialize<T>(T obj)
        {
            try
            {
                return JsonUtility.ToJson(obj);
            }
            catch (Exception ex)
            {
                Debug.LogError($"JSON序列化失败: {ex.Message}");
                // On failure the caller gets an empty JSON object, not null.
                return "{}";
            }
        }

        /// <summary>
        /// 解析嵌套的data字段
        /// </summary>
        public static T ParseNested<T>(string json, T defaultValue = default)
        {
            try
            {
                // The body must sit under a top-level "data" key. If that key is missing, data
                // keeps the value the wrapper was created with, not defaultValue.
                var wrapper = JsonUtility.FromJson<Wrapper<T>>(json);
                return wrapper.data;
            }
            catch (Exception ex)
            {
                Debug.LogError($"嵌套JSON解析失败: {ex.Message}");
                return defaultValue;
            }
        }

        /// <summary>
        /// 带包装类的JSON解析
        /// 用于处理带type字段的消息
        /// </summary>
        public static T ParseWithKey<T>(string json, string key, T defaultValue = default)
        {
            try
            {
                // 通过反射构造包装类型
                var wrapperType = Type.GetType($"Summon3D.Utils.JsonParser+Wrapper`1[[{typeof(T).AssemblyQualifiedName}]]");
                if (wrapperType == null)
                {
                    throw new Exception($"无法创建包装类型: {typeof(T).FullName}");
                }
                
                var wrapper = Activator.CreateInstance(wrapperType);
                // 取出key对应的值（到与之配对的括号为止），放到包装类的data字段下
                var match = System.Text.RegularExpressions.Regex.Match(json, $"\"{key}\"\\s*:\\s*");
                if (match.Success)
                {
                    // Scans from just after the colon. While inside a string, the scan skips
                    // braces and the character after a backslash. depth counts open braces and
                    // brackets, and the scan stops once depth is back to zero. For example, with
                    // key payload, the text {"type":"x","payload":{"a":[1,2]}} yields {"a":[1,2]}.
                    int start = match.Index + match.Length, end = start, depth = 0;
                    bool quoted = false;
                    do
                    {
                        char c = json[end++];
                        if (quoted) { if (c == '\\') end++; else if (c == '"') quoted = false; }
                        else if (c == '"') quoted = true;
                        else if (c == '{' || c == '[') depth++;
                        else if (c == '}' || c == ']') depth--;
                    }
                    while (depth > 0 && end < json.Length);
                    // The cut value becomes the data field of a new document, so FromJson on the
                    // wrapper type parses it as T.
                    json = "{\"data\":" + json.Substring(start, end - start) + "}";
                }
                else
                {
                    // When the key is absent, the wrapper parses from an empty object and data is
                    // not filled.
                    json = "{}";
                }
                var parsed = JsonUtility.FromJson(json, wrapperType);
                // Reads data back through reflection, because here T is known only through
                // wrapperType.
                return (T)wrapperType.GetField("data").GetValue(parsed);
            }
            catch (Exception ex)
            {
                Debug.LogError($"带键JSON解析失败: {ex.Message}");
                return defaultValue;
            }
        }

        /// <summary>
        /// 提取字符串字段值
        /// </summary>
        public static string GetString(string json, string key)
        {
            try
            {
                // Returns the raw text between the quotes of the first string value for key, at
                // any depth, with escapes left as written. A number, boolean or null value gives
                // null.
                string pattern = $"\"{key}\"\\s*:\\s*\"([^\"]*)\"";
                var match = System.Text.RegularExpressions.Regex.Match(json, pattern);
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
                return null;
            }
            catch (Exception ex)
            {
                Debug.LogError($"提取字符串失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 提取嵌套字符串字段值（单层）
        /// </summary>
        public static string GetNestedString(string json, string parentKey, string childKey)
        {
            try
            {
                // The parent body is taken up to its first closing brace. So childKey is found
                // only if it comes before any nested object inside the parent.
                string parentPattern = $"\"{parentKey}\"\\s*:\\s*\\{{([^}}]*)\\}}";
                var parentMatch = System.Text.RegularExpressions.Regex.Match(json, parentPattern, System.Text.RegularExpressions.RegexOptions.Singleline);
                
                if (parentMatch.Success)
                {
                    string parentJson = parentMatch.Groups[1].Value;
                    string childPattern = $"\"{childKey}\"\\s*:\\s*\"([^\"]*)\"";
                    var childMatch = System.Text.RegularExpressions.Regex.Match(parentJson, childPattern);
                    if (childMatch.Success)
                    {
                        return childMatch.Groups[1].Value;
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                Debug.LogError($"提取嵌套字符串失败: {ex.Message}");
                return null;
            }
        }
        
        [Serializable]
        private class Wrapper<T>
        {
            public T data;
        }
    }
}
