/*
 * Removes every character in the CJK Unified Ideographs range U+4E00–U+9FA5 from a string and
 * keeps all others in order.
 */
using System.Text.RegularExpressions;

namespace DalroTia.Resources.Helper;

internal class StringOperation
{
    /// <summary>
    /// c#string的去除汉字字符串的汉字方法
    /// </summary>
    /// <param name="str">The string.</param>
    /// <returns>System.String.</returns>
    public static string DeleteChineseWord(string str)
    {
        var data = str;
        // When no such character occurs, the input is returned as is and nothing is rebuilt.
        if (Regex.IsMatch(str, "[\\u4e00-\\u9fa5]"))
        {
            data = String.Empty;
            var chars = str.ToCharArray();

            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] < 0x4e00 || chars[i] > 0x9fa5)
                {
                    data += chars[i];
                }
            }
        }

        return data;
    }
}
