using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace XAreaApp
{
    /// <summary>
    /// Static utility class for formatting and validation methods based on current units.
    /// </summary>
    public class NVUnitUtils
    {
        public static FormatValueOptions GetFormatValueOptions(FormatOptions currentFormatOptions)
        {
            #region Documentation

            /// <inheritdoc cref="https://www.revitapidocs.com/2025/4c4d3a4a-5f85-c557-9b6d-877dfc67e3d3.htm"/>

            #endregion Documentation

            FormatValueOptions formatValueOptions = new();
            // Always append the unit symbol so the reformatted text states its unit, e.g. "5"
            // becomes "5 mm".
            formatValueOptions.AppendUnitSymbol = true;
            // Take rounding and display units from the project's current settings for this spec.
            formatValueOptions.SetFormatOptions(currentFormatOptions);

            return formatValueOptions;
        }

        /// <summary>
        /// Check for length values in TextBox and return value formatted with corrected units.
        /// </summary>
        /// <example>
        /// Unit system mm, input: "5 cm" output: "50 mm".
        /// Unit system mm, input: "5" output: "5 mm".
        /// Unit system ft-in-16, input: "4000 feet" output: "13121 ft".
        /// Unit system ft-in-16, input: "2, 6" output: "2'-6"".
        /// </example>
        public static bool ValidateAndReformatLengthInput(string text, Units units, out string textOut)
        {
            return ValidateAndReformatLengthInput(text, units, SpecTypeId.Length, out textOut);
        }

        /// <summary>
        /// Check for values in TextBox and return value formatted with corrected units.
        /// </summary>
        public static bool ValidateAndReformatLengthInput(string text, Units units, ForgeTypeId unitType, out string textOut)
        {
            textOut = string.Empty;

            // Parsing uses the project's unit settings, so "5 cm" in a millimetre project becomes
            // 50 mm; on failure textOut stays empty.
            if (!UnitFormatUtils.TryParse(
                units,
                unitType,
                text,
                out double parsed))
                return false;

            textOut = FormatValue(units, unitType, parsed);
            return true;
        }

        /// <summary>
        /// Check for length values in TextBox and return value formatted with corrected units.
        /// </summary>
        /// <example>
        /// Unit system mm, input: "5 cm" output: "50 mm".
        /// Unit system mm, input: "5" output: "5 mm".
        /// Unit system ft-in-16, input: "4000 feet" output: "13121 ft".
        /// Unit system ft-in-16, input: "2, 6" output: "2'-6"".
        /// </example>
        public static bool ValidateAndReformatLengthInput(string text, Units units, out string textOut, out double value)
        {
            // textOut must be assigned before any return; an empty string signals that parsing
            // failed.
            textOut = string.Empty;

            if (!UnitFormatUtils.TryParse(
                units,
                SpecTypeId.Length,
                text,
                out value))
            {
                return false;
            }

            textOut = FormatLengthValue(units, value);
            return true;
        }

        public static bool ValidateAndReformatInput(string text, Units units, ForgeTypeId unitType, out string textOut, out double value)
        {
            textOut = string.Empty;

            if (!UnitFormatUtils.TryParse(
                units,
                unitType,
                text,
                out value))
                return false;

            textOut = FormatValue(units, unitType, value);
            return true;
        }

        /// <summary>
        /// Check for values in TextBox and return value formatted with corrected units.
        /// </summary>
        public static bool ValidateAndReformatInput(string text, Units units, ForgeTypeId unitType, out string textOut)
        {
            textOut = string.Empty;

            if (!UnitFormatUtils.TryParse(
                units,
                unitType,
                text,
                out double parsed))
                return false;

            textOut = FormatValue(units, unitType, parsed);
            return true;
        }

        /// <summary>
        /// Shorthand for length values, formatted with the project's length settings.
        /// </summary>
        public static string FormatLengthValue(Units units, double value)
        {
            return FormatValue(units, SpecTypeId.Length, value);
        }

        public static string FormatValue(Units units, ForgeTypeId unitType, double value)
        {
            var fmtOptions = GetFormatValueOptions(units.GetFormatOptions(unitType));
            // The value is in Revit internal units; the false argument means it is not formatted
            // for editing, so the unit symbol from the options is kept.
            return UnitFormatUtils.Format(units, unitType, value, false, fmtOptions);
        }

        public static bool ValidateAndReformatTextBoxKN(System.Windows.Forms.TextBox box, Units units)
        {
            if (!ValidateAndReformatLengthInput(box.Text, units, out var value)) return false;

            // On failure the box keeps what the user typed, unlike the ribbon overload that falls
            // back to a default.
            box.Text = value;
            return true;
        }

        public static bool ValidateAndReformatRibbonTextBoxLength(Autodesk.Revit.UI.TextBox box, Units units, out string text, out double value)
        {
            // The parsed value is returned in internal units so callers need not parse the text
            // again.
            if (!ValidateAndReformatLengthInput(box.Value.ToString(), units, out text, out value)) return false;

            // Only replaced after a successful parse; on failure the user's text is left in the
            // box.
            box.Value = text;
            return true;
        }

        /// <summary>
        /// Check for values in ribbon TextBox and return value formatted with corrected units.
        /// </summary>
        public static bool ValidateAndReformatRibbonTextBox
        (
            Autodesk.Revit.UI.TextBox box,
            Units units,
            ForgeTypeId ut,
            double defaultVal = 0
        )
        {
            // An empty ribbon field is treated as the default value, so it is reformatted like
            // typed input instead of failing to parse.
            string value = string.IsNullOrEmpty(box.Value.ToString()) ? defaultVal.ToString() : box.Value.ToString();

            if (ValidateAndReformatInput(value, units, ut, out value))
                box.Value = value;
            else
            {
                // assign default value if unsuccessful
                ValidateAndReformatInput(defaultVal.ToString(), units, ut, out value);
                box.Value = value;
                return false;
            }

            return true;
        }
    }
}
