/*
 * Holds a decimal value with a free-form unit string and does arithmetic by rewriting those unit
 * strings. The string constructor pulls out a number and a unit, then normalizes listed word forms
 * of the unit. ParseArray uses it to turn a text of quantities, with optional divisions and an
 * optional bracketed group over a unit, into an array. CalcDawkaCałkowitaLeku multiplies one entry
 * by a count and by a matching entry, so the denominator unit cancels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Evdanex.AppStudio.Extensions.Physics {
    public class PhysicalNumber {
        public decimal Value { get; set; }
        public string Unit { get; set; }

        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Turning commas into dots lets decimal-comma text parse with the invariant culture that
        /// the string constructor uses.
        /// </summary>
        public static string RepairMocLeku(string s) =>
            s.Replace("mlAutostrzykawka", "ml Autostrzykawka")
            .Replace(",", ".");

        private static string NormalizeUnit(string u) {

            if (string.IsNullOrWhiteSpace(u)) {
                return null;
            }
            // Each run of letters is swapped in place for the first spelling of its group, so
            // "dawki/ml" becomes "dawka/ml".
            for (var m = Regex.Match(u, @"\p{L}+", RegexOptions.IgnoreCase); m.Success; m = m.NextMatch()) {
                var w = NormalizeSimpleUnit(m.Value);
                if (w != m.Value) {
                    u = u.Remove(m.Index, m.Length);
                    u = u.Insert(m.Index, w);
                }
            }

            return u;
        }

        private static string[][] JednostkiZnormalizowane = new[] {
                new[] {"dawka", "dawek", "dawkę", "dawki"},
                new[] {"autostrzykawka", "autostrzykawki", "autostrzykawek"}
            };

        private static string NormalizeSimpleUnit(string u) {
            if (string.IsNullOrWhiteSpace(u)) {
                return null;
            }
            // The lookup is exact and case-sensitive, and a word found in no group comes back
            // unchanged.
            foreach (var st in JednostkiZnormalizowane) {
                if (st.Contains(u)) {
                    return st[0];
                }
            }

            return u;
        }
        public PhysicalNumber(decimal value, string unit = null) {
            this.Value = value;
            this.Unit = unit;
        }
        public PhysicalNumber(string valueAndUnit) {
            // A missing value counts as 1, so "mg" gives 1 mg, and an empty unit becomes null.
            var m = Regex.Match(valueAndUnit.Trim(), @"(?<value>[0-9.]+)?\s*(?<unit>(\p{L})+%?(/\p{L}+%?)?)?");
            if (m.Success) {
                string num = m.Groups["value"].Value;
                if (string.IsNullOrEmpty(num)) {
                    num = "1";
                }
                Value = decimal.Parse(num, CultureInfo.InvariantCulture);
                Unit = NormalizeUnit(m.Groups["unit"].Value);
            } else {
                throw new InvalidOperationException("Invalid number: '" + valueAndUnit + "'");
            }
        }
        public override string ToString() {
            return this.Value.ToString(NumberFormatInfo.InvariantInfo) + this.Unit;
        }
        public string ToString(string valueUnitSeparator) =>
            Value.ToString(NumberFormatInfo.InvariantInfo) + valueUnitSeparator + Unit;

        public static PhysicalNumber operator +(PhysicalNumber a, PhysicalNumber b) {
            if (a.Unit != b.Unit)
                throw new InvalidOperationException($"Invalid unit: '{a}' + '{b}'");
            return new PhysicalNumber(a.Value + b.Value, a.Unit);
        }

        public static PhysicalNumber operator -(PhysicalNumber a, PhysicalNumber b) {
            if (a.Unit != b.Unit)
                throw new InvalidOperationException($"Invalid unit: '{a}' - '{b}'");
            return new PhysicalNumber(a.Value - b.Value, a.Unit);
        }

        public static PhysicalNumber operator /(PhysicalNumber a, PhysicalNumber b) {
            if (b.Value == 0)
                throw new DivideByZeroException();

            string unit;
            // Equal units cancel to null (10mg / 2mg = 5), and a unitless divisor keeps the left
            // unit. Anything else is joined as "left/right", so a unitless 1 over 2ml gives 0.5
            // with unit "/ml".
            if (a.Unit == b.Unit)
                unit = null;
            else if (string.IsNullOrEmpty(b.Unit))
                unit = a.Unit;
            else
                unit = $"{a.Unit}/{b.Unit}";

            return new PhysicalNumber(a.Value / b.Value, unit);
        }

        public static PhysicalNumber operator *(PhysicalNumber a, PhysicalNumber b) {

            string unit;
            if (a.Unit != null && b.Unit != null) {
                string l, m;
                // The operand whose unit has a slash is taken as l. If l ends in "/" plus the
                // other unit, that denominator is cut off, so 2.5 mg/ml * 4 ml = 10 mg; otherwise
                // the units are joined with "*".
                if (a.Unit.Contains('/')) {
                    l = a.Unit;
                    m = b.Unit;
                } else {
                    l = b.Unit;
                    m = a.Unit;
                }
                if (l.EndsWith($"/{m}"))
                    unit = l.Substring(0, l.Length - 1 - m.Length);
                else
                    unit = $"{m}*{l}";
            } else {
                unit = a.Unit ?? b.Unit;
            }
            return new PhysicalNumber(a.Value * b.Value, unit);
        }

        public static PhysicalNumber[] ParseArray(string s) {

            s = s.Trim();
            // For an input like "(5mg 10mg)/dawka", the bracketed text goes to t and x becomes 1
            // dawka, so each entry ends up in mg/dawka. Otherwise x is a unitless 1.
            var l = Regex.Match(s, @"^[(](?<licznik>[^)]+)[)]/(?<mianownik>\p{L}+)$");
            string t;
            PhysicalNumber x;
            if (l.Success) {
                t = l.Groups["licznik"].Value;
                x = new PhysicalNumber(l.Groups["mianownik"].Value);
            } else {
                t = s;
                x = new PhysicalNumber(1);
            }
            var stack = new Stack<PhysicalNumber>();
            var potegi = new Stack<int>();
            // Each match is a number and a unit, optionally followed by "/unit". A leading "/"
            // folds the match into the previous entry: equal units add and raise that entry's
            // count, while other units divide, so "5mg/2ml" gives one entry of 2.5 mg/ml.
            for (var m = Regex.Match(t, @"(?<operator>/)?\s*(?<liczba>[0-9.]+\s*\p{L}+(/\p{L}+)?)"); m.Success; m = m.NextMatch()) {
                var n = new PhysicalNumber(m.Groups["liczba"].Value);
                int potencja = 1;
                if (m.Groups["operator"]?.Value == "/") {
                    var prev = stack.Pop();
                    potencja = potegi.Pop();
                    if (prev.Unit == n.Unit) {
                        n += prev;
                        potencja++;
                    } else {
                        n = prev / n;
                    }
                }
                stack.Push(n);
                potegi.Push(potencja);
            }
            // Stacks enumerate newest first, so reversing both restores input order and keeps a
            // and p aligned.
            var a = stack.Reverse().ToArray();
            var p = potegi.Reverse().ToArray();
            for (int i = 0; i < a.Length; i++) {
                // Each entry is divided by its own count, so "10mg/10mg" gives 20 mg / 2 = 10
                // mg.
                a[i] /= new PhysicalNumber(x.Value * p[i], x.Unit);
            }
            return a;
        }

        public static PhysicalNumber CalcDawkaCałkowitaLeku(string moc, string jednostkaWielkości, int wielkość, int index = 0) {

            var ctx = $"moc: '{moc}', jednostkaWielkości: '{jednostkaWielkości}', wielkość: '{wielkość}', index: '{index}'";

            var moce = ParseArray(moc);
            if (index < 0 || moce.Length <= index) {
                throw new IndexOutOfRangeException($"{index} is out of range 0..{moce.Length - 1}");
            }
            var M = moce[index];

            var w = new PhysicalNumber(wielkość);

            var jednostki = ParseArray(jednostkaWielkości);

            PhysicalNumber j = null;
            // The first entry whose unit equals the denominator of M's unit is chosen; for
            // example, M in mg/ml picks an entry in ml.
            foreach (var jednostka in jednostki) {
                if (M.Unit.EndsWith("/" + jednostka.Unit)) {
                    j = jednostka;
                    break;
                }
            }
            // A unit with no slash needs nothing cancelled, so j is a unitless 1. A "dawka"
            // denominator that is absent from the list is cancelled by 1 dawka.
            if (j == null) {
                if (!M.Unit.Contains('/')) {
                    j = new PhysicalNumber(1);
                } else if (M.Unit.EndsWith("/dawka")) {
                    j = new PhysicalNumber(1, "dawka");
                }
            }

            if (j == null)
                throw new InvalidOperationException("Nie znaleziono jednostki: " + ctx);

            // With moc "2.5mg/ml", jednostkaWielkości "4ml" and wielkość 10, the steps are 2.5
            // mg/ml * 10 = 25 mg/ml, then * 4 ml = 100 mg. A unit that still holds "/" is logged,
            // but the value is returned anyway.
            var dawka = M*w*j;
            if (dawka.Unit.Contains('/'))
                Log.Error($"Zła jednostka '{dawka}' dla {ctx}");
            return dawka;
        }
    }
}
