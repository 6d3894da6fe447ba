// Stand-in for the TIA Portal V13 Openness API (Siemens.Engineering), a host program that is not
// on these machines. It reads a project from a small XML file: each element is one engineering
// object, each attribute fills the property of its name. Only the members that V13Exporter calls.
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Siemens.Engineering
{
    public enum TiaPortalMode
    {
        WithoutUserInterface
    }

    [Flags]
    public enum ExportOptions
    {
        WithDefaults = 1,
        WithReadOnly = 2
    }

    public interface IEngineeringObject
    {
    }

    public interface IEngineeringInstance : IEngineeringObject
    {
        IEngineeringObject Parent { get; }
    }

    /// <summary>
    /// An object read from one element of the project file; its Parent is the object that holds it.
    /// </summary>
    public abstract class EngineeringObject : IEngineeringInstance
    {
        internal XElement Element;

        public IEngineeringObject Parent { get; private set; }

        public string Name => Attribute("Name");

        internal string Attribute(string name) => (string)Element.Attribute(name);

        internal List<T> Items<T>(string elementName) where T : EngineeringObject, new()
        {
            return Element.Elements(elementName).Select(e => new T { Element = e, Parent = this }).ToList();
        }
    }

    public abstract class ExportableObject : EngineeringObject
    {
        /// <summary>
        /// Writes the object's element as an XML document.
        /// </summary>
        public void Export(string path, ExportOptions options)
        {
            // The options are ignored and the stored element is written as is, whereas Openness
            // uses them to decide whether default and read-only values go into the exported
            // SimaticML.
            new XDocument(Element).Save(path);
        }
    }

    public class TiaPortal : IDisposable
    {
        /// <summary>
        /// The mode is ignored and no process starts here, whereas constructing a TiaPortal in
        /// Openness starts a Portal instance.
        /// </summary>
        public TiaPortal(TiaPortalMode mode)
        {
        }

        public ProjectComposition Projects { get; } = new ProjectComposition();

        public TiaPortalProcess GetCurrentProcess()
        {
            return new TiaPortalProcess();
        }

        /// <summary>
        /// Empty here, whereas in Openness disposing the TiaPortal closes the Portal instance it
        /// started.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class TiaPortalProcess
    {
        public string Version => "V13 SP1";
    }

    public class ProjectComposition
    {
        public Project Open(string path)
        {
            if (!path.EndsWith(".ap13", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The project " + path + " must be upgraded to V13 before it can be opened.");
            return new Project { Element = XDocument.Load(path).Root, Path = path };
        }
    }

    public class Project : EngineeringObject
    {
        public string Path { get; internal set; }

        public DeviceAggregation Devices => new DeviceAggregation(Items<Device>("Device"));

        public DeviceUserFolderAggregation DeviceFolders => new DeviceUserFolderAggregation(Items<DeviceUserFolder>("DeviceFolder"));

        public void Close()
        {
            // The file was read whole at Open: nothing stays open.
        }
    }
}

namespace Siemens.Engineering.HW
{
    public interface IDeviceItem
    {
    }

    public class Device : EngineeringObject
    {
        public string TypeName => Attribute("TypeName");

        public string Subtype => Attribute("Subtype");

        public bool IsCentral => (bool?)Element.Attribute("IsCentral") ?? false;

        public IEnumerable<IDeviceItem> DeviceItems => Items<ControllerTarget>("ControllerTarget");
    }

    public class DeviceAggregation : List<Device>
    {
        internal DeviceAggregation(IEnumerable<Device> devices) : base(devices)
        {
        }
    }

    public class DeviceUserFolder : EngineeringObject
    {
        public DeviceAggregation Devices => new DeviceAggregation(Items<Device>("Device"));

        public DeviceUserFolderAggregation Folders => new DeviceUserFolderAggregation(Items<DeviceUserFolder>("DeviceFolder"));
    }

    public class DeviceUserFolderAggregation : List<DeviceUserFolder>
    {
        internal DeviceUserFolderAggregation(IEnumerable<DeviceUserFolder> folders) : base(folders)
        {
        }
    }

    public class ControllerTarget : EngineeringObject, IDeviceItem
    {
        public ProgramblockSystemFolder ProgramblockFolder => Items<ProgramblockSystemFolder>("ProgramblockFolder").FirstOrDefault();

        public ControllerTagFolder ControllerTagFolder => Items<ControllerTagFolder>("ControllerTagFolder").FirstOrDefault();

        public ControllerDatatypeFolder ControllerDatatypeFolder => Items<ControllerDatatypeFolder>("ControllerDatatypeFolder").FirstOrDefault();
    }
}

namespace Siemens.Engineering.SW
{
    public enum BlockType
    {
        DB, FC, FB, OB
    }

    public enum ProgrammingLanguage
    {
        Undef, STL, LAD, FBD, SCL, DB, GRAPH
    }

    public interface IBlock
    {
        string Name { get; }
        BlockType Type { get; }
        ProgrammingLanguage ProgrammingLanguage { get; }
        bool IsKnowHowProtected { get; }
        void Export(string path, ExportOptions options);
    }

    /// <summary>
    /// A block; Type and ProgrammingLanguage hold a member's name or number, its text is its source.
    /// </summary>
    public class Block : ExportableObject, IBlock
    {
        public BlockType Type => (BlockType)Enum.Parse(typeof(BlockType), Attribute("Type"));

        public ProgrammingLanguage ProgrammingLanguage => (ProgrammingLanguage)Enum.Parse(typeof(ProgrammingLanguage), Attribute("ProgrammingLanguage"));

        public bool IsKnowHowProtected => (bool?)Element.Attribute("IsKnowHowProtected") ?? false;
    }

    /// <summary>
    /// A data block; its dates are given back in local time.
    /// </summary>
    public class DataBlock : Block
    {
        public int Number => (int)Element.Attribute("Number");

        public string InstanceOfName => Attribute("InstanceOfName");

        public int InstanceOfNumber => (int)Element.Attribute("InstanceOfNumber");

        public string InstanceOfType => Attribute("InstanceOfType");

        public string MemoryLayout => Attribute("MemoryLayout");

        public DateTime CreationDate => Date("CreationDate");

        public DateTime CodeModifiedDate => Date("CodeModifiedDate");

        public DateTime CompileDate => Date("CompileDate");

        private DateTime Date(string name) => XmlConvert.ToDateTime(Attribute(name), XmlDateTimeSerializationMode.Local);
    }

    public class BlockFolder : EngineeringObject
    {
        public IEnumerable<IBlock> Blocks => Items<Block>("Block").Concat<IBlock>(Items<DataBlock>("DataBlock"));

        public List<BlockFolder> Folders => Items<BlockFolder>("Folder");

        /// <summary>
        /// Writes the source text of each block to the path.
        /// </summary>
        public void GenerateSourceFromBlocks(IEnumerable<IBlock> blocks, string path)
        {
            // Copies each block's stored element text, and every block must be a Block; Openness
            // instead generates the source text from the blocks themselves.
            File.WriteAllLines(path, blocks.Select(b => ((Block)b).Element.Value));
        }
    }

    public class ProgramblockSystemFolder : BlockFolder
    {
        public SystemblockSystemFolder SystemFolder => Items<SystemblockSystemFolder>("SystemFolder").FirstOrDefault();
    }

    public class SystemblockSystemFolder : BlockFolder
    {
    }

    public class ControllerTagFolder : EngineeringObject
    {
        public List<ControllerTagTable> TagTables => Items<ControllerTagTable>("TagTable");

        public List<ControllerTagFolder> Folders => Items<ControllerTagFolder>("Folder");
    }

    public class ControllerTagTable : ExportableObject
    {
    }

    public class ControllerDatatypeFolder : EngineeringObject
    {
        public List<ControllerDatatype> Datatypes => Items<ControllerDatatype>("Datatype");

        public List<ControllerDatatypeFolder> Folders => Items<ControllerDatatypeFolder>("Folder");
    }

    public class ControllerDatatype : ExportableObject
    {
    }
}
