using Autodesk.Revit.UI;
using System.Collections.Concurrent;

namespace XAreaApp
{
    // Canonical feature IDs for Telsatra Labs tools
    public enum LabFeatureId
    {
        /// <summary>
        /// Zero is the default for an unset LabFeatureId, so None marks no tool chosen.
        /// </summary>
        None = 0,
        /// <summary>
        /// Values are fixed numbers the suite refers to; renumbering breaks stored or shared
        /// references.
        /// </summary>
        TelsatraLabsGeneral = 1,         // General
        TelsatraLabsZone = 2,            // TelsatraLabsZone
        SolbeVio = 3,            // SolbeVio
        TelsatraLabsExcel = 4,           // TelsatraLabsExcel
        TelsatraLabsInventory = 5,       // TelsatraLabsInventory
        TelsatraLabsSnapshot = 6
    }


}
