using System.Globalization;

namespace Sollanex.Api.Modules.Assistant;

/// <summary>
/// A small arithmetic reader, for the assistant's own figures.
///
/// The assistant turns figures it was given in plain language into a number and
/// then writes that number into a document or an email. The risk is not a wrong
/// answer from a bug, it is a wrong answer from the model: a figure turned the
/// wrong way round, a percentage worked out by eye. So the arithmetic is done
/// here, by ordinary code, and the model is shown the result and only then
/// writes it down. The division between them is the whole point: the model only
/// moves figures around, this module adds and subtracts them.
///
/// It understands one expression at a time, in a single line:
///
///   figures           17450000       (written plain, without separators)
///   names             an earlier result, by the name it was given
///   operators         + - * / ^ and brackets, with ^ before * and /, and
///                     * and / before + and -
///   percentages       17% is 0.17
///   functions         sum avg min max abs round pct growth cagr
///
/// Percentages stay percentages. 5200 / 42000 is 0.12, never 12, and the
/// functions say what they mean: pct(5200, 42000) is 12, growth(2000, 2500) is
/// 25, cagr(2000, 3050, 5) is 8.8.
/// </summary>
public sealed class Calculator
{
    /// <summary>
    /// Remembered results, by name, whatever their case.
    /// </summary>
    readonly Dictionary<string, double> _results =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Works the expression out, and keeps the figure under <paramref name="name"/>, so the next
    /// expression can work from it. An empty name keeps nothing.
    /// </summary>
    public double Evaluate(string name, string expression)
    {
        // Each call gets a fresh parser over the shared results, so a failed expression leaves no
        // half-read state behind and stores no name.
        var parser = new Parser(expression, _results);

        var value = parser.Expression();

        // Without this check a valid prefix would be accepted and the rest silently dropped: "2 3"
        // would read as 2.
        parser.End();

        // Division by zero gives infinity or NaN rather than throwing, so this is where such a
        // result is refused, before it can be kept under a name.
        if (!double.IsFinite(value))
            throw new FormatException(
                "the result isn't a number (a division by zero, or a growth rate from nothing)");

        // Storing after the finiteness check means a remembered name always holds a finite number;
        // a repeated name overwrites the earlier figure.
        if (name.Length > 0) _results[name] = value;

        return value;
    }

    /// <summary>
    /// Fifty million four is 50000004, not 50,000,004 and not 50000003.9999999.
    /// Ten decimal places is far more than money needs, and not enough that
    /// floating point rings past it.
    /// </summary>
    public static string Format(double value) =>
        Math.Round(value, 10).ToString("0.##########", CultureInfo.InvariantCulture);

