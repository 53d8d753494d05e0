/*
 * Declares the shared parameters used by the area calculation and registers them with a document.
 * Each SharedProperty field combines a parameter name, a spec type, a parameter group and a fixed
 * GUID from the static properties. InitShared then sets the element categories that each parameter
 * is bound to and passes all ten to SharedParameterUtils.CreateParameterSetup in one call.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace XAreaApp.Areas
{
    internal class AreaParameterUtil
    {
        /// <summary>
        /// These are expression-bodied, so each read builds a new Guid from the same literal; the
        /// value is the same on every read, which keeps each parameter tied to one fixed GUID.
        /// </summary>
        public static Guid GuidBRAe => new Guid("61b86048-cf00-4543-8998-0c6f8b880e37");
        public static Guid GuidBRAb => new Guid("8e98f52e-efa8-4542-8097-30e26532b2a9");
        public static Guid GuidBRAi => new Guid("bde5bd3c-c9cf-476b-9122-3a9b39531391");
        public static Guid GuidBRAs => new Guid("796c9325-cf88-402c-9e21-dd944da34450");
        public static Guid GuidZoneName => new Guid("721bf021-e0af-4e70-bdd9-3c2ac76499b9");
        public static Guid GuidZoneCategory => new Guid("b8c17ebf-e638-4de9-96e6-94d7495cd083");
        public static Guid GuidCommonArea => new Guid("e72ae710-6489-42c3-9027-74193cf3b768");
        public static Guid GuidOpenArea => new Guid("5931064b-a755-411e-a4ed-59aab3984ee8");
        public static Guid GuidBTABuilding => new Guid("19b4181c-3e31-430a-9caa-6f1951c65072");
        public static Guid GuidBTAApartment => new Guid("baf2a24e-233e-4322-9141-2d5ae420d7bb");


        /// <summary>
        /// The fields with four arguments omit the trailing ones; the fields that include them pass
        /// an empty string, null, true and a description text, and SharedProperty decides how those
        /// are used.
        /// </summary>
        protected SharedProperty BRA_E = new SharedProperty("BRA-e", SpecTypeId.Area, GroupTypeId.Area, GuidBRAe, "", null, true, "Her samles eksternt areal. Rom med ZoneCategory: BRA-e og samme ZoneName som Area-objektet");
        protected SharedProperty BRA_B = new SharedProperty("BRA-b", SpecTypeId.Area, GroupTypeId.Area, GuidBRAb, "", null, true, "Her samles Innglasset Balkongareal. Rom med ZoneCategory: BRA-b og samme ZoneName som Area-objektet");
        protected SharedProperty BRA_I = new SharedProperty("BRA-i", SpecTypeId.Area, GroupTypeId.Area, GuidBRAi, "", null, true, "Her samles BRA-i areal til BRA-s per Etasje");
        protected SharedProperty BRA_S = new SharedProperty("BRA-s", SpecTypeId.Area, GroupTypeId.Area, GuidBRAs);
        protected SharedProperty ZoneName = new SharedProperty("ZoneName", SpecTypeId.String.Text, GroupTypeId.Ifc, GuidZoneName);
        protected SharedProperty ZoneCategory = new SharedProperty("ZoneCategory", SpecTypeId.String.Text, GroupTypeId.Ifc, GuidZoneCategory);
        protected SharedProperty BTABygning = new SharedProperty("BTA Bygning", SpecTypeId.Area, GroupTypeId.Area, GuidBTABuilding);
        protected SharedProperty BTABoligdel = new SharedProperty("BTA Boligdel", SpecTypeId.Area, GroupTypeId.Area, GuidBTAApartment);
        protected SharedProperty OpenArea = new SharedProperty("Åpent areal", SpecTypeId.Area, GroupTypeId.Area, GuidOpenArea);
        protected SharedProperty CommonAreas = new SharedProperty("Fellesfunksjoner", SpecTypeId.Area, GroupTypeId.Area, GuidCommonArea, "", null, true, "Her samles Fellesarealer for BRA-s per Etasje");

        /// <summary>
        /// The binding lists must be set before CreateParameterSetup runs, and each category is
        /// stored as the long value of its BuiltInCategory. BRA-b is the only parameter bound to
        /// two categories, areas and levels.
        /// </summary>
        public void InitShared(Document doc)
        {
            BRA_E.BindingCategoryIds = new List<long>() { (long)BuiltInCategory.OST_Areas };
            BRA_B.BindingCategoryIds = new List<long>() { (long)BuiltInCategory.OST_Areas, (long)BuiltInCategory.OST_Levels };
            BRA_I.BindingCategoryIds = new List<long>() { (long)BuiltInCategory.OST_Levels };
            // BRA-s, BTA Bygning and BTA Boligdel go on project information, which gives one value
            // per project; BRA-i and Fellesfunksjoner go on levels.
            BRA_S.BindingCategoryIds = new List<long>() { (long)BuiltInCategory.OST_ProjectInformation };
            // ZoneName and ZoneCategory are the only text parameters and the only ones bound to
            // rooms.
            ZoneName.BindingCategoryIds = new List<long>() { (long)BuiltInCategory.OST_Rooms };
            ZoneCategory.BindingCategoryIds = new List<long>() { (long)BuiltInCategory.OST_Rooms };
            CommonAreas.BindingCategoryIds = new List<long>() { (long)BuiltInCategory.OST_Levels };
            OpenArea.BindingCategoryIds = new List<long>() { (long)BuiltInCategory.OST_Areas };
            BTABygning.BindingCategoryIds = new List<long>() { (long)BuiltInCategory.OST_ProjectInformation };
            BTABoligdel.BindingCategoryIds = new List<long>() { (long)BuiltInCategory.OST_ProjectInformation };

            List<SharedProperty> props = new List<SharedProperty>() { BRA_E, BRA_B, BRA_I, BRA_S, ZoneName, ZoneCategory, CommonAreas, OpenArea, BTABygning, BTABoligdel };
            SharedParameterUtils util = new SharedParameterUtils();
            // The setup name gets a fresh GUID, so each call passes a different name.
            util.CreateParameterSetup(doc, props, "AreaCalcuation_" + Guid.NewGuid().ToString());
        }
    }
}
