/*
 * Static helpers for text normalization, parsing, timestamp templating, JSON-based cloning and
 * loose equality, plus UI-thread dispatch. The dispatch helpers and AsyncThread depend on
 * Global.MainWindow being set before they run. IsEqualObject relies on IsNumericType, which caches
 * its answer per runtime type in a concurrent dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;

namespace SQLServer2MongoDb.Util;

public static class Util
{
    /// <summary>
    /// FormD splits accented letters into a base letter plus combining marks, which the loop drops.
    /// 'đ' has no such split, so it is replaced separately. Example: "Đà" lowers to "đà", loses the
    /// grave accent, and ends as "da".
    /// </summary>
    public static string ToUnsignedLowerText(this string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        text = text.ToLower();
        // Loại bỏ dấu thanh điệu
        var normalized = text.Normalize(NormalizationForm.FormD);
        var result = new StringBuilder();
        for (var i = 0; i < normalized.Length; i++)
        {
            var c = normalized[i];
            var unicodeCategory = CharUnicodeInfo.GetUnicodeCategory(c);
            if (unicodeCategory != UnicodeCategory.NonSpacingMark) result.Append(c);
        }

        // Thay ký tự 'đ' bằng 'd'
        result = result.Replace('đ', 'd');
        return result.ToString().Normalize(NormalizationForm.FormD);
    }

    /// <summary>
    /// Parses the value's ToString, so the boxed double 3.5 gives "3.5", fails, and returns the
    /// default. An int 12 or the string "12" returns 12.
    /// </summary>
    public static int ParseInt(object? value, int defaultValue = -1)
    {
        if (value == null) return defaultValue;

        var status = int.TryParse(value.ToString(), out var result);
        return status ? result : defaultValue;
    }

    public static string ReplaceTimeFormat(string input)
    {
        if (string.IsNullOrEmpty(input))
            return input;

        // The lazy group matches the shortest bracketed text, so "[A][B]" gives two tokens rather
        // than one.
        return Regex.Replace(input, @"\[(.*?)\]", match =>
        {
            var format = match.Groups[1].Value;
            try
            {
                // Placeholders prefixed dst_ or src_, and the literal now, are left for other code
                // to fill.
                if (format.StartsWith("dst_") || format.StartsWith("src_") || format == "now")
                    return match.Value;
                // Tokens of four characters or fewer are never treated as date formats and stay as
                // written.
                if (format.Length > 4)
                {
                    // Note that HH stays HH, which gives a 24-hour clock.
                    var dotNetFormat = format
                        .Replace("YYYY", "yyyy")
                        .Replace("YY", "yy")
                        .Replace("DD", "dd")
                        .Replace("SS", "ss");
                    var now = DateTime.Now.ToString(dotNetFormat);
                    // Chỉ gồm chữ số, dấu gạch ngang, dấu gạch chéo, dấu hai chấm và khoảng trắng thì mới coi là hợp lệ
                    foreach (var c in now)
                        if ((c < '0' || c > '9') && c != '-' && c != '/' && c != '\\' && c != ':' && c != ' ')
                            return match.Value;
                    return DateTime.Now.ToString(dotNetFormat);
                }

                return match.Value;
            }
            catch
            {
                return match.Value;
            }
        });
    }

    /// <summary>
    /// Round-trips through Json.NET with default settings, so the copy holds only what Json.NET
    /// writes and reads back.
    /// </summary>
    public static T DeepClone<T>(this T obj)
    {
        var json = JsonConvert.SerializeObject(obj);
        return JsonConvert.DeserializeObject<T>(json)!;
    }

    public static object? CloneObject(object? source)
    {
        if (source == null) return null;

        // Nhóm 1: Value types và strings - return luôn
        var type = source.GetType();

        // A boxed value or an immutable string is returned as the same instance. Only other
        // reference types are serialized and deserialized into their runtime type.
        if (type.IsValueType || source is string)
            return source;

        // Nhóm 2: Reference types khác - serialize/deserialize
        var json = JsonConvert.SerializeObject(source);
        return JsonConvert.DeserializeObject(json, type);
    }

    /// <summary>
    /// Checks run in order. Null on either side is unequal, even when both are null. Strings
    /// compare trimmed. Numbers compare as decimal, so int 5 equals double 5.0. DateTimes compare
    /// by their UTC ToString text. Anything else compares by serialized JSON.
    /// </summary>
    public static bool IsEqualObject(object? obj1, object? obj2)
    {
        if (obj1 == null || obj2 == null) return false;
        if (obj1 is string && obj2 is string) return obj1.ToString()!.Trim() == obj2.ToString()!.Trim();
        if (IsNumericType(obj1) && IsNumericType(obj2)) return Convert.ToDecimal(obj1) == Convert.ToDecimal(obj2);
        if (obj1 is DateTime value1 && obj2 is DateTime value2)
            return value1.ToUniversalTime().ToString() == value2.ToUniversalTime().ToString();
        try
        {
            if (obj1 is DBNull && obj2 is DBNull) return true;
            if (obj1 is DBNull || obj2 is DBNull) return false;
            return JsonConvert.SerializeObject(obj1) == JsonConvert.SerializeObject(obj2);
        }
        catch
        {
            return false;
        }
    }

    private static readonly ConcurrentDictionary<Type, bool> _numericTypeCache = new();

    private static bool IsNumericType(object? o)
    {
        if (o == null) return false;
        var type = o.GetType();
        if (_numericTypeCache.TryGetValue(type, out var isNumeric)) return isNumeric;
        var typeCode = Type.GetTypeCode(type);
        // Kiểm tra nhóm số primitive: từ SByte đến Decimal
        isNumeric = typeCode >= TypeCode.SByte && typeCode <= TypeCode.Decimal;
        _numericTypeCache[type] = isNumeric;
        return isNumeric;
    }

    public static bool IsEqualString(object? obj1, object? obj2)
    {
        if (obj1 == null || obj2 == null) return false;
        // Both null is false, matching IsEqualObject. Values of different types can still match
        // when their trimmed text is the same.
        return obj1.ToString()!.Trim() == obj2.ToString()!.Trim();
    }

    public static void DispatcherInvoke(Action callBack)
    {
        // Blocks the caller until the UI thread has run the callback.
        Global.MainWindow!.Dispatcher.Invoke(callBack);
    }

    public static void DispatcherBeginInvoke(Action callBack)
    {
        // Queues the callback on the UI thread and returns at once.
        Global.MainWindow!.Dispatcher.BeginInvoke(callBack);
    }

    /// <summary>
    /// Starts a new thread that sleeps, then queues the worker on the UI thread. The caller returns
    /// immediately, and the worker always runs on the UI thread, not the new one.
    /// </summary>
    public static void AsyncThread(Action worker, int sleepTime = 500)
    {
        var thread = new Thread(() =>
        {
            Thread.Sleep(sleepTime);
            DispatcherBeginInvoke(worker);
        });
        thread.Start();
    }

    public static bool IsUrl(string text)
    {
        // Only absolute http and https addresses pass; relative paths and other schemes return
        // false.
        return Uri.TryCreate(text, UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    public static bool IsEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return false;
        // Needs exactly one @, no whitespace, and a dot with text on both sides after the @.
        var regex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase);
        return regex.IsMatch(email);
    }

    public static string GetBaseUrl(string url)
    {
        // Cuts the query first and then the fragment. "a/b?x=1#y" and "a/b#f?x" both become "a/b".
        return url.Split('?')[0].Split('#')[0];
    }
}