    /// <summary>
    /// One expression, read left to right: additions over multiplications over
    /// powers over signs over functions, names, brackets and figures.
    /// A ref struct because the source is a span, and the spans borrow it.
    /// </summary>
    ref struct Parser
    {
        Dictionary<string, double> _results;
        readonly ReadOnlySpan<char> _text;
        int _at;

        public Parser(string text, Dictionary<string, double> results)
        {
            _results = results;
            _at = 0;
            _text = text.AsSpan();
        }

        void Skip()
        {
            while (_at < _text.Length && char.IsWhiteSpace(_text[_at]))
                _at++;
        }

        /// <summary>
        /// Skips whitespace first, so every token may have spaces before it; on a mismatch the
        /// position stays on the unmatched character.
        /// </summary>
        bool Take(char c)
        {
            Skip();

            if (_at >= _text.Length || _text[_at] != c) return false;

            _at++;
            return true;
        }

        public void End()
        {
            Skip();

            // A comma left over most likely comes from a thousands separator, since figures stop
            // at the first comma: "1,234" reads 1 and then halts here.
            if (_at < _text.Length)
                throw new FormatException(_text[_at] == ','
                    ? "a number has a comma in it: write figures plain, 1234567 not 1,234,567"
                    : $"unexpected “{_text[_at]}” at position {_at + 1}");
        }

        public double Expression()
        {
            var value = Term();

            while (true)
            {
                // Left to right, so 10 - 3 - 2 is 5, not 9. The minus sign and the en dash count
                // as minus too, as text pasted from documents often carries them.
                if (Take('+'))
                    value += Term();
                else if (Take('-') || Take('−') || Take('–'))
                    value -= Term();
                else
                    return value;
            }
        }

        double Term()
        {
            var value = Power();

            while (true)
            {
                // Division by zero is not caught here; it surfaces as infinity or NaN and is
                // refused in Evaluate.
                if (Take('*') || Take('×'))
                    value *= Power();
                else if (Take('/') || Take('÷'))
                    value /= Power();
                else
                    return value;
            }
        }

        double Power()
        {
            var value = Unary();

            // Recurses on the right, so ^ groups to the right: 2^3^2 is 2^9 = 512, not 64. Unary
            // binds tighter than ^, so -2^2 is 4, not -4.
            return Take('^') ? Math.Pow(value, Power()) : value;
        }

        double Unary()
        {
            // The en dash is a minus only between terms, not as a leading sign, so "–5" fails as
            // an unexpected character.
            if (Take('-') || Take('−')) return -Unary();
            if (Take('+')) return Unary();

            return Primary();
        }

        double Primary()
        {
            Skip();

            if (Take('('))
            {
                var inner = Expression();

                if (!Take(')'))
                    throw new FormatException($"a bracket isn't closed at position {_at + 1}");

                return inner;
            }

            var start = _at;

            // The run takes digits and dots only, so "1.2.3" gets through the scan and is refused
            // by TryParse, and exponent forms such as 1e5 are never read as one figure.
            if (_at < _text.Length && (char.IsDigit(_text[_at]) || _text[_at] == '.'))
            {
                while (_at < _text.Length && (char.IsDigit(_text[_at]) || _text[_at] == '.'))
                    _at++;

                var figure = _text[start.._at].ToString();

                if (!double.TryParse(figure, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                    throw new FormatException("“" + figure + "” isn't a number");

                // The percent sign applies only straight after a figure: 17% is 0.17, but (17)% is
                // an error.
                if (Take('%')) number /= 100;

                return number;
            }

            // A name may hold digits after its first letter, because a leading digit was already
            // taken as a figure above.
            while (_at < _text.Length && (char.IsLetterOrDigit(_text[_at]) || _text[_at] == '_'))
                _at++;

            var name = _text[start.._at].ToString();

            if (name.Length == 0)
                throw new FormatException(_at < _text.Length
                    ? $"unexpected “{_text[_at]}” at position {_at + 1}"
                    : "the expression ends too soon");

            // A name without a following bracket is a remembered result; with one it is a function
            // call.
            if (!Take('('))
            {
                if (!_results.TryGetValue(name, out var known))
                    throw new FormatException(
                        "“" + name + "” hasn't been worked out: name an earlier result, or give the figure");

                return known;
            }

            var values = new List<double>();

            // An empty pair of brackets gives an empty list, so sum() is 0 while avg(), min() and
            // max() raise an error.
            if (!Take(')'))
            {
                // A semicolon separates arguments as well as a comma, for locales where the comma
                // is the decimal mark.
                do values.Add(Expression());
                while (Take(',') || Take(';'));

                if (!Take(')'))
                    throw new FormatException($"{name}( isn't closed at position {_at + 1}");
            }

            return Call(name.ToLowerInvariant(), values);
        }

        static double Call(string name, List<double> values)
        {
            void Need(int count)
            {
                if (values.Count != count)
                    throw new FormatException(
                        $"{name} takes {count} value{(count == 1 ? "" : "s")}, not {values.Count}");
            }

            switch (name)
            {
                case "sum":
                    return values.Sum();
                case "avg":
                    if (values.Count <= 0) throw new FormatException("avg of nothing");
                    return values.Average();
                case "min":
                    if (values.Count <= 0) throw new FormatException("min of nothing");
                    return values.Min();
                case "max":
                    if (values.Count <= 0) throw new FormatException("max of nothing");
                    return values.Max();
                case "abs":
                    Need(1);
                    return Math.Abs(values[0]);
                case "round":
                    if (values.Count == 1)
                        return Math.Round(values[0], MidpointRounding.AwayFromZero);
                    Need(2);
                    // Places are clamped to 0 to 10, the most Format shows, and a
                    // fraction is cut by the cast: round(2.345, 2.9) rounds to 2 places, giving
                    // 2.35.
                    return Math.Round(values[0], (int)Math.Clamp(values[1], 0, 10), MidpointRounding.AwayFromZero);
                case "pct":
                    Need(2);
                    return values[0] / values[1] * 100;
                case "growth":
                    Need(2);
                    // From zero this gives infinity or NaN, which Evaluate refuses: growth(2000,
                    // 2500) = 500 / 2000 * 100 = 25.
                    return (values[1] - values[0]) / values[0] * 100;
                case "cagr":
                    Need(3);
                    // Written as !(x > 0) so NaN fails the test too; the NaN returned is then
                    // refused in Evaluate. cagr(2000, 3050, 5) = (1.525^0.2 - 1) * 100, about 8.8.
                    if (!(values[0] > 0) || !(values[1] > 0) || !(values[2] > 0))
                        return double.NaN;
                    return (Math.Pow(values[1] / values[0], 1 / values[2]) - 1) * 100;
                default:
                    throw new FormatException(
                        "there is no function “" + name + "”: use sum, avg, min, max, abs, round, pct, growth or cagr");
            }
        }

        /// <summary>One parsed thing: its figures and, when it is a function, its name.</summary>
        internal struct Parsed
        {
            public List<double> Values;
            public string Name;
        }
    }
}
