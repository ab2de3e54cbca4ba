/*
 * Formats bound values for display as WPF multi-value converters. One builds a mode/port label
 * string. The other two split a template on "%@" and return three text runs with a bound value in
 * the middle. Every converter is one-way: ConvertBack always throws NotSupportedException, so
 * bindings that use them must not write back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace LormeLix.Converter
{
    /// <summary>
    /// 客戶端裝置測試項目輸出樣式
    /// </summary>
    public class TestItemConverter : IMultiValueConverter
    {
        /// <summary>
        /// 轉換顯示格式
        /// </summary>
        /// <param name="value">傳入資訊，模式、PORT 及產品名稱</param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object[] value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // value[0] must be a boxed ScanModeType and value[1] a boxed int, because both are
            // unboxed by direct cast. HTTP is shown under the TCP label. Example: {HTTP, 80, null}
            // gives "TCP/80", and with value[2] set to "A" it gives "TCP/80(A)".
            ScanModeType mode = ((ScanModeType)value[0] == ScanModeType.HTTP) ? ScanModeType.TCP : (ScanModeType)value[0];            
            string result = string.Format("{0}/{1}", mode, (int)value[1]);            
            if (value[2] != null)
            {
                result += string.Format("({0})", value[2]);
            }
            return result;            
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// 自訂字串的Variable顯示
    /// </summary>
    public class VariableConverter : IMultiValueConverter
    {
        /// <summary>
        /// 轉換顯示格式
        /// </summary>
        /// <param name="value">傳入資訊，字串內容及Variable</param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object[] value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The template needs at least one "%@"; with none, message[1] does not exist and
            // indexing it throws. Text after a second "%@" is never shown. Example: "Found %@
            // items" with 3 yields the runs "Found ", "3" and " items".
            string[] message = value[0].ToString().Split(new string[] { "%@" }, StringSplitOptions.None);
            // Under a right-to-left culture each outer run ends with U+200F, the Unicode
            // right-to-left mark. The current thread's culture decides this, not the culture
            // argument.
            return new List<System.Windows.Documents.Inline>()
            {
                new System.Windows.Documents.Run() { Text = message[0] + (System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo.IsRightToLeft ? "\u200F" : "") },
                new System.Windows.Documents.Run() { Text = value[1].ToString() },
                new System.Windows.Documents.Run() { Text = message[1] + (System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo.IsRightToLeft ? "\u200F" : "") }
            };
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// 自訂字串的Variable顯示
    /// </summary>
    public class VariableColorConverter : IMultiValueConverter
    {
        /// <summary>
        /// 轉換顯示格式
        /// </summary>
        /// <param name="value">傳入資訊，字串內容及Variable</param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object[] value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Uses the same split, precondition and right-to-left handling as VariableConverter.
            // Only the middle run differs: it is painted with a brush parsed from a hex colour
            // string on every conversion.
            string[] message = value[0].ToString().Split(new string[] { "%@" }, StringSplitOptions.None);
            return new List<System.Windows.Documents.Inline>()
            {
                new System.Windows.Documents.Run() { Text = message[0] + (System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo.IsRightToLeft ? "\u200F" : "") },
                new System.Windows.Documents.Run() { Text = value[1].ToString(), Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#25ffff") },
                new System.Windows.Documents.Run() { Text = message[1] + (System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo.IsRightToLeft ? "\u200F" : "") }
            };
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
