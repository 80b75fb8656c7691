/*
 * Parses attribute strings laid out as key=value;key=value, reading one attribute at a time
 * starting from a given index. TryReadNextAttributeString does all the scanning and returns both
 * the raw value and the index of the following key. Callers chain reads by passing that index to
 * the next call, and the typed readers only parse its result. The Last variants pass an empty next
 * key, so the value runs to the end of the string.
 */
using Solveren.Rpc.Exoortho.V1;

using System;
using System.Collections.Generic;
using System.Globalization;

namespace DentalHelperLib.Ortho
{
    public static class MeshDataStorageUtils
    {
        /// <summary>
        /// Parses with the invariant culture, so a dot is always the decimal separator. value is 0
        /// whenever the method returns false.
        /// </summary>
        public static bool TryReadNextAttributeFloat(this string data, string attributeKey, string nextKey, int startIndex,
            out int nextStartIndex, out float value)
        {
            value = 0;
            return TryReadNextAttributeString(data, attributeKey, nextKey, startIndex,
                       out nextStartIndex, out string yacValueResult)
                   && float.TryParse(yacValueResult, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        public static bool TryReadNextAttributeInt(this string data, string attributeKey, string nextKey, int startIndex,
            out int nextStartIndex, out int value)
        {
            value = 0;
            return TryReadNextAttributeString(data, attributeKey, nextKey, startIndex,
                       out nextStartIndex, out string yacValueResult)
                   && int.TryParse(yacValueResult, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public static bool TryReadLastAttributeToothNumberFdiList(this string data, string attributeKey, int startIndex,
            out List<int> toothNumbersFdi)
        {
            return TryReadNextAttributeToothNumberFdiList(data, attributeKey, string.Empty, startIndex,
                out _, out toothNumbersFdi);
        }

        /// <summary>
        /// Whitespace around each comma-separated number is allowed, so 11, 12,21 gives 11, 12 and
        /// 21. An empty value or any non-integer entry fails the read, and the list may still hold
        /// the entries parsed before that.
        /// </summary>
        static bool TryReadNextAttributeToothNumberFdiList(string data, string attributeKey, string nextAttributeKey,
            int startIndex, out int nextStartIndex, out List<int> toothNumbersFdi)
        {
            toothNumbersFdi = new List<int>();
            if (!TryReadNextAttributeString(data, attributeKey, nextAttributeKey, startIndex,
                    out nextStartIndex, out string valueList))
            {
                return false;
            }

            var values = valueList.Split(',');
            foreach (string value in values)
            {
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out int intValue))
                {
                    return false;
                }
                toothNumbersFdi.Add(intValue);
            }

            return true;
        }

        public static bool TryReadLastAttributeEnum<EnumType>(this string data, string attributeKey, int startIndex,
            ref EnumType value) where EnumType : struct, Enum
        {
            return TryReadNextAttributeEnum(data, attributeKey, string.Empty, startIndex, out _, ref value);
        }

        /// <summary>
        /// The value must be an integer that matches a defined member; it is mapped to that
        /// member's name and parsed back. On failure, value keeps what the caller passed in. Flag
        /// combinations that lack their own member are rejected.
        /// </summary>
        static bool TryReadNextAttributeEnum<EnumType>(string data, string attributeKey, string nextAttributeKey,
            int startIndex, out int nextStartIndex, ref EnumType value) where EnumType : struct, Enum
        {
            if (!TryReadNextAttributeString(data, attributeKey, nextAttributeKey, startIndex,
                    out nextStartIndex, out string attributeValue) ||
                !int.TryParse(attributeValue, out int enumIntValue) ||
                !Enum.IsDefined(typeof(EnumType), enumIntValue))
            {
                return false;
            }

            var name = Enum.GetName(typeof(EnumType), enumIntValue);
            return Enum.TryParse(name, true, out value);
        }

        /// <summary>
        /// data must contain attributeKey= exactly at startIndex, and the value ends at the next
        /// ;nextKey= after it. Example: for a=1;b=2 with key a, next key b and start 0, the value
        /// is 1 and nextStartIndex is 4, where b= begins.
        /// </summary>
        public static bool TryReadNextAttributeString(this string data, string attributeKey, string nextKey, int startIndex,
            out int nextStartIndex, out string value)
        {
            nextStartIndex = -1;
            value = string.Empty;
            string attributeString = attributeKey + "=";
            int minimumDataLength = startIndex + attributeString.Length;
            if (data.Length < minimumDataLength ||
                !data.Substring(startIndex, attributeString.Length).Equals(attributeString))
                return false;
            int nextDataRowStartIndex = string.IsNullOrEmpty(nextKey)
                ? data.Length
                : data.IndexOf(";" + nextKey + "=", minimumDataLength, StringComparison.Ordinal);
            // A next key that is not found (IndexOf returns -1) fails the read. A next key
            // directly after the equals sign gives an empty value and still succeeds.
            if (nextDataRowStartIndex < minimumDataLength)
                return false;
            nextStartIndex = nextDataRowStartIndex + 1;
            value = data.Substring(minimumDataLength, nextDataRowStartIndex - minimumDataLength);
            return true;
        }
    }
}
