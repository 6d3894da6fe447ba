/*
 * Export drives one run from start to finish. It records the paths, creates the target folder and
 * reports the Openness setup folder. It then opens the project and reports its name and workbench.
 * Each listed device is fetched, reported, and walked as the root of a folder tree, and finally
 * the project is closed. A subclass supplies all host-specific work through the abstract
 * Implementation hooks, while this class owns the traversal, the report lines and the error
 * handling. Failures inside the tree are reported and skipped, but exceptions from opening,
 * listing or fetching devices leave Export.
 */
using GenericUnits.Utils;
using System;
using System.Collections.Generic;
using System.IO;

namespace GenericUnits.CodeExporters
{
    /// <summary>
    /// Walks a project through the Implementation members: its devices, then each device's folders
    /// and exportable units, writing each unit into the target folder with one report line.
    /// </summary>
    public abstract class GenericExporter
    {
        /// <summary>
        /// Absolute path of the target folder, set by Export. ExportFolder and GetUniqFilePath read
        /// it, so they only work once Export has started.
        /// </summary>
        private string TargetFolder;

        /// <summary>
        /// Kept as given, not made absolute, and set before OpenProjectImplementation runs so that
        /// hooks can read it.
        /// </summary>
        protected string ProjectSourcePath { get; private set; }

        protected abstract object OpenProjectImplementation(string ProjectPath);
        protected abstract bool CloseProjectImplementation(object projectInstance);
        protected abstract string[] ListDevicesImplementation(object projectInstance);
        /// <summary>
        /// Gets both the listed name and its index in the ListDevicesImplementation array, so a
        /// subclass can resolve the device by either.
        /// </summary>
        protected abstract object GetDeviceImplementation(string name, int position, object projectInstance);
        protected abstract string GetProjectNameImplementation(object projectInstance);
        protected abstract string GetDeviceNameImplementation(object deviceInstance);
        protected abstract string GetDeviceSubtypeImplementation(object deviceInstance);
        protected abstract CPUType GetDeviceCPUTypeImplementation(object deviceInstance);
        /// <summary>
        /// The keys are only used in "Not exported" report lines; the values are handed back to the
        /// hooks as parents.
        /// </summary>
        protected abstract Dictionary<string, object> EnumerateFoldersImplementation(object unknowKindParentFolder);
        protected abstract Dictionary<string, object> EnumerateExportablePOUImplementation(object unknowKindParentFolder);
        /// <summary>
        /// The out values are read only when this returns true; a null POUSCLFile means no source
        /// file was written.
        /// </summary>
        protected abstract bool ExportPOUImplementation(object POUEntity, object POUParent, string targetFolder, out string POUName, out UnitType POUType, out UnitLanguage POULangage, out bool POUProtected, out string POUXMLFile, out string POUSCLFile);
        /// <summary>
        /// May return null, which is reported as "not found".
        /// </summary>
        protected abstract string GetOpennessSetupFolderImplementation();
        protected abstract string GetWorkbenchIdentifyingStringImplementation(object projectInstance);

        /// <summary>
        /// Returns false when the project cannot be opened.
        /// </summary>
        public bool Export(string projectPath, string targetFolder)
        {
            ProjectSourcePath = projectPath;
            // CreateDirectory also succeeds when the folder exists; FullName makes later file
            // paths independent of the working directory.
            TargetFolder = Directory.CreateDirectory(targetFolder).FullName;
            // Reported before the project is opened, so it shows even when opening fails.
            OutputFormatter.OutputInformation("Openness setup folder: " + (GetOpennessSetupFolderImplementation() ?? "not found"));

            object project = OpenProjectImplementation(projectPath);
            // A null project gives false, which the entry point turns into exit code 1; nothing is
            // closed in that case.
            if (project == null)
                return false;
            OutputFormatter.OutputInformation("Project: " + GetProjectNameImplementation(project));
            OutputFormatter.OutputInformation("Workbench: " + GetWorkbenchIdentifyingStringImplementation(project));

            string[] names = ListDevicesImplementation(project);
            for (int i = 0; i < names.Length; i++)
            {
                object device = GetDeviceImplementation(names[i], i, project);
                OutputFormatter.OutputInformation("Device: " + GetDeviceNameImplementation(device) + ", subtype " + GetDeviceSubtypeImplementation(device) + ", CPU type " + GetDeviceCPUTypeImplementation(device));
                // The device itself is passed as the root folder, so both enumerate hooks must
                // accept a device as a parent.
                ExportFolder(device);
            }
            // The result of closing is ignored, and Export returns true whatever happened to
            // individual units.
            CloseProjectImplementation(project);
            return true;
        }

        /// <summary>
        /// Depth-first: a folder's own units are exported first, then each subfolder in turn, so
        /// recursion depth follows folder nesting.
        /// </summary>
        private void ExportFolder(object folder)
        {
            foreach (KeyValuePair<string, object> entry in Enumerate(EnumerateExportablePOUImplementation, folder))
            {
                // The try is per unit, so an exception from one unit is reported and the remaining
                // units and subfolders still run.
                try
                {
                    string name, xmlFile, sclFile;
                    UnitType type;
                    UnitLanguage language;
                    bool isProtected;
                    if (ExportPOUImplementation(entry.Value, folder, TargetFolder, out name, out type, out language, out isProtected, out xmlFile, out sclFile))
                        OutputFormatter.OutputInformation("Exported " + name + ": " + type + ", " + language + (isProtected ? ", protected, " : ", not protected, ") + xmlFile + (sclFile == null ? "" : ", " + sclFile));
                    else
                        OutputFormatter.OutputInformation("Not exported: " + entry.Key);
                }
                catch (Exception ex)
                {
                    OutputFormatter.OutputException(ex);
                }
            }
            // If the folder enumeration throws, Enumerate yields an empty dictionary and this
            // branch is simply skipped.
            foreach (object subfolder in Enumerate(EnumerateFoldersImplementation, folder).Values)
            {
                ExportFolder(subfolder);
            }
        }

        /// <summary>
        /// Turns an exception from an enumerate hook into a report on standard error plus an empty
        /// result, so callers see nothing to export.
        /// </summary>
        private Dictionary<string, object> Enumerate(Func<object, Dictionary<string, object>> enumerate, object folder)
        {
            try
            {
                return enumerate(folder);
            }
            catch (Exception ex)
            {
                OutputFormatter.OutputException(ex);
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// The full path of the file name in the target folder, with _1, _2 ... before the
        /// extension while the name is taken.
        /// </summary>
        protected string GetUniqFilePath(string fileName)
        {
            string path = Path.Combine(TargetFolder, fileName);
            // Each retry builds from the original name, so suffixes do not pile up: with Pump.xml
            // and Pump_1.xml taken, this gives Pump_2.xml. The file itself is not created here.
            for (int i = 1; File.Exists(path); i++)
                path = Path.Combine(TargetFolder, Path.GetFileNameWithoutExtension(fileName) + "_" + i + Path.GetExtension(fileName));
            return path;
        }
    }
}
