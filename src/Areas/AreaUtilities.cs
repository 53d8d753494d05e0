/*
 * Totals room, area and filled-region areas and writes them into shared parameters on area
 * elements, levels and the project information. Execute first checks its inputs: the schedule in
 * Settings, the areas shown in it, and rooms from the host document and, when links are included,
 * from loaded links; any failed check shows a dialog and returns false before anything is written.
 * Rooms and host filled regions are matched to an area when their ZoneName parameter equals the
 * area's name, and filtered by their ZoneCategory text. All writes happen in one transaction, per
 * zone first, then per level, then the project totals, and a summary dialog follows the commit.
 */
#region Header

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using System.Runtime.CompilerServices;
#endregion

namespace XAreaApp.Areas;

public class AreaUtilities
{
    /// <summary>
    /// Supplies the schedule id and the IncludeLinks and UseFilledRegions switches that Execute
    /// reads.
    /// </summary>
    private AreaStorageEx Settings { get; set; }
    /// <summary>
    /// Host document: the schedule, filled regions, levels and project information are read from
    /// it, and every parameter write happens in it.
    /// </summary>
    private Document Doc { get; set; }

    public AreaUtilities(AreaStorageEx settings, Document doc)
    {
        Settings = settings;
        Doc = doc;
    }

    /// <summary>
    /// Returns false, after a dialog, when a check fails before the transaction starts; otherwise
    /// commits all writes, shows a summary and returns true.
    /// </summary>
    public bool Execute()
    {
        // A missing element and an element that is not a schedule both end up as null here.
        var viewSchedule = Doc.GetElement(new ElementId(Settings.ViewScheduleId)) as ViewSchedule;
        if (viewSchedule == null)
        {
            TaskDialog.Show("Info", "Current schedule is invalid");
            return false;
        }

        // get all Areas in schedule
        var allAreas = new FilteredElementCollector(Doc, viewSchedule.Id)
            .WhereElementIsNotElementType()
            .OfCategory(BuiltInCategory.OST_Areas)
            .OfClass(typeof(SpatialElement))
            .Cast<SpatialElement>()
            .Where(t => t is Area)
            .Where(t => t.Area > 0.0);

        // Skip further processing in case there are no areas
        if (!allAreas.Any())
        {
            TaskDialog.Show("Info", "Could not find any Areas");
            return false;
        }

        // allAreas is a deferred query, so Any, First, the zone loop, the level grouping and Count
        // each run the collector over the schedule view again; only the first area is checked for
        // the BRA-e and BRA-b parameters.
        if (!AreaParametersExist(allAreas.First())) return false;
        var allRooms = new List<SpatialElement>();
        var allSpatialElements = new List<SpatialElement>();
        var missingNames = new List<string>();
        // Host rooms; as with areas, only the first room is checked for the ZoneCategory and
        // ZoneName parameters.
        var rooms = GetSpatialElements(Doc, true);
        if (rooms.Any())
        {
            if (!RoomParametersExist(rooms.First())) return false;
            allRooms.AddRange(rooms);
        }

        // These are every area in the host document with positive area, not only the scheduled
        // ones, and they feed only the BTA sums.
        var spelements = GetSpatialElements(Doc, false);
        allSpatialElements.AddRange(spelements);

        // A linked room set without the zone parameters stops the whole run, even when host rooms
        // passed the check.
        if (Settings.IncludeLinks)
        {
            var allLinkedModels = GetRVTLinkedInstances(Doc);
            foreach (var linkedModel in allLinkedModels)
            {
                var linkedDocument = linkedModel.GetLinkDocument();
                if (null == linkedDocument) continue;
                var linkedrooms = GetSpatialElements(linkedDocument, true);
                var linkedspelements = GetSpatialElements(linkedDocument, false);
                allSpatialElements.AddRange(linkedspelements);
                if (linkedrooms.Any())
                {
                    if (!RoomParametersExist(linkedrooms.First()))
                        return false;
                    allRooms.AddRange(linkedrooms);
                }
            }
        }

        // Rooms may come from links alone, but the run needs at least one room somewhere.
        if (allRooms.Count == 0)
        {
            TaskDialog.Show("Info", "Could not find any rooms.");
            return false;
        }

        // Only building storeys count here, and these are the levels that the reset loops below
        // set to zero.
        var allLevels = FindAllLevels(Doc);
        var unusedLevels = new List<string>();

        var allRegions = new List<FilledRegion>();
        if (Settings.UseFilledRegions)
        {
            // Regions come from the host document only, even when links are included.
            var regions = new FilteredElementCollector(Doc)
                .OfCategory(BuiltInCategory.OST_DetailComponents)
                .Where(r => r != null && r.GetType() == typeof(FilledRegion)).Cast<FilledRegion>();

            if (regions.Any())
            {
                if (!ParameterExist(regions.First(), AreaParameterUtil.GuidZoneName))
                {
                    TaskDialog.Show("Info",
                        "Regions does not have a \"ZoneName\" parameter");
                    return false;
                }
            }

            // Grouping by owner view only keeps regions drawn in area plans or floor plans; the
            // groups are flattened straight back into a list.
            var groups = new Dictionary<ElementId, List<FilledRegion>>();
            foreach (var region in regions)
            {
                var viewElement = Doc.GetElement(region.OwnerViewId) as View;
                if (viewElement.ViewType is ViewType.AreaPlan or ViewType.FloorPlan)
                {
                    if (groups.ContainsKey(region.OwnerViewId))
                        groups[region.OwnerViewId].Add(region);
                    else
                        groups.Add(region.OwnerViewId, new List<FilledRegion> { region });
                }
            }

            allRegions = groups.Values.SelectMany(r => r).ToList();
        }

        // BTA names are matched ignoring case, and the building total includes the apartment part:
        // 500 for "BTA Bygning" and 200 for "BTA Boligdel" give 700 for the building and 200 for
        // the apartments.
        double buildingBTA_Area = GetBTA_Areas(allSpatialElements, "BTA Bygning");
        double apartmentBTA_Area = GetBTA_Areas(allSpatialElements, "BTA Boligdel");
        buildingBTA_Area += apartmentBTA_Area;
        // Counts zones whose regions lie in more than one plan view of the same level; it only
        // adds a warning to the summary.
        var ismultiLevel = 0;
        using (Transaction transaction = new Transaction(Doc))
        {
            transaction.Start("Sync rooms to zone");

            // Update each area with sum of room areas
            SetDoubleParameter(buildingBTA_Area
                , Doc.ProjectInformation.get_Parameter(AreaParameterUtil.GuidBTABuilding));
            SetDoubleParameter(
                apartmentBTA_Area, Doc.ProjectInformation.get_Parameter(AreaParameterUtil.GuidBTAApartment));

            var allElements = new List<Element>();
            foreach (var area in allAreas)
            {
                // An area that XUtils reports as unavailable keeps its values, and the reason is
                // listed in the summary with the save-to-central note.
                if (!XUtils.ElementIsAvailable(area, out var reason))
                {
                    missingNames.Add(reason);
                    continue;
                }

                // Unnamed areas are skipped and keep their old values, unlike named zones that
                // lost their rooms.
                var name = area.get_Parameter(BuiltInParameter.ROOM_NAME).AsString();
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                var roomsInZone = GetRoomsInZone(allRooms, area);
                if (roomsInZone.Count == 0)
                {
                    // A zone that lost all its rooms is reset, so it keeps no total from an earlier
                    // run.
                    SetDoubleParameter(0, area.get_Parameter(AreaParameterUtil.GuidBRAe));
                    SetDoubleParameter(0, area.get_Parameter(AreaParameterUtil.GuidBRAb));
                    SetDoubleParameter(0, area.get_Parameter(AreaParameterUtil.GuidOpenArea));
                    continue;
                }

                // BRA-b is the area of rooms with ZoneCategory "BRA-b" plus regions with the same
                // ZoneName: rooms of 40 and 25 and a region of 10 give 75.
                var boligAreaRooms = GetRoomsFiltered(roomsInZone, "BRA-b");
                var boligAreaRoomsArea = boligAreaRooms.Select(t => t.Area).Sum();
                var regionsInZone = GetRegionsInZone(allRegions, area);
                if (InValidRegions(area.Document, regionsInZone)) ismultiLevel++;
                double regionAreaInZone = GetRegionArea(regionsInZone);

                double boligSum = boligAreaRoomsArea + regionAreaInZone;

                double externalRoomSum = GetRoomsFiltered(roomsInZone, "BRA-e")
                    .Select(t => t.Area).Sum();
                double openAreaSum = GetRoomsFiltered(roomsInZone, "Åpent areal")
                    .Select(t => t.Area).Sum();
                var externalParameter = area.get_Parameter(AreaParameterUtil.GuidBRAe);
                var boligParameter = area.get_Parameter(AreaParameterUtil.GuidBRAb);
                var openParameter = area.get_Parameter(AreaParameterUtil.GuidOpenArea);
                SetDoubleParameter(externalRoomSum, externalParameter);
                SetDoubleParameter(boligSum, boligParameter);
                SetDoubleParameter(openAreaSum, openParameter);
                // Only regions and BRA-b rooms go into the per-level resident totals; BRA-e and
                // open-area rooms do not.
                allElements.AddRange(regionsInZone);
                allElements.AddRange(boligAreaRooms);
            }

            string msgElement = string.Empty;
            List<AreaContainer> containers = new List<AreaContainer>();
            // Elements whose level can't be found are left out of the level totals and listed by
            // id in a dialog, while the transaction stays open.
            foreach (var element in allElements)
            {
                AreaContainer container = new AreaContainer();
                if (container.Create(element)) containers.Add(container);
                else
                    msgElement += element.Id.ToString() + Environment.NewLine;
            }

            if (!string.IsNullOrEmpty(msgElement))
            {
                msgElement =
                    $"Could not find Level for some elements:{Environment.NewLine}{Environment.NewLine}{msgElement}";
                TaskDialog.Show("Info", msgElement);
            }


            // Grouping is by level name, so same-named levels in the host and in links add up
            // together, and the key is matched to host levels by name.
            var groupedContainers = containers.GroupBy(t => t.Level.Name);

            List<ElementId> idsLevel = new List<ElementId>();
            double residentTotal = 0;
            foreach (var group in groupedContainers)
            {
                var area = group.Sum(t => t.Area);
                residentTotal += area;
                // The first host storey with that name gets the total; names with no host storey
                // are reported as a level name mismatch.
                var lev = allLevels.Where(t => t.Name == group.Key).FirstOrDefault();
                if (lev != null)
                {
                    // A level that can't be edited is still added to idsLevel, so the reset loop
                    // leaves its value alone.
                    if (!XUtils.ElementIsAvailable(lev, out var reason))
                    {
                        missingNames.Add(reason);
                        idsLevel.Add(lev.Id);
                        continue;
                    }

                    SetDoubleParameter(area, lev.get_Parameter(AreaParameterUtil.GuidBRAb));
                    idsLevel.Add(lev.Id);
                }
                else unusedLevels.Add(group.Key);
            }

            // Every building storey that got no value above, and was not skipped as locked, is reset
            // to zero, so a level that lost all its rooms does not keep a stale total from an
            // earlier run.
            var exceptIds = allLevels.Select(t => t.Id).Except(idsLevel);
            foreach (var id in exceptIds)
            {
                var lvl = Doc.GetElement(id) as Level;
                SetDoubleParameter(0, lvl.get_Parameter(AreaParameterUtil.GuidBRAb));
            }

            idsLevel = new List<ElementId>();
            // Rooms with ZoneCategory "Fellesfunksjoner" are summed per level name into
            // CommonArea; this loop has no availability check.
            var groupedSpatial = GetRoomsFiltered(allRooms, "Fellesfunksjoner")
                .GroupBy(t => t.Level.Name);
            double commonTotal = 0;
            // Iterate over groups
            foreach (var group in groupedSpatial)
            {
                double sum = group.Sum(t => t.Area);
                commonTotal += sum;
                var lev = allLevels.Where(t => t.Name == group.Key).FirstOrDefault();
                if (lev != null)
                {
                    SetDoubleParameter(sum, lev.get_Parameter(AreaParameterUtil.GuidCommonArea));
                    idsLevel.Add(lev.Id);
                }
                else unusedLevels.Add(group.Key);
            }

            // Storeys with no common rooms this run are set back to zero.
            exceptIds = allLevels.Select(t => t.Id).Except(idsLevel);
            foreach (var id in exceptIds)
            {
                var lvl = Doc.GetElement(id) as Level;
                SetDoubleParameter(0, lvl.get_Parameter(AreaParameterUtil.GuidCommonArea));
            }

            idsLevel = new List<ElementId>();
            // Scheduled areas are grouped by level id rather than name, so the level always comes
            // from the host document.
            var groupedArea = allAreas.GroupBy(t => t.Level.Id);
            double areaTotal = 0;
            foreach (var group in groupedArea)
            {
                double sum = group.Sum(t => t.Area);
                areaTotal += sum;
                Level lev = Doc.GetElement(group.Key) as Level;
                SetDoubleParameter(sum, lev.get_Parameter(AreaParameterUtil.GuidBRAi));
                idsLevel.Add(lev.Id);
            }

            exceptIds = allLevels.Select(t => t.Id).Except(idsLevel);
            foreach (var id in exceptIds)
            {
                var lvl = Doc.GetElement(id) as Level;
                SetDoubleParameter(0, lvl.get_Parameter(AreaParameterUtil.GuidBRAi));
            }

            // BRA-s adds the three per-level totals: areas 300, common 50 and resident 200 give
            // 550.
            double totalBRA_s = areaTotal + commonTotal + residentTotal;
            SetDoubleParameter(totalBRA_s, Doc.ProjectInformation.get_Parameter(AreaParameterUtil.GuidBRAs));


            transaction.Commit();
        }

        // The room count includes linked rooms, and Count() runs the area collector once more.
        string msg = "Processed " + allRooms.Count + " Rooms and " + allAreas.Count() + " Areas" +
                     Environment.NewLine;
        // The same level name can be added by both the resident loop and the common-area loop, so
        // duplicates are removed.
        unusedLevels = unusedLevels.Distinct().ToList();
        if (unusedLevels.Any())
        {
            msg += "Level name mismatch:" + Environment.NewLine;
            foreach (var level in unusedLevels)
            {
                msg += level + Environment.NewLine;
            }
        }

        missingNames = missingNames.Distinct().ToList();
        if (missingNames.Any())
        {
            msg += Environment.NewLine;
            foreach (var zone in missingNames)
            {
                msg += zone + " needs to save to central before all elements can update." +
                       Environment.NewLine;
            }
        }

        if (ismultiLevel != 0)
        {
            msg += "Regions has more than one source View per level." + Environment.NewLine;
        }

        TaskDialog.Show("Info", msg);
        return true;
    }

