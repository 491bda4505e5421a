/*
 * Xamarin.Forms behavior that keeps an Entry's text numeric by putting the previous text back
 * whenever an edit produces anything else.
 */
using System.Linq;
using Xamarin.Forms;
using System;

namespace Evdanex.AppStudio.Client.Designer
{
    /// <summary>
    /// Numeric validation behavior.
    /// </summary>
    public class NumericValidationBehavior : Behavior<Entry>
    {
        public bool AllowDecimalPoint { get; set; }

        private static readonly char DecimalPoint;

        static NumericValidationBehavior()
        {
            // Read from the culture in effect when the type is first used: formatting 0.1 as 0.0
            // gives e.g. "0.1" or "0,1", and index 1 is the separator.
            DecimalPoint = string.Format("{0:0.0}", 0.1)[1];
        }

        protected override void OnAttachedTo(Entry entry)
        {
            entry.TextChanged += OnEntryTextChanged;
            base.OnAttachedTo(entry);
        }

        protected override void OnDetachingFrom(Entry entry)
        {
            entry.TextChanged -= OnEntryTextChanged;
            base.OnDetachingFrom(entry);
        }

        private void OnEntryTextChanged(object sender, TextChangedEventArgs args)
        {
            var newval = args.NewTextValue;

            // Empty or whitespace-only text is always accepted.
            if (string.IsNullOrWhiteSpace(newval))
                return;

            string num = newval;

            // One leading minus is allowed; every remaining character must be a digit or the
            // decimal point.
            if (num.StartsWith("-"))
                num = num.Substring(1);

            var chars= num.ToCharArray();

            bool isValid = chars.All(x => x == DecimalPoint || Char.IsDigit(x));
            if (isValid)
            {
                var ttl = chars.Count(x => x == DecimalPoint);

                // At most one decimal point, and only when AllowDecimalPoint is set: with it -12.5
                // passes, while 1.2.3 is reverted.
                isValid = ttl == 0 ||
                          (AllowDecimalPoint && ttl == 1);
            }

            ((Entry)sender).Text = isValid ? newval : args.OldTextValue;
        }
    }
}
