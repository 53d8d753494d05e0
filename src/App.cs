/*
 * Registers the add-in's ribbon commands when the host application starts: one panel gets two push
 * buttons, one for the area calculation command and one for the zone isolation command. Button
 * icons are read from images embedded in this assembly through the dllAssembly field, and shutdown
 * does nothing.
 */
using System.Reflection;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging; 
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI.Selection;

using XAreaApp.Areas;

namespace XAreaApp {
    // Initial Class
    internal class App : IExternalApplication {
        public Result OnStartup(UIControlledApplication a) {

            RibbonPanel rp = XUtils.GetOrCreateRibbonPanel(a, "NS3940 Bolig");
            
            BitmapFrame smallIcon = BitmapFrame.Create(dllAssembly.GetManifestResourceStream("XAreaApp.Icons.SyncRoomArea.png"));
            BitmapFrame largeIcon;
            PushButton pushButton;

            // The small icon goes to the Calculation button and the large one to the Isolate Zones
            // button; the pushButton out value is overwritten by the second call.
            XUtils.AddPushButton(rp, typeof(CmdAreaCalculation), out pushButton, "Calculation", smallIcon, "");
            largeIcon = BitmapFrame.Create(dllAssembly.GetManifestResourceStream("XAreaApp.Icons.isolate_area.jpg"));
            XUtils.AddPushButton(rp, typeof(CmdHideOtherAreasAndRooms), out pushButton, "Isolate\nZones", largeIcon, "");

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication a) {
            return Result.Succeeded;
        }

        /// <summary>
        /// Field initializers run when the instance is constructed, so this field is set before
        /// OnStartup reads resource streams from it.
        /// </summary>
        private readonly Assembly dllAssembly = Assembly.GetExecutingAssembly();
    }
}
