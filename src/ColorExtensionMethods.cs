/*
 * Gives Revit Color values for a fixed set of named colours by copying the red, green and blue
 * bytes of the matching System.Drawing colour. Each method is an extension only for its call
 * syntax: the receiver is ignored and a new Color is returned on every call.
 */
namespace XAreaApp
{
    public static class ColorExtensionMethods
    {
        /// <summary>
        /// Alpha is dropped, because a Revit Color holds only red, green and blue.
        /// </summary>
        private static global::Autodesk.Revit.DB.Color Convert(System.Drawing.Color p)
        {
            return new global::Autodesk.Revit.DB.Color(p.R, p.G, p.B);
        }
        public static global::Autodesk.Revit.DB.Color Black(this global::Autodesk.Revit.DB.Color color)
        {
            return ColorExtensionMethods.Convert(System.Drawing.Color.Black);
        }
        public static global::Autodesk.Revit.DB.Color Red(this global::Autodesk.Revit.DB.Color color)
        {
            return ColorExtensionMethods.Convert(System.Drawing.Color.Red);
        }
        /// <summary>
        /// System.Drawing Green is (0,128,0), not full-intensity green.
        /// </summary>
        public static global::Autodesk.Revit.DB.Color Green(this global::Autodesk.Revit.DB.Color color)
        {
            return ColorExtensionMethods.Convert(System.Drawing.Color.Green);
        }
        public static global::Autodesk.Revit.DB.Color Grey(this global::Autodesk.Revit.DB.Color color)
        {
            // System.Drawing Gray is (128,128,128).
            return ColorExtensionMethods.Convert(System.Drawing.Color.Gray);
        }
        public static global::Autodesk.Revit.DB.Color Yellow(this global::Autodesk.Revit.DB.Color color)
        {
            return ColorExtensionMethods.Convert(System.Drawing.Color.Yellow);
        }
        public static global::Autodesk.Revit.DB.Color Blue(this global::Autodesk.Revit.DB.Color color)
        {
            return ColorExtensionMethods.Convert(System.Drawing.Color.Blue);
        }
        public static global::Autodesk.Revit.DB.Color Cyan(this global::Autodesk.Revit.DB.Color color)
        {
            return ColorExtensionMethods.Convert(System.Drawing.Color.Cyan);
        }
        public static global::Autodesk.Revit.DB.Color Magenta(this global::Autodesk.Revit.DB.Color color)
        {
            return ColorExtensionMethods.Convert(System.Drawing.Color.Magenta);
        }
    }
}
