// Stand-in for the Revit host API (Autodesk.Revit.DB): element collector, filters, filter rules, units.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    /// <summary>Collects a document's elements; each filter narrows the collector itself and returns it.</summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document m_doc;
        private readonly List<Func<Element, bool>> m_filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document)
        {
            if (document == null) throw new ArgumentNullException("document");
            m_doc = document;
        }

        public FilteredElementCollector OfClass(Type type) { m_filters.Add(e => type.IsInstanceOfType(e)); return this; }
        public FilteredElementCollector OfCategoryId(ElementId categoryId) { m_filters.Add(e => e.Category != null && e.Category.Id == categoryId); return this; }
        public FilteredElementCollector WherePasses(ElementFilter filter) { m_filters.Add(filter.Passes); return this; }

        /// <summary>
        /// Every call re-runs all recorded filters over the document's current elements, and with
        /// no filter it returns every element, whereas Revit's collector throws when elements are
        /// requested before any filter is applied.
        /// </summary>
        private List<Element> Evaluate() { return m_doc.AllElements().Where(e => m_filters.All(f => f(e))).ToList(); }

        public IList<Element> ToElements() { return Evaluate(); }
        public ICollection<ElementId> ToElementIds() { return Evaluate().Select(e => e.Id).ToList(); }
        public Element FirstElement() { return Evaluate().FirstOrDefault(); }
        public FilteredElementIterator GetElementIterator() { return new FilteredElementIterator(Evaluate); }

        public IEnumerator<Element> GetEnumerator() { return Evaluate().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class FilteredElementIterator : IEnumerator<Element>
    {
        private readonly Func<List<Element>> m_source;
        private List<Element> m_items;
        private int m_index = -1;

        internal FilteredElementIterator(Func<List<Element>> source) { m_source = source; m_items = source(); }

        public Element Current { get { return m_index >= 0 && m_index < m_items.Count ? m_items[m_index] : null; } }
        object IEnumerator.Current { get { return Current; } }
        public bool MoveNext() { m_index++; return m_index < m_items.Count; }
        public void Reset() { m_items = m_source(); m_index = -1; }
        public void Dispose() { }
    }

    public abstract class ElementFilter
    {
        internal ElementFilter() { }
        internal abstract bool Passes(Element element);
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type m_type;
        public ElementClassFilter(Type type) { m_type = type; }
        internal override bool Passes(Element element) { return m_type.IsInstanceOfType(element); }
    }

    public class ElementParameterFilter : ElementFilter
    {
        private readonly FilterRule m_rule;
        public ElementParameterFilter(FilterRule rule) { m_rule = rule; }
        internal override bool Passes(Element element) { return m_rule.Matches(element); }
    }

    public abstract class FilterRule
    {
        internal FilterRule() { }
        internal abstract bool Matches(Element element);
    }

    public abstract class FilterableValueProvider
    {
        internal FilterableValueProvider() { }
        internal abstract Parameter GetParameter(Element element);
    }

    /// <summary>Reads a parameter by id: a built-in parameter, or a shared parameter by its element's id.</summary>
    public class ParameterValueProvider : FilterableValueProvider
    {
        private readonly ElementId m_parameterId;
        public ParameterValueProvider(ElementId parameter) { m_parameterId = parameter; }

        internal override Parameter GetParameter(Element element)
        {
            if (m_parameterId.IntegerValue < 0)
                return element.get_Parameter((BuiltInParameter)m_parameterId.IntegerValue);
            var spe = element.Document.GetElement(m_parameterId) as SharedParameterElement;
            return spe == null ? null : element.get_Parameter(spe.GuidValue);
        }
    }

    public abstract class FilterStringRuleEvaluator
    {
        internal FilterStringRuleEvaluator() { }
        internal abstract bool Evaluate(string value, string rule, StringComparison comparison);
    }

    public class FilterStringEquals : FilterStringRuleEvaluator
    {
        public FilterStringEquals() { }
        internal override bool Evaluate(string value, string rule, StringComparison c) { return string.Equals(value, rule, c); }
    }

    public class FilterStringBeginsWith : FilterStringRuleEvaluator
    {
        public FilterStringBeginsWith() { }
        internal override bool Evaluate(string value, string rule, StringComparison c) { return value.StartsWith(rule, c); }
    }

    public class FilterStringRule : FilterRule
    {
        private readonly FilterableValueProvider m_provider;
        private readonly FilterStringRuleEvaluator m_evaluator;
        private readonly string m_value;
        private readonly bool m_caseSensitive;

        public FilterStringRule(FilterableValueProvider valueProvider, FilterStringRuleEvaluator evaluator, string ruleString, bool caseSensitive)
        {
            m_provider = valueProvider; m_evaluator = evaluator; m_value = ruleString ?? string.Empty; m_caseSensitive = caseSensitive;
        }

        internal override bool Matches(Element element)
        {
            Parameter p = m_provider.GetParameter(element);
            if (p == null || p.StorageType != StorageType.String) return false;
            string v = p.AsString() ?? string.Empty;
            return m_evaluator.Evaluate(v, m_value, m_caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
        }
    }

    internal class FilterIntegerEqualsRule : FilterRule
    {
        private readonly ParameterValueProvider m_provider;
        private readonly int m_value;
        internal FilterIntegerEqualsRule(ElementId parameter, int value) { m_provider = new ParameterValueProvider(parameter); m_value = value; }

        internal override bool Matches(Element element)
        {
            Parameter p = m_provider.GetParameter(element);
            if (p == null || !p.HasValue) return false;
            if (p.StorageType == StorageType.Integer) return p.AsInteger() == m_value;
            if (p.StorageType == StorageType.ElementId) return p.AsElementId().IntegerValue == m_value;
            return false;
        }
    }

    public static class ParameterFilterRuleFactory
    {
        public static FilterRule CreateEqualsRule(ElementId parameter, int value) { return new FilterIntegerEqualsRule(parameter, value); }
    }

    // ---------------- units ----------------

    public enum UnitType { UT_Length, UT_PipeSize }

    /// <summary>A document's display units: inches for pipe sizes, feet for lengths.</summary>
    public class Units
    {
        internal Units() { }
    }

    /// <summary>Text to internal units (feet) and back.</summary>
    public static class UnitFormatUtils
    {
        private const double MmPerFoot = 304.8;

        private static readonly Regex s_number = new Regex(@"^(?<whole>\d+(\.\d*)?|\.\d+)?(\s*[- ]\s*)?((?<num>\d+)\s*/\s*(?<den>\d+))?$");

        /// <summary>
        /// The units argument is only checked for null and otherwise ignored, whereas Revit parses
        /// by the document's unit settings. A number without a suffix is read as inches for pipe
        /// sizes and as feet otherwise. For example, 1 1/2 with UT_PipeSize gives 1.5 / 12 = 0.125
        /// feet, and 38 mm gives 38 / 304.8 ≈ 0.1247 feet.
        /// </summary>
        public static bool TryParse(Units units, UnitType unitType, string stringToParse, out double value)
        {
            value = 0;
            if (units == null || stringToParse == null) return false;
            string s = stringToParse.Trim().Replace("\u00A0", " ");
            if (s.Length == 0) return false;

            string[,] suffixes = {
                { "\"", "in" }, { "inches", "in" }, { "inch", "in" }, { "in", "in" },
                { "mm", "mm" }, { "cm", "cm" }, { "m", "m" }, { "feet", "ft" }, { "ft", "ft" } };
            string unit = null;
            for (int i = 0; i < suffixes.GetLength(0); i++)
            {
                if (s.EndsWith(suffixes[i, 0], StringComparison.OrdinalIgnoreCase))
                {
                    unit = suffixes[i, 1];
                    s = s.Substring(0, s.Length - suffixes[i, 0].Length).Trim();
                    break;
                }
            }
            if (unit == null)
                unit = unitType == UnitType.UT_PipeSize ? "in" : "ft";

            double n;
            if (!TryNumber(s, out n)) return false;
            switch (unit)
            {
                case "in": value = n / 12.0; break;
                case "mm": value = n / MmPerFoot; break;
                case "cm": value = n * 10.0 / MmPerFoot; break;
                case "m": value = n * 1000.0 / MmPerFoot; break;
                default: value = n; break;
            }
            return true;
        }

        // A decimal, a fraction, or a whole number and a fraction ("1 1/2", "1-1/2").
        private static bool TryNumber(string text, out double n)
        {
            n = 0;
            Match m = s_number.Match(text.Trim());
            if (!m.Success || (!m.Groups["whole"].Success && !m.Groups["num"].Success)) return false;
            if (m.Groups["whole"].Success)
                n = double.Parse(m.Groups["whole"].Value, CultureInfo.InvariantCulture);
            if (m.Groups["num"].Success)
            {
                double den = double.Parse(m.Groups["den"].Value, CultureInfo.InvariantCulture);
                if (den == 0) return false;
                n += double.Parse(m.Groups["num"].Value, CultureInfo.InvariantCulture) / den;
            }
            return true;
        }

        // Inches as a whole number and a reduced fraction, rounded to 1/256 (1/16 when not maxAccuracy).
        public static string Format(Units units, UnitType unitType, double value, bool maxAccuracy, bool forEditing)
        {
            // Ignores units, unitType and forEditing and always writes inches, whereas Revit
            // formats by the document's display settings. Example: 0.125 feet with maxAccuracy
            // false gives 0.125 × 12 × 16 = 24 ticks, whole 1 and 8/16, reduced to 1/2, so the
            // text is 1 1/2 followed by the inch mark.
            int denominator = maxAccuracy ? 256 : 16;
            long ticks = (long)Math.Round(value * 12.0 * denominator);
            long whole = ticks / denominator, num = ticks % denominator, den = denominator;
            while (num > 0 && num % 2 == 0) { num /= 2; den /= 2; }
            string s = num == 0 ? whole.ToString(CultureInfo.InvariantCulture)
                : (whole == 0 ? "" : whole + " ") + num + "/" + den;
            return s + "\"";
        }
    }
}
