/*
 * Shortens long strings for display by keeping the start and the end and putting "..." between
 * them, so both ends stay readable. The limit comes from the parameter as an int or numeric
 * string, else 20; non-string or empty input gives UnsetValue.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Globalization;
using System.Linq;

namespace UI.Converters
{
    public class MiddleTextTrimConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not string text || string.IsNullOrEmpty(text))
            {
                return AvaloniaProperty.UnsetValue;
            }

            // максимальна допустима довжина
            int maxLength = 20;

            // дозволяємо передати як string, так і int
            if (parameter is string s && int.TryParse(s, out var p))
            {
                maxLength = p;
            }
            else if (parameter is int p2)
            {
                maxLength = p2;
            }

            // Text at or under the limit passes through unchanged; when trimming applies, the
            // result is exactly maxLength characters long.
            if (text.Length <= maxLength)
                return text;

            // довжина роздільника — 3 символи ("...")
            const int sepLen = 3;

            // доступна довжина для двох кінців
            int available = maxLength - sepLen;
            // For example, maxLength 4 leaves available at 1, so no middle split is made and the
            // text is cut to its first 4 characters.
            if (available < 2)
            {
                // дуже невеликий maxLength — просто обрізаємо початок
                return text.Substring(0, Math.Min(text.Length, maxLength));
            }

            // розподіл порівну, з перевагою лівому фрагменту
            int leftLen = (available + 1) / 2;
            int rightLen = available / 2;

            string left = text.Substring(0, leftLen);
            string right = text.Substring(text.Length - rightLen);

            return left + "..." + right;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException("MiddleTextTrimConverter does not support ConvertBack");
        }
    }
}
