/*
 * Spells numbers and currency amounts as words in Polish, English or Russian. TextGenerator.Create
 * picks the language subclass. The base class holds the shared algorithms, and each subclass
 * supplies word tables, the choice of grammatical form, and the zero, minus and decimal-point
 * words through the protected fields. Numbers are built right to left: each three-digit group,
 * lowest first, has its scale word and then its own words prepended to a StringBuilder, so the
 * text comes out in reading order. Currency text spells the whole part the same way and writes the
 * hundredths either as words or as a two-digit NN/100 form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Evdanex.AppStudio.Runtime
{
    public partial class ReportFactory
    {
        abstract class TextGenerator
        {
            /// <summary>
            /// These hold the words for zero, the minus sign and the decimal point. Each subclass
            /// constructor sets them, and NumberToText and CurrencyToText read them.
            /// </summary>
            protected string zero = "";
            protected string negative = "";
            protected string dot = "";

            /// <summary>
            /// Any code other than pl, en or ru, null included, falls back to the English
            /// generator. Each call returns a new instance.
            /// </summary>
            public static TextGenerator Create(string language)
            {
                switch (language)
                {
                    case "pl": return new TextGenerator_PL();
                    case "en": return new TextGenerator_EN();
                    case "ru": return new TextGenerator_RU();
                    default: return new TextGenerator_EN();
                };
            }

            /// <summary>
            /// Prepends text, adding one separating space only when the builder already holds
            /// words. Empty text is skipped, so callers can pass the empty index-0 entries of the
            /// word tables without leaving double spaces.
            /// </summary>
            protected static void InsertToStart(StringBuilder sb, string text)
            {
                if (text.Length > 0)
                {
                    if (sb.Length > 0) sb.Insert(0, " ");
                    sb.Insert(0, text);
                }
            }

            /// <summary>
            /// Returns the unit name, or the sub-unit name when isFraction is set, in the form that
            /// fits value. It returns an empty string when currencyId is not in the subclass's
            /// table.
            /// </summary>
            public abstract string CurrencyIdToText(long value, string currencyId, bool isFraction);

            /// <summary>
            /// Splits value into a whole part and hundredths, both truncated toward zero. Example:
            /// 12.34m gives whole 12 and fraction 34, so with the default flags the English result
            /// is "twelve USD 34/100". Digits past the hundredths are dropped, so 12.345m gives the
            /// same result.
            /// </summary>
            public string CurrencyToText(decimal value, string currencyId, bool fractionInText = false, bool currencyInText = false)
            {
                int parts = 100;
                long whole = (long)value;
                long fraction = (long)(parts * value) % parts;
                // The sign normally travels with the whole part through NumberToText. When the
                // whole part is zero it would be lost: -0.50m gives whole 0 and fraction -50, so
                // the minus word is written here, giving "minus zero USD 50/100".
                bool negativeFraction = whole == 0 && fraction < 0;
                if (fraction < 0)
                {
                    fraction = -fraction;
                }

                string txtCurrency = null;
                if (currencyInText)
                {
                    // The unit's form is chosen by the whole amount; for example, 2 selects a
                    // plural form.
                    txtCurrency = CurrencyIdToText(whole, currencyId, false);
                }
                // An unknown currency id yields an empty word, so the id itself is printed.
                // currencyInText is also cleared, which stops the sub-unit word from being looked
                // up below.
                if (string.IsNullOrEmpty(txtCurrency))
                {
                    txtCurrency = currencyId;
                    currencyInText = false;
                }

                StringBuilder result = new StringBuilder();
                if (negativeFraction) result.Append(negative).Append(" ");
                result.Append(NumberToText(whole)).Append(" ").Append(txtCurrency);
                result.Append(" ");
                if (fractionInText)
                {
                    result.Append(NumberToText(fraction));
                    if (currencyInText)
                    {
                        result.Append(" ").Append(CurrencyIdToText(fraction, currencyId, true));
                    }
                }
                else
                {
                    // Pads the hundredths to two digits, so 5 becomes "05/100".
                    result.Append(string.Format("{0:00}", fraction)).Append("/").Append(parts);
                }
                return result.ToString();
            }

            /// <summary>
            /// Zero returns the zero word at once, because the group loop below would produce
            /// nothing for it.
            /// </summary>
            public string NumberToText(long value)
            {
                if (value == 0)
                    return zero;

                bool isNegative = value < 0;

                if (isNegative)
                    value = -value;

                StringBuilder result = new StringBuilder();
                // Each pass handles the lowest three digits, with i as the group index (0 units, 1
                // thousands, 2 millions). Example in English for 2005: pass 0 gives "five", and
                // pass 1 prepends "thousand" and then "two", giving "two thousand five". An
                // all-zero group adds no words and no scale word.
                for (int i = 0; value > 0; value /= 1000, i++)
                {
                    InsertToStartValueTo999WithFactor(result, value, i);
                }

                // The minus word is prepended last, so it ends up in front of every group.
                if (isNegative)
                    InsertToStart(result, negative);

                return result.ToString();
            }

            /// <summary>
            /// Spells the whole part with the long overload, then the decimal word and the
            /// fractional digits. Leading zeros of the fraction are spoken one by one as the zero
            /// word, and the remaining digits as one number, so 3.05m becomes "three dot zero five"
            /// in English.
            /// </summary>
            public string NumberToText(decimal value)
            {
                StringBuilder sb = new StringBuilder();
                decimal difference = value - (long)value;
                if (difference < 0) difference = -difference;
                // The invariant "G" string of the fractional part starts with "0.", which
                // Substring(2) removes to leave just the digits; 0.05 becomes "05". A zero
                // difference gives an empty string, so no fraction is spoken.
                string sDifference = difference == 0 ? "" : difference.ToString("G", CultureInfo.InvariantCulture).Substring(2);
                // Trailing zeros kept by the decimal's scale are removed first, so 1.50m reads as
                // "one dot five". nZeroes then counts the leading zeros that the loop strips.
                int nZeroes = 0;
                while (sDifference.EndsWith("0")) sDifference = sDifference.Substring(0, sDifference.Length - 1);
                while (sDifference.Length > 0 && sDifference[0] == '0')
                {
                    sDifference = sDifference.Substring(1);
                    nZeroes++;
                }
                // Between -1 and 0 the long part is zero and carries no sign, so the minus word is
                // written here; -0.5m reads "minus zero dot five".
                if ((long)value == 0 && value < 0 && sDifference.Length > 0) sb.Append(negative).Append(' ');
                sb.Append(NumberToText((long)value));

                if (sDifference.Length > 0)
                {
                    sb.Append(' ').Append(dot).Append(' ');
                    while (nZeroes > 0)
                    {
                        sb.Append(NumberToText(0)).Append(' ');
                        nZeroes--;
                    }
                    sb.Append(NumberToText(long.Parse(sDifference)));
                }
                return sb.ToString();
            }

            /// <summary>
            /// value may hold more than three digits, and % 1000 keeps only the current group. The
            /// scale word is prepended before the group's own words because both steps prepend,
            /// which leaves the digits in front of the scale word.
            /// </summary>
            private void InsertToStartValueTo999WithFactor(StringBuilder sb, long value, int factor = 0)
            {
                value = value % 1000;
                InsertToStartFactor(sb, value, factor);
                InsertToStartValueTo999(sb, value);
            }

            /// <summary>
            /// Prepends the scale word for group factor. Subclasses add nothing for group 0 or for
            /// a zero group.
            /// </summary>
            protected abstract void InsertToStartFactor(StringBuilder sb, long value, int factor);

            /// <summary>
            /// Prepends the words for a value from 0 to 999.
            /// </summary>
            protected abstract void InsertToStartValueTo999(StringBuilder sb, long value);

        }
    }
}


namespace Evdanex.AppStudio.Runtime
{
    public partial class ReportFactory
    {
        class TextGenerator_PL : TextGenerator
        {
            /// <summary>
            /// Each currency maps to three forms chosen by DeklinacjaIndex. WalutyFraction holds
            /// the sub-unit names in the same layout.
            /// </summary>
            private static Dictionary<string, String[]> Waluty = new Dictionary<string, String[]>
            {
                { "PLN", new String[] { "złoty", "złote", "złotych" } },
                { "RUB", new String[] { "rubel", "ruble", "rubli" } },
                { "USD", new String[] { "dolar", "dolary", "dolarów" } },
                { "EUR", new String[] { "euro", "euro", "euro" } }
            };

            private static Dictionary<string, String[]> WalutyFraction = new Dictionary<string, String[]>
            {
                { "PLN", new String[] { "grosz", "grosze", "groszy" } },
                { "RUB", new String[] { "kopiejka", "kopiejki", "kopiejek" } },
                { "USD", new String[] { "cent", "centy", "centów" } },
                { "EUR", new String[] { "cent", "centy", "centów" } }
            };

            private static String[] ones = { "", "jeden", "dwa", "trzy", "cztery", "pięć", "sześć", "siedem", "osiem", "dziewięć",
                    "dziesięć", "jedenaście", "dwanaście", "trzynaście", "czternaście", "piętnaście", "szesnaście", "siedemnaście", "osiemnaście", "dziewiętnaście" };
            private static String[] tens = { "", "dziesięć", "dwadzieścia", "trzydzieści", "czterdzieści", "pięćdziesiąt", "sześćdziesiąt", "siedemdziesiąt", "osiemdziesiąt", "dziewięćdziesiąt" };
            private static String[] hundreds = { "", "sto", "dwieście", "trzysta", "czterysta", "pięćset", "sześćset", "siedemset", "osiemset", "dziewięćset" };
            /// <summary>
            /// Holds one row for each scale above the units group (thousand, million, billion),
            /// each with the same three forms as the currency tables.
            /// </summary>
            private static String[,] factors = { { "tysiąc", "tysiące", "tysięcy" }, { "milion", "miliony", "milionów" }, { "miliard", "miliardy", "miliardów" } };

            public TextGenerator_PL()
            {
                zero = "zero";
                negative = "minus";
                dot = "przecinek";
            }

            public override string CurrencyIdToText(long value, string currencyId, bool isFraction)
            {
                String[] waluta;
                if (isFraction)
                {
                    WalutyFraction.TryGetValue(currencyId, out waluta);
                }
                else
                {
                    Waluty.TryGetValue(currencyId, out waluta);
                }
                if (waluta == null) return "";
                return waluta[DeklinacjaIndex(value)];
            }

            /// <summary>
            /// Values below 20 come straight from ones. Otherwise the units and then the tens are
            /// prepended, and the hundreds word goes in front. Example: 345 gives "trzysta
            /// czterdzieści pięć". Empty index-0 entries are dropped by InsertToStart.
            /// </summary>
            protected override void InsertToStartValueTo999(StringBuilder sb, long value)
            {
                long a = value % 100;
                if (a < 20)
                {
                    InsertToStart(sb, ones[a]);
                }
                else
                {
                    InsertToStart(sb, ones[a % 10]);
                    InsertToStart(sb, tens[a / 10]);
                }
                InsertToStart(sb, hundreds[value / 100]);
            }

            /// <summary>
            /// The form follows the group's own value. Example: 1000 reaches group 1 with value 1,
            /// which chooses "tysiąc", and InsertToStartValueTo999 then prepends "jeden", giving
            /// "jeden tysiąc".
            /// </summary>
            protected override void InsertToStartFactor(StringBuilder sb, long value, int factor)
            {
                if (value != 0 && factor > 0)
                {
                    InsertToStart(sb, factors[factor - 1, DeklinacjaIndex(value)]);
                }
            }

            /// <summary>
            /// Only an exact 1 takes index 0. Last two digits from 10 to 19 take index 2. Otherwise
            /// a last digit of 2 to 4 takes index 1, and everything else, zero and 21 included,
            /// takes index 2. Examples: 22 gives 1, 12 gives 2, 25 gives 2. The sign is ignored.
            /// </summary>
            private static int DeklinacjaIndex(long value)
            {
                if (value < 0) value = -value;
                if (value == 1) return 0;
                long a = value % 100;
                if (a >= 10 && a < 20)
                {
                    return 2;
                }
                long b = value % 10;
                if (b >= 2 && b <= 4)
                {
                    return 1;
                }
                return 2;
            }
        }
    }
}


namespace Evdanex.AppStudio.Runtime
{
    public partial class ReportFactory
    {
        class TextGenerator_EN : TextGenerator
        {
            /// <summary>
            /// Holds two forms per currency: index 0 for exactly one and index 1 for every other
            /// amount.
            /// </summary>
            private static Dictionary<string, String[]> Waluty = new Dictionary<string, String[]>
            {
                { "PLN", new String[] { "zloty", "zlotys" } },
                { "RUB", new String[] { "ruble", "rubles" } },
                { "USD", new String[] { "dollar", "dollar" } },
                { "EUR", new String[] { "euro", "euros" } }
            };

            private static Dictionary<string, String[]> WalutyFraction = new Dictionary<string, String[]>
            {
                { "PLN", new String[] { "grosz", "groszes" } },
                { "RUB", new String[] { "kopeck", "kopecks" } },
                { "USD", new String[] { "cent", "cents" } },
                { "EUR", new String[] { "cent", "cents" } }
            };

            private static String[] ones = { "", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven",
                "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };

            private static String[] tens = { "", "ten", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };

            /// <summary>
            /// factors[i - 1] names group i. The six entries reach quintillion, which covers every
            /// three-digit group a long can hold.
            /// </summary>
            private static String[] factors = { "thousand", "million", "billion", "trillion", "quadrillion", "quintillion" };

            public TextGenerator_EN()
            {
                zero = "zero";
                negative = "minus";
                dot = "dot";
            }

            public override string CurrencyIdToText(long value, string currencyId, bool isFraction)
            {
                String[] waluta;
                if (isFraction)
                {
                    WalutyFraction.TryGetValue(currencyId, out waluta);
                }
                else
                {
                    Waluty.TryGetValue(currencyId, out waluta);
                }
                if (waluta == null) return "";
                return waluta[DeklinacjaIndex(value)];
            }

            /// <summary>
            /// Handles the last two digits of value. Values below 20 take one word from ones;
            /// otherwise the units and then the tens are prepended, so 42 gives "forty two" with no
            /// hyphen.
            /// </summary>
            protected void InsertToStartValueTo99(StringBuilder sb, long value)
            {
                long n = value % 100;
                if (n < 20)
                {
                    InsertToStart(sb, ones[n]);
                    return;
                }
                InsertToStart(sb, ones[n % 10]);
                InsertToStart(sb, tens[n / 10]);
            }


            /// <summary>
            /// The hundreds digit is spelled with InsertToStartValueTo99 and followed by "hundred",
            /// so 305 gives "three hundred five" with no "and".
            /// </summary>
            protected override void InsertToStartValueTo999(StringBuilder sb, long value)
            {
                InsertToStartValueTo99(sb, value);
                long value100 = value / 100;
                if (value100 > 0)
                {
                    InsertToStart(sb, "hundred");
                    InsertToStartValueTo99(sb, value100);
                }
            }

            protected override void InsertToStartFactor(StringBuilder sb, long value, int factor)
            {
                if (value != 0 && factor > 0)
                {
                    InsertToStart(sb, factors[factor - 1]);
                }
            }

            /// <summary>
            /// Only 1 or -1 gives the singular form; every other value, zero included, gives the
            /// plural.
            /// </summary>
            private static int DeklinacjaIndex(long value)
            {
                if (value < 0) value = -value;
                if (value == 1) return 0;
                return 1;
            }
        }
    }
}


namespace Evdanex.AppStudio.Runtime
{
    public partial class ReportFactory
    {
        /// <summary>
        /// Uses the same three-form tables and group handling as the Polish generator, with Russian
        /// words.
        /// </summary>
        class TextGenerator_RU : TextGenerator
        {
            private static Dictionary<string, String[]> Waluty = new Dictionary<string, String[]>
            {
                { "PLN", new String[] { "золотой", "золота", "золотых" } },
                { "RUB", new String[] { "рубль", "рубля", "рублей" } },
                { "USD", new String[] { "доллар", "доллара", "долларов" } },
                { "EUR", new String[] { "евро", "евро", "евро" } }
            };

            private static Dictionary<string, String[]> WalutyFraction = new Dictionary<string, String[]>
            {
                { "PLN", new String[] { "грош", "гроша", "грошей" } },
                { "RUB", new String[] { "копейка", "копейки", "копеек" } },
                { "USD", new String[] { "цент", "цента", "центов" } },
                { "EUR", new String[] { "цент", "цента", "центов" } }
            };

            private static String[] ones = { "", "один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять",
                    "десять", "одиннадцать", "двенадцать", "тринадцать", "четырнадцать", "пятнадцать", "шестнадцать", "семнадцать", "восемнадцать", "девятнадцать" };
            private static String[] tens = { "", "десять", "двадцать", "тридцать", "сорок", "пятьдесят", "шестьдесят", "семьдесят", "восемьдесят", "девяносто" };
            private static String[] hundreds = { "", "сто", "двести", "триста", "четыреста", "пятьсот", "шестьсот", "семьсот", "восемьсот", "девятьсот" };
            private static String[,] factors = { { "тысяча", "тысячи", "тысяч" }, { "миллион", "миллиона", "миллионов" }, { "миллиард", "миллиарда", "миллиардов" } };

            public TextGenerator_RU()
            {
                zero = "ноль";
                negative = "минус";
                dot = "запятая";
            }

            public override string CurrencyIdToText(long value, string currencyId, bool isFraction)
            {
                String[] waluta;
                if (isFraction)
                {
                    WalutyFraction.TryGetValue(currencyId, out waluta);
                }
                else
                {
                    Waluty.TryGetValue(currencyId, out waluta);
                }
                if (waluta == null) return "";
                return waluta[DeklinacjaIndex(value)];
            }


            /// <summary>
            /// Example: 215 gives "двести пятнадцать", because 15 is below 20 and comes from ones
            /// as one word.
            /// </summary>
            protected override void InsertToStartValueTo999(StringBuilder sb, long value)
            {
                long a = value % 100;
                if (a < 20)
                {
                    InsertToStart(sb, ones[a]);
                }
                else
                {
                    InsertToStart(sb, ones[a % 10]);
                    InsertToStart(sb, tens[a / 10]);
                }
                InsertToStart(sb, hundreds[value / 100]);
            }

            protected override void InsertToStartFactor(StringBuilder sb, long value, int factor)
            {
                if (value != 0 && factor > 0)
                {
                    InsertToStart(sb, factors[factor - 1, DeklinacjaIndex(value)]);
                }
            }

            /// <summary>
            /// Applies the same rule as the Polish version. Exactly 1 gives 0, so 21 gives 2. Last
            /// two digits from 10 to 19 give 2, and a last digit of 2 to 4 gives 1.
            /// </summary>
            private static int DeklinacjaIndex(long value)
            {
                if (value < 0) value = -value;
                if (value == 1) return 0;
                long a = value % 100;
                if (a >= 10 && a < 20)
                {
                    return 2;
                }
                long b = value % 10;
                if (b >= 2 && b <= 4)
                {
                    return 1;
                }
                return 2;
            }
        }


    }
}
