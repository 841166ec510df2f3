/*
 * Checks a bound value as a timeline name by its string length.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            ValidationResult result = new ValidationResult(true, null);
            // Null becomes empty, so ToString below cannot throw and the value fails the check.
            if (value == null)
            {
                value = string.Empty;
            }
            // "abc" (length 3) fails; "abcd" (length 4) passes.
            if (value.ToString().Length <= 3)
            {
                result = new ValidationResult(false, "Enter a valid timeline name (containing at least 3 characters)");
            }
            return result;
        }
    }
}
