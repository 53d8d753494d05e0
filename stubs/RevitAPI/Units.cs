// Stand-in for Revit's API: project units, and reading and writing values in them. Internal units
// are feet and square feet, as in Revit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    public class FormatOptions
    {
        readonly ForgeTypeId unit;
        public FormatOptions(ForgeTypeId unitTypeId) { unit = unitTypeId; }
        public ForgeTypeId GetUnitTypeId() => unit;
    }

    public class FormatValueOptions
    {
        FormatOptions options;
        public bool AppendUnitSymbol { get; set; }
        public void SetFormatOptions(FormatOptions formatOptions) { options = formatOptions; }
        public FormatOptions GetFormatOptions() => options;
    }

    public class Units
    {
        internal Dictionary<string, FormatOptions> options = new Dictionary<string, FormatOptions>();
        /// <summary>
        /// Only Length and Area get options, so GetFormatOptions for any other spec throws
        /// KeyNotFoundException, while Revit's Units holds every spec.
        /// </summary>
        public Units(UnitSystem unitSystem)
        {
            bool metric = unitSystem == UnitSystem.Metric;
            options[SpecTypeId.Length.TypeId] = new FormatOptions(metric ? UnitTypeId.Millimeters : UnitTypeId.Feet);
            options[SpecTypeId.Area.TypeId] = new FormatOptions(metric ? UnitTypeId.SquareMeters : UnitTypeId.SquareFeet);
        }
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) => options[specTypeId.TypeId];
        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions formatOptions) { options[specTypeId.TypeId] = formatOptions; }
        internal void CopyFrom(Units other) { options = new Dictionary<string, FormatOptions>(other.options); }
    }

    public static class UnitUtils
    {
        // Per unit: feet (or square feet) in one, its symbols (the first is written), decimals shown.
        static readonly Dictionary<string, (double feet, string[] symbols, int decimals)> table = new Dictionary<string, (double, string[], int)>
        {
            [UnitTypeId.Millimeters.TypeId] = (1 / 304.8, new[] { "mm" }, 0),
            [UnitTypeId.Centimeters.TypeId] = (1 / 30.48, new[] { "cm" }, 1),
            [UnitTypeId.Meters.TypeId] = (1 / 0.3048, new[] { "m" }, 3),
            [UnitTypeId.Feet.TypeId] = (1, new[] { "ft", "'", "feet", "foot" }, 2),
            [UnitTypeId.SquareMeters.TypeId] = (1 / (0.3048 * 0.3048), new[] { "m²", "m2" }, 2),
            [UnitTypeId.SquareFeet.TypeId] = (1, new[] { "ft²", "SF" }, 2),
        };

        /// <summary>
        /// Only the six units in the table are known; any other unit throws ArgumentException here,
        /// though Revit converts it.
        /// </summary>
        internal static (double feet, string[] symbols, int decimals) Of(ForgeTypeId unit) =>
            table.TryGetValue(unit.TypeId, out var u) ? u : throw new ArgumentException("Unknown unit " + unit);

        internal static ForgeTypeId BySymbol(string symbol, ForgeTypeId displayUnit)
        {
            bool area = displayUnit.TypeId.Contains("square");
            return table.Where(kv => kv.Key.Contains("square") == area && kv.Value.symbols.Contains(symbol))
                .Select(kv => new ForgeTypeId(kv.Key)).FirstOrDefault();
        }

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * Of(unitTypeId).feet;
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value / Of(unitTypeId).feet;
    }

    public static class UnitFormatUtils
    {
        /// <summary>A number with or without a unit symbol; without one it is in the display unit.</summary>
        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value)
        {
            value = 0;
            var display = units.GetFormatOptions(specTypeId).GetUnitTypeId();
            var m = Regex.Match(stringToParse ?? "", @"^\s*([-+]?(?:\d+(?:[.,]\d*)?|[.,]\d+))\s*(\S*)\s*$");
            if (!m.Success) return false;
            var unit = m.Groups[2].Value == "" ? display : UnitUtils.BySymbol(m.Groups[2].Value, display);
            if (unit == null) return false;
            value = UnitUtils.ConvertToInternalUnits(double.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture), unit);
            return true;
        }

        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing) =>
            Format(units, specTypeId, value, forEditing, new FormatValueOptions());

        /// <summary>The value in the display unit, rounded to that unit's decimals, with its symbol when asked.</summary>
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing, FormatValueOptions formatValueOptions)
        {
            var unit = (formatValueOptions.GetFormatOptions() ?? units.GetFormatOptions(specTypeId)).GetUnitTypeId();
            var u = UnitUtils.Of(unit);
            // Decimals come from the fixed table rather than from a FormatOptions accuracy as in
            // Revit, and forEditing is ignored.
            string text = Math.Round(UnitUtils.ConvertFromInternalUnits(value, unit), u.decimals).ToString("F" + u.decimals, CultureInfo.InvariantCulture);
            return formatValueOptions.AppendUnitSymbol ? text + " " + u.symbols[0] : text;
        }
    }
}
