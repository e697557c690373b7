/*
 * Loads a module list from a YAML text file and reports the dependency names listed for a named
 * module. Instances come from ReadFromFile, which fills contents; GetModuleDependencies only reads
 * it.
 */
using System;
using System.Linq;
using NiceIO;
using SharpYaml.Serialization;

public class ModuleAsset
{
    public PlatformModuleSetup contents;

    public string[] GetModuleDependencies(string module)
    {
        // First throws InvalidOperationException when no entry has exactly this name; if names
        // repeat, the earliest entry wins.
        return contents.modules.First(m => m.name == module).dependencies;
    }

    public static ModuleAsset ReadFromFile(NPath path)
    {
        var data = path.ReadAllText();
        var lines = data.Split('\n');
        // Drops the first three lines and rejoins the rest with newlines. Aggregate throws on an
        // empty sequence, so text that splits into three or fewer pieces fails here.
        var content = lines.Skip(3).Aggregate((buff, s) => buff + "\n" + s);

        var ser = new Serializer();

        var contents = ser.Deserialize<Contents>(content);

        // Rejects both a null document and a missing PlatformModuleSetup mapping, so an instance
        // built here never has null contents.
        if (contents == null || contents.PlatformModuleSetup == null)
            throw new InvalidOperationException($"Invalid modules asset file: {path}");

        return new ModuleAsset {contents = contents.PlatformModuleSetup};
    }

    class Contents
    {
        public PlatformModuleSetup PlatformModuleSetup { get; set; }
    }

    public class PlatformModuleSetup
    {
        public int m_ObjectHideFlags {get; set;}
        
        public ModuleForReading[] modules { get; set; }
    }

    public class ModuleForReading
    {
        public string name { get; set; }
        public string[] dependencies { get; set; }
        public int strippable { get; set; }
        public int controlledByBuiltinPackage { get; set; }
    }
}
