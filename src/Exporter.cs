/*
 * Exports the contents of a TIA Portal project through the Openness API by filling in the hooks of
 * GenericExporter. Opening a project first builds a ZAP13 archive of it in the temp folder. It
 * then starts a portal without user interface and opens the project, keeping the portal in a field
 * until close. Listing devices collects each central device with a controller target into a field,
 * and later device lookups index that list by position. Folder and item enumeration go from a
 * device's controller target down to blocks, tag tables and datatypes, plus a marker folder that
 * stands for the archive. Each item is then exported to XML (and to SCL source for SCL blocks),
 * and the pending archive is moved to the output.
 */
using GenericUnits;
using GenericUnits.CodeExporters;
using GenericUnits.Utils;
using DramevioLib;
using Microsoft.Win32;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace V13Exporter
{
    class Exporter : GenericExporter
    {
        /// <summary>
        /// Marker type with no state. An instance stands for the ZAP13 archive in folder and item
        /// enumerations, and ExportPOUImplementation recognises it by its type in order to move the
        /// archive.
        /// </summary>
        protected class ZAP13Folder
        {
            public ZAP13Folder()
            {
            }
        }
        /// <summary>
        /// Path of the temp ZAP13 archive. Null means no archive is waiting, either because
        /// building it failed or because an export has already moved it.
        /// </summary>
        private string Zap13Location = null;
        /// <summary>
        /// Devices found by ListDevicesImplementation. GetDeviceImplementation indexes into this
        /// list, so its order defines the device positions.
        /// </summary>
        private List<Siemens.Engineering.HW.Device> Devices;
        /// <summary>
        /// Portal session opened in OpenProjectImplementation. CloseProjectImplementation and
        /// GetWorkbenchIdentifyingStringImplementation rely on it being set first.
        /// </summary>
        private TiaPortal Tia;

        public Exporter()
        {
            Devices = new List<Siemens.Engineering.HW.Device>();
            Tia = null;
        }

        /// <summary>
        /// Builds the archive only when none is pending, so an earlier failed build (location reset
        /// to null) is attempted again on the next open. A build failure is logged but does not
        /// stop the Openness open. Returns the Project on success and null otherwise.
        /// </summary>
        protected override object OpenProjectImplementation(string ProjectPath)
        {
            // Ensure we have the customer ID somewhere on the system for Zap13 generation
            if (!GenericDefaultEntryPoint.EnsurePresenceOfCustomerIDFile())
            {
                // Returning null here skips both the archive build and the Openness open.
                OutputFormatter.OutputFatalError("Cannot find SiemensTIAOpennessCustomerID.xml file and therefore unable to proceed. Please set it up using the GUI.");
                return null;
            }
            // Generate Zap13
            if (Zap13Location == null)
            {
                try
                {
                    // A random name in the temp folder; no file is created before the archive.
                    Zap13Location = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".zip");

                    ZAP13Builder Zap13Builder = new ZAP13Builder(ProjectPath);
                    Zap13Builder.Build(Zap13Location);
                }
                catch (Exception Ex)
                {
                    OutputFormatter.OutputException(Ex);
                    // Resetting the location makes the ZAP13 export branch skip, because that
                    // branch checks for an empty location.
                    Zap13Location = null;
                }
            }
            // Openness API
            try
            {
                Tia = new TiaPortal(TiaPortalMode.WithoutUserInterface);
                Project Prj = Tia.Projects.Open(ProjectPath);
                return Prj;
            }
            catch (Exception Ex)
            {
                // The message is matched case-insensitively by lowering it. Other messages are
                // only reported as information, and the method still falls through to return null.
                OutputFormatter.OutputInformation("Openness tells: " + Ex.Message);
                if (Ex.Message.ToLower().Contains("must be upgraded"))
                {
                    OutputFormatter.OutputFatalError("Your project is not saved in the TIA Portal V14 SP1 format, Openness requires you to update the project before export");
                }
                else if (Ex.Message.ToLower().Contains("file locked"))
                {
                    OutputFormatter.OutputFatalError("Your project is already open in another application, please close it before export");
                }
            }

            // not supported...
            return null;
        }

        /// <summary>
        /// Closes the project while its portal is still alive, then disposes the portal. Any
        /// failure is logged and reported as false. This includes a projectInstance that is not a
        /// Project, where the as-cast gives null and calling Close on it throws.
        /// </summary>
        protected override bool CloseProjectImplementation(object projectInstance)
        {
            try
            {
                Project Prj = projectInstance as Project;
                Prj.Close();
                Tia.Dispose();
            }
            catch (Exception ex)
            {
                OutputFormatter.OutputException(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the first device item that is a ControllerTarget, but only for central devices.
        /// Because IsCentral is tested alongside each item, a non-central device always yields
        /// null.
        /// </summary>
        private ControllerTarget GetTarget(Device d)
        {
            foreach (IDeviceItem DI in d.DeviceItems)
            {
                ControllerTarget TT = DI as ControllerTarget;
                if (d.IsCentral && TT != null)
                    return TT;
            }
            return null;
        }

        /// <summary>
        /// Dispatches on the runtime type. A DeviceAggregation contributes its devices that have a
        /// target, a DeviceUserFolderAggregation is descended into, and any other value adds
        /// nothing. Matches are appended to the Devices field rather than to plcs.
        /// </summary>
        private void retrieveAllDevices(ref List<Device> plcs, dynamic elementToExplore)
        {
            if (elementToExplore is DeviceAggregation)
            {
                foreach (Device device in (DeviceAggregation)elementToExplore)
                {
                    if (GetTarget(device) != null)
                        Devices.Add(device);
                }
            }
            else if (elementToExplore is DeviceUserFolderAggregation)
            {
                // Folder contents are walked through dynamic access: each user folder's Devices
                // and Folders are explored recursively, to any depth.
                foreach (dynamic DeviceFolder in (DeviceUserFolderAggregation)elementToExplore)
                {
                    retrieveAllDevices(ref plcs, DeviceFolder.Devices);
                    retrieveAllDevices(ref plcs, DeviceFolder.Folders);
                }
            }
        }

        /// <summary>
        /// Fills Devices from top-level devices first and then from device folders, and returns the
        /// names in that same order. Index i of the result therefore matches position i in
        /// GetDeviceImplementation. For example, two top-level PLCs and one in a folder give a
        /// three-element array with the folder device last. These are device names, not target
        /// names.
        /// </summary>
        protected override string[] ListDevicesImplementation(object projectInstance)
        {
            Project Prj = projectInstance as Project;
            retrieveAllDevices(ref Devices, Prj.Devices);
            retrieveAllDevices(ref Devices, Prj.DeviceFolders);

            string[] result = new string[Devices.Count];

            for (int i = 0; i < Devices.Count; i++)
            {
                result[i] = Devices[i].Name;
            }
            return result;
        }

        /// <summary>
        /// Only position is used; name and projectInstance are ignored. The position must therefore
        /// come from the order of the list returned by ListDevicesImplementation.
        /// </summary>
        protected override object GetDeviceImplementation(string name, int position, object projectInstance)
        {
            return Devices[position];
        }

        protected override string GetProjectNameImplementation(object projectInstance)
        {
            Project Prj = projectInstance as Project;
            return Path.GetFileNameWithoutExtension(Prj.Path);
        }

        protected override string GetDeviceNameImplementation(object deviceInstance)
        {
            Device d = deviceInstance as Device;

            // Prefers the controller target's name, and falls back to the device's own name when
            // it has no central target.
            ControllerTarget t = GetTarget(d);
            if (t == null)
                return d.Name;
            return t.Name;
        }

        protected override string GetDeviceSubtypeImplementation(object deviceInstance)
        {
            Device d = deviceInstance as Device;

            return d.Subtype;
        }

        protected override CPUType GetDeviceCPUTypeImplementation(object deviceInstance)
        {
            Device d = deviceInstance as Device;

            // Uses a case-sensitive substring test on the type name, so any type name without "S7"
            // is reported as M7.
            return d.TypeName.Contains("S7") ? CPUType.S7 : CPUType.M7;
        }

        /// <summary>
        /// For a device, returns the fixed entries "DataTypes" and "Tags", the program block folder
        /// under its own name, and the archive marker. The marker is added even when the device has
        /// no target. For any other folder, returns its subfolders keyed by name, plus its system
        /// folder when that property exists.
        /// </summary>
        protected override Dictionary<string, object> EnumerateFoldersImplementation(object unknowKindParentFolder)
        {
            dynamic d = unknowKindParentFolder;
            Dictionary<string, object> folders = new Dictionary<string, object>();
            if (d is Siemens.Engineering.HW.Device)
            {
                ControllerTarget target = GetTarget(d);
                if (target != null)
                {
                    folders.Add("DataTypes", target.ControllerDatatypeFolder);
                    folders.Add("Tags", target.ControllerTagFolder);
                    folders.Add(target.ProgramblockFolder.Name, target.ProgramblockFolder);
                }

                // Add also ZAP13
                folders.Add("Siemens Export ZAP13", new ZAP13Folder());
            }
            else
            {
                // The system folder is added without the duplicate-name guard used for subfolders.
                if (DramevioLib.Introspection.PropertyAvailable(d, "Folders") && d.Folders.Count > 0)
                {
                    foreach (var folder in d.Folders)
                    {
                        try
                        {
                            // A duplicate name makes Dictionary.Add throw. The exception is
                            // logged, that folder is skipped, and the loop goes on with the next
                            // one.
                            folders.Add(folder.Name, folder);
                        }
                        catch (Exception ex)
                        {
                            GenericUnits.Utils.OutputFormatter.OutputException(ex);
                        }
                    }
                }
                if (DramevioLib.Introspection.PropertyAvailable(d, "SystemFolder"))
                {
                    folders.Add(d.SystemFolder.Name, d.SystemFolder);
                }
            }
            return folders;
        }

        /// <summary>
        /// For a device, the items are collected from its controller target. Blocks, tag tables and
        /// datatypes share one dictionary keyed by name, so a name repeated among them makes Add
        /// throw out of this method. A ZAP13Folder instance is returned under "Siemens ZAP13" so
        /// that it reaches ExportPOUImplementation.
        /// </summary>
        protected override Dictionary<string, object> EnumerateExportablePOUImplementation(object unknowKindParentFolder)
        {
            // Try to get the target directly without resorting to enumerate the folder.
            dynamic d = unknowKindParentFolder;
            if (d is Siemens.Engineering.HW.Device)
            {
                d = GetTarget(d);
            }

            Dictionary<string, object> foldersAndBlocs = new Dictionary<string, object>();
            if (DramevioLib.Introspection.PropertyAvailable(d, "Blocks"))
            {
                foreach (var item in d.Blocks)
                {
                    IBlock block = (IBlock)item;
                    foldersAndBlocs.Add(block.Name, block);
                }
            }
            if (DramevioLib.Introspection.PropertyAvailable(d, "TagTables"))
            {
                foreach (var item in d.TagTables)
                {
                    ControllerTagTable tab = (ControllerTagTable)item;
                    foldersAndBlocs.Add(tab.Name, tab);
                }
            }
            if (DramevioLib.Introspection.PropertyAvailable(d, "Datatypes"))
            {
                foreach (var item in d.Datatypes)
                {
                    foldersAndBlocs.Add(item.Name, item);
                }
            }

            if (d is ZAP13Folder)
                foldersAndBlocs.Add("Siemens ZAP13", d);

            return foldersAndBlocs;
        }

        /// <summary>
        /// Maps the Openness programming language to the exporter's language. Several enum values,
        /// named and numeric, collapse onto one language, and Undef is reported as a recognition
        /// error. Any value not listed falls through to ZAP13.
        /// </summary>
        private UnitLanguage GetStandardLanguage(ProgrammingLanguage language)
        {
            switch (language)
            {
                case (ProgrammingLanguage)8:
                    return UnitLanguage.STL_FB;
                case ProgrammingLanguage.DB:
                case (ProgrammingLanguage)7:
                case (ProgrammingLanguage)12:
                case (ProgrammingLanguage)18:
                    return UnitLanguage.DB;
                case ProgrammingLanguage.SCL:
                    return UnitLanguage.SCL;
                case (ProgrammingLanguage)9:
                    return UnitLanguage.UNDEFINED;
                case ProgrammingLanguage.STL:
                case (ProgrammingLanguage)15:
                    return UnitLanguage.STL;
                case ProgrammingLanguage.Undef:
                    return UnitLanguage.ErrorInUnitLanguageRecognition;
                case ProgrammingLanguage.FBD:
                case (ProgrammingLanguage)10:
                case (ProgrammingLanguage)17:
                case (ProgrammingLanguage)20:
                    return UnitLanguage.FBD;
                case ProgrammingLanguage.LAD:
                case (ProgrammingLanguage)11:
                case (ProgrammingLanguage)16:
                case (ProgrammingLanguage)19:
                    return UnitLanguage.LAD;
                case (ProgrammingLanguage)21:
                    return UnitLanguage.CFC;
                case (ProgrammingLanguage)22:
                    return UnitLanguage.VISU;
                case ProgrammingLanguage.GRAPH:
                case (ProgrammingLanguage)23:
                case (ProgrammingLanguage)24:
                case (ProgrammingLanguage)25:
                case (ProgrammingLanguage)26:
                    return UnitLanguage.GRAPH;
                case (ProgrammingLanguage)14:
                    return UnitLanguage.HiGraph;
                default:
                    return UnitLanguage.ZAP13;
            }
        }

        /// <summary>
        /// Maps a block's type to a unit type. Non-blocks and block types that are not listed are
        /// reported as ZAP13.
        /// </summary>
        private UnitType GetStandardPOUType(Object POUEntity)
        {
            if (POUEntity is IBlock)
            {
                IBlock bl = POUEntity as IBlock;
                switch (bl.Type)
                {
                    case BlockType.DB:
                        return UnitType.DB;
                    case BlockType.FC:
                    case (BlockType)5:
                    case (BlockType)8:
                        return UnitType.FC;
                    case BlockType.FB:
                    case (BlockType)6:
                        return UnitType.FB;
                    case BlockType.OB:
                        return UnitType.OB;
                    case (BlockType)7:
                    case (BlockType)9:
                        return UnitType.DataType;
                }
            }
            return UnitType.ZAP13;
        }

        /// <summary>
        /// Walks up the Parent chain starting from the block itself. Returns true as soon as any
        /// level is a SystemblockSystemFolder, and false when the chain ends at null. Each level
        /// must be an IEngineeringInstance for the cast to succeed.
        /// </summary>
        protected bool IsSystemBlock(IEngineeringObject Block)
        {
            IEngineeringObject ElObj = Block;

            while (ElObj != null)
            {
                if (ElObj is SystemblockSystemFolder)
                    return true;
                ElObj = ((IEngineeringInstance)ElObj).Parent;
            }

            return false;
        }

        protected override bool ExportPOUImplementation(object POUEntity, object POUParent, string targetFolder, out string POUName, out UnitType POUType, out UnitLanguage POULangage, out bool POUProtected, out string POUXMLFile, out string POUSCLFile)
        {
            // The out values start as recognition errors or null, so a path that returns false
            // without setting them reports those values.
            POUName = null;
            POUType = UnitType.ErrorInUnitTypeRecognition;
            POULangage = UnitLanguage.ErrorInUnitLanguageRecognition;
            POUXMLFile = null;
            POUSCLFile = null;
            POUProtected = false;

            // Branches are tested in order: the archive marker, a know-how-protected system data
            // block, other blocks, tag tables, then datatypes. Each returned file path is reduced
            // to its file name before the method returns.
            if (POUEntity is Exporter.ZAP13Folder)
            {
                // When the archive is missing, because the build failed or it was already moved,
                // control falls to the final "Nothing" report and the method returns false.
                if (!string.IsNullOrEmpty(Zap13Location))
                {
                    POUName = "Siemens ZAP13";
                    POUType = UnitType.ZAP13;
                    POULangage = UnitLanguage.ZAP13;
                    // The archive takes the project file's base name with a .zap13 extension
                    // before GetUniqFilePath resolves it. For example, a project file named Line
                    // with any extension gives Line.zap13.
                    POUXMLFile = GetUniqFilePath(Path.GetFileNameWithoutExtension(ProjectSourcePath) + ".zap13");
                    POUProtected = false;
                    // Moving the archive consumes the temp file, so Zap13Location is reset and a
                    // second ZAP13 folder is not exported.
                    File.Move(Zap13Location, POUXMLFile);
                    Zap13Location = null;
                    POUXMLFile = Path.GetFileName(POUXMLFile);
                    return true;
                }
            }
            else if (POUEntity is DataBlock && IsSystemBlock(POUEntity as IEngineeringObject) && (POUEntity as DataBlock).IsKnowHowProtected)
            {
                DataBlock dt = POUEntity as DataBlock;
                POUName = dt.Name;
                POUType = UnitType.DB;
                POULangage = UnitLanguage.DB;
                POUXMLFile = GetUniqFilePath(dt.Name + ".xml");
                POUProtected = true;

                // In this branch the block is not exported through Openness. Instead the XML is
                // built from an embedded template whose placeholders are filled from the block's
                // metadata, and numbers are turned into text by concatenating them with an empty
                // string.
                string content = Properties.Resources.db_template;
                // The same pattern is used for all four dates, written in UTC with a literal 'Z'.
                content = content.Replace("{{Created}}", DateTime.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"))
                                 .Replace("{{CodeModifiedDate}}", dt.CodeModifiedDate.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"))
                                 .Replace("{{CompileDate}}", dt.CompileDate.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"))
                                 .Replace("{{CreationDate}}", dt.CreationDate.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"))
                                 .Replace("{{InstanceOfName}}", dt.InstanceOfName)
                                 .Replace("{{InstanceOfNumber}}", "" + dt.InstanceOfNumber)
                                 .Replace("{{InstanceOfType}}", dt.InstanceOfType)
                                 .Replace("{{Name}}", dt.Name)
                                 .Replace("{{MemoryLayout}}", "" + dt.MemoryLayout)
                                 .Replace("{{Number}}", "" + dt.Number);
                System.IO.File.WriteAllText(POUXMLFile, content, System.Text.Encoding.UTF8);
                POUXMLFile = Path.GetFileName(POUXMLFile);
                return true;
            }
            else if (POUEntity is IBlock)
            {
                IBlock localPOU = POUEntity as IBlock;
                POUName = localPOU.Name;
                POUType = GetStandardPOUType(POUEntity);
                // Protected system blocks that are not data blocks (the previous branch took
                // those) are reported as ZAP13 and protected. No file is written and false is
                // returned.
                if (IsSystemBlock(localPOU as IEngineeringObject) && localPOU.IsKnowHowProtected)
                {
                    POULangage = UnitLanguage.ZAP13;
                    POUProtected = true;
                    return false;
                }
                POULangage = GetStandardLanguage(localPOU.ProgrammingLanguage);
                POUProtected = localPOU.IsKnowHowProtected;
                // Export the embedded block
                string localPOUExportFile = GetUniqFilePath(localPOU.Name + ".xml");
                localPOU.Export(localPOUExportFile, ExportOptions.WithDefaults | ExportOptions.WithReadOnly);
                POUXMLFile = Path.GetFileName(localPOUExportFile);

                // If the POU is a SCL block, generate the source from it for viewing purposes only
                if (POULangage == UnitLanguage.SCL)
                {
                    IEnumerable<Siemens.Engineering.SW.IBlock> BlockList = new Siemens.Engineering.SW.IBlock[] { localPOU };
                    string localPOUExportSCLFile = GetUniqFilePath(localPOU.Name + ".SCL");
                    ((dynamic)POUParent).GenerateSourceFromBlocks(BlockList, localPOUExportSCLFile);
                    POUSCLFile = Path.GetFileName(localPOUExportSCLFile);
                }
                return true;
            }
            else if (POUEntity is ControllerTagTable)
            {
                OutputFormatter.OutputInformation("ControllerTagTable");
                ControllerTagTable tagTable = POUEntity as ControllerTagTable;
                POUName = tagTable.Name;
                // Tag tables and datatypes are exported to XML the same way as blocks, differing
                // only in the unit type and language reported.
                POUType = UnitType.TAG;
                POULangage = UnitLanguage.XML;
                string localPOUExportFile = GetUniqFilePath(tagTable.Name + ".xml");
                tagTable.Export(localPOUExportFile, ExportOptions.WithDefaults | ExportOptions.WithReadOnly);
                POUXMLFile = Path.GetFileName(localPOUExportFile);
                return true;
            }
            else if (POUEntity is ControllerDatatype)
            {
                OutputFormatter.OutputInformation("ControllerDatatype");
                ControllerDatatype datatype = POUEntity as ControllerDatatype;
                POUName = datatype.Name;
                POUType = UnitType.DataType;
                POULangage = UnitLanguage.TYPE;
                string localPOUExportFile = GetUniqFilePath(datatype.Name + ".xml");
                datatype.Export(localPOUExportFile, ExportOptions.WithDefaults | ExportOptions.WithReadOnly);
                POUXMLFile = Path.GetFileName(localPOUExportFile);
                return true;
            }

            // Reached by entity types that no branch handles, and by the marker when no archive is
            // pending.
            OutputFormatter.OutputInformation("Nothing");

            return false;
        }

        public static string GetOpennessFolder()
        {
            // Looks up the Openness install under the 32-bit registry node first, then under the
            // native path.
            var opennessRegkey = Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\Wow6432Node\Siemens\Automation\_InstalledSW\TIAP13\TIA_Opns") ??
                Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\Siemens\Automation\_InstalledSW\TIAP13\TIA_Opns");

            if (opennessRegkey == null)
            {
                return null;
            }
            // The Path value is joined to "PublicAPI" by plain concatenation, so it must end with
            // a separator for the result to name a subfolder.
            var opennessDir = opennessRegkey.GetValue("Path") + "PublicAPI";
            var publicAPIList = Directory.EnumerateDirectories(opennessDir);

            // Returns the first subdirectory the enumeration yields, or null when there is none.
            return (publicAPIList.Count() >= 1
                ? publicAPIList.ElementAt(0)
                : null);
        }

        protected override string GetOpennessSetupFolderImplementation()
        {
            return GetOpennessFolder();
        }

        protected override string GetWorkbenchIdentifyingStringImplementation(object projectInstance)
        {
            // Uses the portal opened in OpenProjectImplementation and removes every space from its
            // process version, so a version with spaces becomes one token.
            string version = Tia.GetCurrentProcess().Version;
            return version.Replace(" ", "");
        }
    }
}
