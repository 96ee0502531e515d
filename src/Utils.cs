/*
 * Static helpers for the Revit host: a vector parallelism test, upkeep of the per-document
 * family-to-P&ID-class mapping when a family is reloaded, and launching help. The two mapping
 * helpers read and write the pipe accessory and mechanical mapping tables through
 * PnIDDataStorageUtils. IsFamilyCachedInSettings finds the class name for a family name, and
 * UpdateSettingsDataFromReloadFamily stores that name under the reloaded family's new id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PnIDModeler.Models;
using PnIDModeler.ViewModels;
using RevitModelingHost.RevitHelpers;
using RevitModelingHost.ViewModels;

namespace RevitModelingHost
{
    static class Utils
    {
        /// <summary>
        /// Treats opposite directions as parallel by flipping one unit vector when the dot product
        /// is negative, so (1,0,0) against (-2,0,0) gives true. A zero-length vector is never
        /// parallel to anything.
        /// </summary>
        public static bool IsParallelTo(this XYZ thisVect, XYZ vec, double tol)
        {
            if (thisVect.IsZeroLength() || vec.IsZeroLength())
            {
                return false;
            }
            XYZ thisNormalized = thisVect.Normalize();
            XYZ vecNormalized = vec.Normalize();
            if (thisNormalized.DotProduct(vecNormalized) < 0)
            {
                thisNormalized = thisNormalized * (-1.0);
            }
            return thisNormalized.IsAlmostEqualTo(vecNormalized, tol);
        }

        #region reload family

        /// <summary>
        /// Searches the pipe accessory mappings first, then the mechanical ones, and returns the
        /// first mapped element whose name equals famName. pnidClassName stays empty when nothing
        /// matches or when the document is null or a family document.
        /// </summary>
        public static bool IsFamilyCachedInSettings(Document doc, string famName, out string pnidClassName)
        {
            pnidClassName = string.Empty;
            if (doc == null) return false;
            if (doc.IsFamilyDocument) return false;
            IDictionary<ElementId, string> dict = PnIDDataStorageUtils.GetObjectMappingData(doc, TabbedObjectMappingViewModel.MappingType.ePipeAccessory);
            foreach (ElementId eid in dict.Keys)
            {
                Element elem = doc.GetElement(eid);
                if (elem != null && elem.Name == famName)
                {
                    pnidClassName = dict[eid];
                    return true;
                }
            }

            IDictionary<ElementId, string> dict1 = PnIDDataStorageUtils.GetObjectMappingData(doc,
                TabbedObjectMappingViewModel.MappingType.eMechanical);
            foreach (ElementId eid in dict1.Keys)
            {
                Element elem = doc.GetElement(eid);
                if (elem != null && elem.Name == famName)
                {
                    pnidClassName = dict1[eid];
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Does nothing for invalid or equal ids, for family documents, or when the new element is
        /// not a Family. Only pipe accessory and mechanical equipment families are written. The
        /// entry for newId is added or overwritten with the given class name, and the whole table
        /// is written back.
        /// </summary>
        public static void UpdateSettingsDataFromReloadFamily(Document doc, ElementId originalId, ElementId newId, string pnidClassName)
        {
            if (doc == null || originalId == ElementId.InvalidElementId 
                || newId == ElementId.InvalidElementId || originalId == newId) return;
            
            if (doc.IsFamilyDocument) return;

            Family fam = doc.GetElement(newId) as Family;
            if (fam != null)
            {
                if (fam.FamilyCategoryId == new ElementId(BuiltInCategory.OST_PipeAccessory))
                {
                    IDictionary<ElementId, string> dict = PnIDDataStorageUtils.GetObjectMappingData(doc,
                        TabbedObjectMappingViewModel.MappingType.ePipeAccessory);
                    dict[newId] = pnidClassName;
                    PnIDDataStorageUtils.SetObjectMappingData(doc,
                        TabbedObjectMappingViewModel.MappingType.ePipeAccessory, dict);
                }
                else if (fam.FamilyCategoryId == new ElementId(BuiltInCategory.OST_MechanicalEquipment))
                {
                    IDictionary<ElementId, string> dict = PnIDDataStorageUtils.GetObjectMappingData(doc,
                        TabbedObjectMappingViewModel.MappingType.eMechanical);
                    dict[newId] = pnidClassName;
                    PnIDDataStorageUtils.SetObjectMappingData(doc,
                        TabbedObjectMappingViewModel.MappingType.eMechanical, dict);
                }
            }
        }


        #region help method
        /// <summary>
        /// Default a help result
        /// </summary>
        public static void LaunchHelp(string productName, Guid helpPageGuid)
        {
            // Three-letter Windows language codes. Any language not in the list below falls back
            // to ENU, so ITA becomes ENU.
            string language = Thread.CurrentThread.CurrentUICulture.ThreeLetterWindowsLanguageName;

            //default to English
            if (language != "ENU"
                && language != "CHS"
                && language != "DEU"
                && language != "FRA"
                && language != "JPN"
                && language != "KOR"
                && language != "RUS")
                language = "ENU";

            // The URL path uses the version number of the running Revit application.
            string version = GlobalInfo.s_UIApplication.Application.VersionNumber;

            // Now create the URL to use - it will look something like this:
            // http://help.autodesk.com/view/RVT/2015/ENU/?guid=GUID-58580330-BDF0-4A01-BE91-F780691E6D3A
            string url = @"http://help.autodesk.com/view/";
            // The guid is converted to upper case and prefixed with GUID-.
            url += productName + @"/" + version + @"/" + language + @"/" +
                      @"?guid=GUID-" + helpPageGuid.ToString().ToUpper();

            // Launch the help URL.
            ContextualHelp ch = new Autodesk.Revit.UI.ContextualHelp(ContextualHelpType.Url, url);
            ch.Launch();

            return;
        }

        /// <summary>
        /// A sample function to launch a help in revit online help
        /// </summary>
        /// <param name="contextId"></param>
        public static void LaunchRevitHelp(string contextId)
        {
            //The contextID can be F1_ProjectUnitsDialog/F1_Contents etc
            Autodesk.Revit.UI.ContextualHelp ch = new Autodesk.Revit.UI.ContextualHelp(
                Autodesk.Revit.UI.ContextualHelpType.ContextId, contextId);
            // Opens help by context id instead of by URL.
            ch.Launch();
        }

        #endregion

        #endregion
    }
}
