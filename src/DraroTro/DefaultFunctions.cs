/*
 * Static helpers shared across the program: a GZip and Base64 round trip for text, coercion of raw
 * cell or database values to the model's type names, and mapping of those names to .NET types and
 * DbType. It also covers Excel column letters, bit flags, encoding lookup and small cleanups of
 * codes and field-name lists. ConvertToType sends every numeric case through ToNumber, which reads
 * strings in several cultures and reports failure by throwing into ConvertToType's catch. DefPath
 * is the only state: one process-wide folder that SetDefPath writes and GetDefPath reads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Общие функции: сжатие строк, приведение значений к типам модели, адреса Excel, битовые отметки.
    /// </summary>
    public static class DefaultFunctions
    {
        /// <summary>
        /// Static, so one value is shared by every caller; stays null until SetDefPath runs.
        /// </summary>
        private static string DefPath = null;

        /// <summary>
        /// Сжатие строки (UTF-8, GZip) в текст Base64.
        /// </summary>
        public static string CompressString(string text)
        {
            // Null text is compressed as an empty string, so decompressing the result gives ""
            // rather than null.
            byte[] buffer = Encoding.UTF8.GetBytes(text ?? string.Empty);
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen is true so ms outlives the GZip stream; disposing zip flushes the GZip
                // trailer, which is why ToArray runs only after the inner using ends.
                using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress, true))
                    zip.Write(buffer, 0, buffer.Length);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Восстановление строки, сжатой CompressString.
        /// </summary>
        public static string DecompressString(string compressedText)
        {
            // Nothing is caught here: null, non-Base64 text or bytes that are not GZip throw to
            // the caller.
            byte[] buffer = Convert.FromBase64String(compressedText);
            using (MemoryStream ms = new MemoryStream(buffer))
            using (GZipStream zip = new GZipStream(ms, CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(zip, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Приведение значения к типу модели (TEXT, INTEGER, LONG, DOUBLE, DECIMAL, DATE, BOOL ...).
        /// BoolValues - значения для true и false (если заданы). При ошибке возвращает null и текст ошибки.
        /// </summary>
        public static object ConvertToType(object value, string valType, object[] BoolValues, bool cutStrings, out string ErrMessage)
        {
            // ErrMessage stays null both on success and for null or DBNull input, so a caller
            // separates failure from a null value by checking ErrMessage.
            ErrMessage = null;
            if (value == null || value is DBNull) return null;
            // Names are trimmed and upper-cased, so " int " hits the INTEGER branch; null or
            // unknown names fall to the string default.
            string type = (valType ?? string.Empty).Trim().ToUpperInvariant();
            try
            {
                switch (type)
                {
                    case "SHORT":
                    case "SMALLINT":
                        // Convert.ToInt16/32/64 round the double to nearest with ties to even (2.5
                        // gives 2) and throw OverflowException outside the range, e.g. 40000 as
                        // SHORT; the catch turns that into ErrMessage and null.
                        return Convert.ToInt16(ToNumber(value));
                    case "INTEGER":
                    case "INT":
                        return Convert.ToInt32(ToNumber(value));
                    case "LONG":
                    case "BIGINT":
                        return Convert.ToInt64(ToNumber(value));
                    case "FLOAT":
                    case "SINGLE":
                        return Convert.ToSingle(ToNumber(value));
                    case "DOUBLE":
                    case "REAL":
                    case "NUMBER":
                        return ToNumber(value);
                    case "DECIMAL":
                    case "NUMERIC":
                    case "CURRENCY":
                        return Convert.ToDecimal(ToNumber(value));
                    case "DATE":
                    case "DATETIME":
                        if (value is DateTime) return value;
                        // A double is read as an OLE Automation date serial; a string is parsed
                        // first in the current culture, then in the invariant culture.
                        if (value is double d) return DateTime.FromOADate(d);
                        string ds = Convert.ToString(value).Trim();
                        if (DateTime.TryParse(ds, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime dt) ||
                            DateTime.TryParse(ds, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                            return dt;
                        // Reached only when neither culture parses the text. A numeric string or
                        // an int is then read as an OA serial, and non-numeric text makes ToNumber
                        // throw.
                        return DateTime.FromOADate(ToNumber(value));
                    case "BOOL":
                    case "BOOLEAN":
                        bool b;
                        if (value is bool vb) b = vb;
                        else
                        {
                            string bs = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
                            // bool.TryParse ignores case, so "TRUE" works; otherwise any nonzero
                            // number is true, e.g. "1" gives true, "0" gives false, and "yes"
                            // throws in ToNumber.
                            if (bool.TryParse(bs, out bool pb)) b = pb;
                            else b = ToNumber(value) != 0;
                        }
                        // A BoolValues pair replaces the result with its first element for true
                        // and its second for false, e.g. {"Y","N"} turns false into "N"; arrays
                        // shorter than two are ignored.
                        if (BoolValues != null && BoolValues.Length >= 2)
                            return b ? BoolValues[0] : BoolValues[1];
                        return b;
                    default:
                        // Formatting uses the current culture, so 1.5 can become "1,5"; cutStrings
                        // keeps only the first 255 characters.
                        string s = Convert.ToString(value, CultureInfo.CurrentCulture);
                        if (cutStrings && s.Length > 255) s = s.Substring(0, 255);
                        return s;
                }
            }
            catch (Exception ex)
            {
                // Every conversion failure, overflow and format errors alike, ends here with the
                // normalized type name in the message.
                ErrMessage = "Значение '" + Convert.ToString(value) + "' не приводится к типу " + type + ": " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Turns any supported value into a double, or throws so that ConvertToType's catch can
        /// report the failure.
        /// </summary>
        private static double ToNumber(object value)
        {
            if (value is string s)
            {
                s = s.Trim();
                // Tried in order. Under a culture with a dot decimal, "1,5" fails the first two
                // parses because NumberStyles.Float allows no group separators, and the
                // comma-to-dot retry then gives 1.5.
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out double r) ||
                    double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out r) ||
                    double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out r))
                    return r;
                throw new FormatException("не число");
            }
            if (value is bool b) return b ? 1 : 0;
            if (value is DateTime dt) return dt.ToOADate();
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Тип .NET для типа показателя (INTEGER, LONG, DOUBLE, DECIMAL, DATE, BOOL); прочие - string.
        /// </summary>
        public static Type GetTypeFromMeasType(string MeasType)
        {
            // Only these exact names are mapped; names that ConvertToType also accepts, such as
            // INT or DATETIME, give string here.
            switch ((MeasType ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "SHORT": return typeof(short);
                case "INTEGER": return typeof(int);
                case "LONG": return typeof(long);
                case "FLOAT": return typeof(float);
                case "DOUBLE": return typeof(double);
                case "DECIMAL": return typeof(decimal);
                case "DATE": return typeof(DateTime);
                case "BOOL": return typeof(bool);
                default: return typeof(string);
            }
        }

        /// <summary>
        /// DbType для типа колонки DataTable.
        /// </summary>
        public static DbType GetDbType(Type type)
        {
            // Any type not listed, string included, maps to DbType.String.
            if (type == typeof(short)) return DbType.Int16;
            if (type == typeof(int)) return DbType.Int32;
            if (type == typeof(long)) return DbType.Int64;
            if (type == typeof(float)) return DbType.Single;
            if (type == typeof(double)) return DbType.Double;
            if (type == typeof(decimal)) return DbType.Decimal;
            if (type == typeof(DateTime)) return DbType.DateTime;
            if (type == typeof(bool)) return DbType.Boolean;
            if (type == typeof(byte)) return DbType.Byte;
            return DbType.String;
        }

        /// <summary>
        /// Буквенный адрес колонки Excel по номеру (1 - A, 27 - AA).
        /// </summary>
        public static string GetABCExcAdr(int ColNumber)
        {
            // Bijective base 26: subtracting 1 makes A to Z stand for 1 to 26, with no zero digit.
            // For 28: m = 27 % 26 = 1 gives "B", the next value is 27 / 26 = 1, then m = 0 gives
            // "A", so the result is "AB"; zero or a negative number gives "".
            string res = string.Empty;
            while (ColNumber > 0)
            {
                int m = (ColNumber - 1) % 26;
                res = (char)('A' + m) + res;
                ColNumber = (ColNumber - 1) / 26;
            }
            return res;
        }

        /// <summary>
        /// Установка бита с номером Digit в Value.
        /// </summary>
        public static int SetBinDigit(int Value, int Digit)
        {
            // Digit counts from 0. C# uses only the low 5 bits of an int shift count, so Digit 32
            // acts like 0 and Digit 31 sets the sign bit.
            return Value | (1 << Digit);
        }

        /// <summary>
        /// Проверка бита с номером Digit в Value.
        /// </summary>
        public static bool IfBinDigit(int Value, int Digit)
        {
            return (Value & (1 << Digit)) != 0;
        }

        /// <summary>
        /// Кодировка по имени или номеру кодовой страницы; пустое имя - UTF-8.
        /// </summary>
        public static Encoding GetEncoding(string EncodingName)
        {
            if (string.IsNullOrWhiteSpace(EncodingName)) return Encoding.UTF8;
            // A name made only of digits is read as a code page, e.g. "1251"; anything else is
            // looked up by name, and an unknown page or name throws from Encoding.GetEncoding.
            if (int.TryParse(EncodingName.Trim(), out int codePage)) return Encoding.GetEncoding(codePage);
            return Encoding.GetEncoding(EncodingName.Trim());
        }

        /// <summary>
        /// Папка, последняя выбранная в диалогах файлов.
        /// </summary>
        public static string GetDefPath()
        {
            return DefPath ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        public static void SetDefPath(string Path)
        {
            // Stored as given without checks; setting null brings back the My Documents fallback.
            DefPath = Path;
        }

        /// <summary>
        /// Имена полей по одному на каждый Web-ресурс (через ';'); недостающие - null.
        /// </summary>
        public static List<string> FieldNamesParse(string FieldNames, int NRes)
        {
            // Null input gives null, not an empty list. Blank parts become null, and the list is
            // padded to NRes but never cut, e.g. "a;;b" with NRes 4 gives a, null, b, null.
            if (FieldNames == null) return null;
            List<string> res = FieldNames.Split(';').Select(s => string.IsNullOrWhiteSpace(s) ? null : s.Trim()).ToList();
            while (res.Count < NRes) res.Add(null);
            return res;
        }

        /// <summary>
        /// Код без пробельных, управляющих символов и кавычек.
        /// </summary>
        public static string RemoveSymbolsInCodes(string Code)
        {
            if (Code == null) return null;
            // Characters are removed anywhere in the code, not only at the ends, e.g. " A B'1"
            // gives "AB1".
            return new string(Code.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c) && c != '"' && c != '\'').ToArray());
        }

        /// <summary>
        /// Значение ячейки без ошибок Excel (#Н/Д, #ДЕЛ/0! ... приходят как Int32 -21468262xx): ошибка - null.
        /// </summary>
        public static object ValueRemoveExcelErr(object Value)
        {
            // Only Int32 values inside this closed range become null; other ints and every other
            // type pass through unchanged.
            if (Value is int i && i >= -2146826288 && i <= -2146826246) return null;
            return Value;
        }
    }
}