    /// <summary>
    /// True when the regions of one zone are owned by two or more distinct plan views that share a
    /// level; several regions in one view count once.
    /// </summary>
    internal bool InValidRegions(Document doc, List<FilledRegion> regions)
    {
        if (regions.Count == 0) return false;
        // Each view is listed once, so two regions in one view count as one view on that level.
        var views = regions.Select(t => t.OwnerViewId).Distinct().Select(t => Doc.GetElement(t))
            .Cast<View>().Where(s => s.ViewType == ViewType.AreaPlan || s.ViewType == ViewType.FloorPlan);
        return views.GroupBy(t => t.LevelId).Any(t => t.Count() > 1);
    }

    /// <summary>
    /// Sums the area of elements whose name equals toFind, ignoring case; unnamed elements add
    /// nothing, and an empty input gives 0.
    /// </summary>
    internal double GetBTA_Areas(IEnumerable<SpatialElement> area, string toFind)
    {
        double sum = 0;
        foreach (var t in area)
        {
            string name = t.get_Parameter(BuiltInParameter.ROOM_NAME).AsString();
            if (string.IsNullOrEmpty(name))
            {
            }
            else if (name.Equals(toFind, StringComparison.InvariantCultureIgnoreCase))
            {
                sum += t.Area;
            }
        }

        return sum;
    }

    /// <summary>
    /// Returns false for a missing or read-only parameter and the callers ignore the result, so
    /// such targets are silently left as they are; values are in Revit internal units and are not
    /// converted.
    /// </summary>
    internal bool SetDoubleParameter(double value, Parameter p)
    {
        if (null == p || p.IsReadOnly) return false;
        return p.Set(value);
    }

    /// <summary>
    /// Presence only: an existing parameter with no value still passes.
    /// </summary>
    internal bool ParameterExist(Element e, Guid paramGuid)
    {
        var p = e.get_Parameter(paramGuid);
        return null != p;
    }

    /// <summary>
    /// Shows a dialog naming the first missing parameter, checking ZoneCategory before ZoneName.
    /// </summary>
    internal bool RoomParametersExist(Element room)
    {
        if (!ParameterExist(room, AreaParameterUtil.GuidZoneCategory))
        {
            TaskDialog.Show("Info",
                "Rooms does not have a \"ZoneCategory\" parameter");
            return false;
        }

        if (!ParameterExist(room, AreaParameterUtil.GuidZoneName))
        {
            TaskDialog.Show("Info",
                "Rooms does not have a \"ZoneName\" parameter");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Checks BRA-e before BRA-b; the BRAi and OpenArea parameters are not checked and are simply
    /// skipped at write time when missing.
    /// </summary>
    internal bool AreaParametersExist(Element area)
    {
        if (!ParameterExist(area, AreaParameterUtil.GuidBRAe))
        {
            TaskDialog.Show("Info",
                "Areas does not have a \"BRA-e\" parameter");
            return false;
        }

        if (!ParameterExist(area, AreaParameterUtil.GuidBRAb))
        {
            TaskDialog.Show("Info",
                "Areas does not have a \"BRA-b\" parameter");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Collects every level and keeps the building storeys.
    /// </summary>
    internal List<Level> FindAllLevels(Document document)
    {
        ElementFilter levelFilter = new ElementClassFilter(typeof(Level));
        FilteredElementCollector collector = new FilteredElementCollector(document);
        var levelCollection = collector.WherePasses(levelFilter).Cast<Level>().ToList();
        return levelCollection.Where(t => IsBuildingStory(t)).ToList();
    }

    /// <summary>
    /// A level without the building-story parameter counts as a storey; otherwise any nonzero value
    /// does.
    /// </summary>
    internal bool IsBuildingStory(Level level)
    {
        if (null == level) return false;
        Parameter p = level.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY);
        if (null == p) return true;
        return p.AsInteger() != 0;
    }


    /// <summary>
    /// Case-sensitive exact match on ZoneCategory; it stops at the first room without that
    /// parameter and returns what it has collected so far, and empty categories never match.
    /// </summary>
    internal List<SpatialElement> GetRoomsFiltered(List<SpatialElement> roomsInZone, string toFilter)
    {
        var roomsFiltered = new List<SpatialElement>();
        foreach (var room in roomsInZone)
        {
            var parameter = room.get_Parameter(AreaParameterUtil.GuidZoneCategory);
            if (null == parameter) return roomsFiltered;
            var category = parameter.AsString();
            if (string.IsNullOrEmpty(category))
            {
            }
            else if (category == toFilter)
            {
                roomsFiltered.Add(room);
            }
        }

        return roomsFiltered;
    }

    /// <summary>
    /// Holds one element's area and level for the per-level totals; Execute passes it only filled
    /// regions and rooms.
    /// </summary>
    internal class AreaContainer
    {
        public double Area { get; set; }
        public Element Element { get; set; }
        public Level Level { get; set; }

        public AreaContainer()
        {
        }

        /// <summary>
        /// A region takes its computed area and the level of its owner view, and fails when either
        /// the view or its level is missing; a room fails with zero area or no level.
        /// </summary>
        public bool Create(Element elem)
        {
            if (null == elem) return false;
            Element = elem;
            var reg = elem as FilledRegion;
            if (null != reg)
            {
                Area = reg.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble();
                var view = elem.Document.GetElement(reg.OwnerViewId) as View;
                if (null == view) return false;
                Level = view.GenLevel;
                if (null == Level) return false;
            }
            else
            {
                var room = elem as Room;
                if (null != room)
                {
                    if (room.Area == 0 || null == room.Level) return false;
                    Area = room.Area;
                    Level = room.Level;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Keeps only link instances whose document is loaded, whose type is not unloaded for this
    /// user, and whose file is neither unloaded nor missing.
    /// </summary>
    internal IList<RevitLinkInstance> GetRVTLinkedInstances(Document doc)
    {
        var collector = new FilteredElementCollector(doc);
        var links = collector.OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>();
        IList<RevitLinkInstance> linkInstances = new List<RevitLinkInstance>();

        foreach (var link in links)
        {
            var linkedDoc = link.GetLinkDocument();
            if (null == linkedDoc)
                continue;

            var linkType = doc.GetElement(link.GetTypeId()) as RevitLinkType;
            if (null == linkType) continue;
            //Unloaded
            if (linkType.LocallyUnloaded)
                continue;

            if (linkType.IsExternalFileReference())
            {
                var fileRef = linkType.GetExternalFileReference();
                var status = fileRef.GetLinkedFileStatus();
                //Unloaded or not found
                if (status.Equals(LinkedFileStatus.Unloaded) || status.Equals(LinkedFileStatus.NotFound))
                    continue;
            }

            linkInstances.Add(link);
        }

        return linkInstances;
    }

    /// <summary>
    /// Rooms match when their ZoneName equals the area name exactly, case included; an unnamed area
    /// matches nothing.
    /// </summary>
    internal List<SpatialElement> GetRoomsInZone(List<SpatialElement> rooms, SpatialElement area)
    {
        string areaName = area.get_Parameter(BuiltInParameter.ROOM_NAME).AsString();
        if (string.IsNullOrEmpty(areaName)) return new List<SpatialElement>();
        return rooms.Where(t => t.get_Parameter(AreaParameterUtil.GuidZoneName).AsString() == areaName).ToList();
    }

    /// <summary>
    /// Same exact name match as for rooms; an empty region list returns early without reading the
    /// area.
    /// </summary>
    internal List<FilledRegion> GetRegionsInZone(List<FilledRegion> regions, SpatialElement area)
    {
        string areaName = area.get_Parameter(BuiltInParameter.ROOM_NAME).AsString();
        if (string.IsNullOrEmpty(areaName) || regions.Count == 0) return new List<FilledRegion>();
        return regions.Where(t => t.get_Parameter(AreaParameterUtil.GuidZoneName).AsString() == areaName).ToList();
    }

    /// <summary>
    /// Adds each region's computed host area; an empty list gives 0.
    /// </summary>
    internal double GetRegionArea(List<FilledRegion> regions)
    {
        double totalArea = 0;
        foreach (var reg in regions)
        {
            double a = reg.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble();
            totalArea += a;
        }

        return totalArea;
    }

    /// <summary>
    /// Drops unplaced and unenclosed elements (no location or zero area) and elements in secondary
    /// design options, then keeps rooms or areas depending on getRooms.
    /// </summary>
    internal List<SpatialElement> GetSpatialElements(Document doc, bool getRooms)
    {
        var spatialElements = new FilteredElementCollector(doc)
            .WhereElementIsNotElementType()
            .OfClass(typeof(SpatialElement))
            .Cast<SpatialElement>()
            .Where(t => t.Location != null)
            .Where(t => t.Area > 0.0);

        var spatialElementList = new List<SpatialElement>();
        DesignOption dsgOpt = null;
        foreach (var spatialElement in spatialElements)
        {
            dsgOpt = spatialElement.DesignOption;
            if (null != dsgOpt)
            {
                if (!dsgOpt.IsPrimary) continue;
            }

            if (getRooms && spatialElement is Room)
                spatialElementList.Add(spatialElement as Room);
            else if (!getRooms && spatialElement is Area)
                spatialElementList.Add(spatialElement as Area);
        }

        return spatialElementList;
    }
}
