// Stand-in for the game's parts: parts, part modules with their persistent fields, resources as
// components of the part's game object, the part loader with its prefabs, and the editor. See README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Imitates the game's part model. PartLoader turns each PART config into a prefab whose modules
/// and resources are components of its object, and Instantiate copies that prefab for live parts.
/// Modules keep the MODULE values they loaded, so a save writes those values back beside their
/// persistent KSPFields.
/// </summary>
public delegate void Callback();

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class KSPField : Attribute
{
    public bool isPersistant;
    public bool guiActive;
    public string guiName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public string name;
    public string guiName;
    public bool guiActive;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public string guiName;
    public KSPAction(string guiName) { this.guiName = guiName; }
}

/// <summary>
/// Empty here. KSP's KSPActionParam carries the action group and the action type the action fired
/// with.
/// </summary>
public class KSPActionParam
{
}

public class PartResource : MonoBehaviour
{
    public PartResourceDefinition info;
    public string resourceName;
    public double amount;
    public double maxAmount;
    public bool flowState = true;

    public Part part { get { return GetComponent<Part>(); } }

    public void SetInfo(PartResourceDefinition definition)
    {
        info = definition;
        resourceName = definition.name;
    }

    /// <summary>Reads a RESOURCE node; keys it lacks keep their values, and it flows unless it says False.</summary>
    public void Load(ConfigNode node)
    {
        if (info == null) SetInfo(PartResourceLibrary.Instance.GetDefinition(node.GetValue("name")));
        if (node.HasValue("amount")) amount = double.Parse(node.GetValue("amount"), CultureInfo.InvariantCulture);
        if (node.HasValue("maxAmount")) maxAmount = double.Parse(node.GetValue("maxAmount"), CultureInfo.InvariantCulture);
        flowState = node.GetValue("flowState") == null || bool.Parse(node.GetValue("flowState"));
    }

    internal void Save(ConfigNode node)
    {
        node.AddValue("name", resourceName);
        node.AddValue("amount", amount.ToString("R", CultureInfo.InvariantCulture));
        node.AddValue("maxAmount", maxAmount.ToString("R", CultureInfo.InvariantCulture));
        node.AddValue("flowState", flowState ? "True" : "False");
    }
}

public class PartResourceList : IEnumerable
{
    public readonly List<PartResource> list;
    internal PartResourceList(IEnumerable<PartResource> resources) { list = resources.ToList(); }
    public List<PartResource> GetAll(int id) { return list.Where(x => x.info.id == id).ToList(); }
    public PartResource this[string name] { get { return list.FirstOrDefault(x => x.resourceName == name); } }
    public int Count { get { return list.Count; } }
    public IEnumerator GetEnumerator() { return list.GetEnumerator(); }
}

public class PartModule : MonoBehaviour
{
    [Flags]
    public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Docked = 8, Flying = 16, Splashed = 32, SubOrbital = 64, Orbital = 128 }

    public string moduleName;
    private ConfigNode _loadedValues = new ConfigNode("MODULE");

    public PartModule() { moduleName = GetType().Name; }

    public Part part { get { return GetComponent<Part>(); } }
    public Vessel vessel { get { return part.vessel; } }

    public virtual void OnStart(StartState state) { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }

    internal IEnumerable<FieldInfo> KSPFields(bool persistentOnly)
    {
        return GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => f.GetCustomAttributes(typeof(KSPField), true).Cast<KSPField>().Any(a => a.isPersistant || !persistentOnly));
    }

    /// <summary>Sets the KSPFields the node names, then OnLoad; keys of no field are kept for the next save.</summary>
    internal void Load(ConfigNode node)
    {
        _loadedValues = node.CreateCopy();
        foreach (var field in KSPFields(false))
        {
            var text = node.GetValue(field.Name);
            if (text == null) continue;
            field.SetValue(this, field.FieldType.IsEnum ? Enum.Parse(field.FieldType, text) : Convert.ChangeType(text, field.FieldType, CultureInfo.InvariantCulture));
        }
        OnLoad(node);
    }

    internal void Save(ConfigNode node)
    {
        node.AddValue("name", moduleName);
        foreach (var v in _loadedValues.values.Cast<ConfigNode.Value>().Where(v => v.name != "name")) node.AddValue(v.name, v.value);
        foreach (var field in KSPFields(true))
        {
            node.RemoveValues(field.Name);
            node.AddValue(field.Name, Convert.ToString(field.GetValue(this), CultureInfo.InvariantCulture));
        }
        OnSave(node);
    }
}

public class Part : MonoBehaviour
{
    public Vessel vessel;
    public AvailablePart partInfo;
    public Part parent;
    public List<Part> children = new List<Part>();
    public List<Part> symmetryCounterparts = new List<Part>();
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public int CrewCapacity;
    public Callback OnEditorAttach;

    /// <summary>
    /// This property and Modules build a new list from the components on every read, so adding to
    /// the list adds nothing to the part. KSP's Part keeps its module and resource lists.
    /// </summary>
    public PartResourceList Resources { get { return new PartResourceList(GetComponents<PartResource>()); } }
    public List<PartModule> Modules { get { return GetComponents<PartModule>().ToList(); } }

    public List<T> FindModulesImplementing<T>() where T : class { return GetComponents<PartModule>().OfType<T>().ToList(); }

    public PartResource AddResource(ConfigNode node)
    {
        var resource = gameObject.AddComponent<PartResource>();
        resource.Load(node);
        return resource;
    }

    /// <summary>The flowing resources of that id in every part of this part's vessel.</summary>
    public void GetConnectedResources(int id, List<PartResource> resources)
    {
        // Every part of the vessel is searched here, whatever the resource's flow mode. In KSP the
        // flow mode and crossfeed limit which parts are searched.
        foreach (var p in vessel != null ? vessel.parts : new List<Part> { this })
            resources.AddRange(p.Resources.GetAll(id).Where(x => x.flowState));
    }

    public void RemoveCrewmember(ProtoCrewMember crew) { protoModuleCrew.Remove(crew); }

    /// <summary>Destroys the part with its crew; the root part takes its vessel with it.</summary>
    public void Die()
    {
        foreach (var crew in protoModuleCrew) crew.Die();
        protoModuleCrew.Clear();
        if (vessel == null) return;
        if (vessel.rootPart == this) vessel.Die();
        else vessel.parts.Remove(this);
    }
}

public class ModuleGenerator : PartModule
{
    public class GeneratorResource
    {
        public string name;
        public float rate;

        public void Load(ConfigNode node)
        {
            name = node.GetValue("name");
            rate = float.Parse(node.GetValue("rate"), CultureInfo.InvariantCulture);
        }
    }

    [KSPField(isPersistant = true)]
    public bool generatorIsActive;
}

public class ModuleDeployableSolarPanel : PartModule
{
    public enum panelStates { EXTENDED, RETRACTED, RETRACTING, EXTENDING, BROKEN }

    [KSPField(isPersistant = true)]
    public string stateString = panelStates.RETRACTED.ToString();
}

public class KerbalEVA : PartModule
{
    public float PropellantConsumption = 1f;

    public double Fuel
    {
        get { return GetComponents<PartResource>().Where(x => x.resourceName == "EVA Propellant").Sum(x => x.amount); }
    }
}

public class InternalProp : MonoBehaviour
{
    public T FindModelComponent<T>(string childName) where T : class { return transform.FindInChildren<T>(childName); }
}

public class AvailablePart
{
    public string name;
    public Part partPrefab;
    public ConfigNode partConfig;
}

public static class PartLoader
{
    internal static readonly Dictionary<string, AvailablePart> Parts = new Dictionary<string, AvailablePart>();

    public static AvailablePart getPartInfoByName(string name)
    {
        AvailablePart part;
        return Parts.TryGetValue(name, out part) ? part : null;
    }

    /// <summary>The loaded type of that name deriving from baseType, or null.</summary>
    internal static Type FindType(string name, Type baseType)
    {
        return AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException) { return new Type[0]; } })
            .FirstOrDefault(t => t.Name == name && baseType.IsAssignableFrom(t));
    }

    /// <summary>Compiles every PART config into a prefab: modules get OnLoad with their MODULE node.</summary>
    internal static void Load(GameDatabase database)
    {
        Parts.Clear();
        foreach (var config in database.GetConfigs("PART"))
        {
            var info = new AvailablePart { name = config.name.Replace('_', '.'), partConfig = config.config };
            var prefab = new GameObject(info.name).AddComponent<Part>();
            prefab.CrewCapacity = int.Parse(config.config.GetValue("CrewCapacity") ?? "0");
            foreach (var moduleNode in config.config.GetNodes("MODULE"))
            {
                var type = FindType(moduleNode.GetValue("name"), typeof(PartModule)) ?? typeof(PartModule);
                var module = (PartModule)prefab.gameObject.AddComponent(type);
                module.moduleName = moduleNode.GetValue("name");
                module.Load(moduleNode);
            }
            foreach (var resourceNode in config.config.GetNodes("RESOURCE")) prefab.AddResource(resourceNode);
            prefab.partInfo = info;
            info.partPrefab = prefab;
            Parts[info.name] = info;
        }
    }

    /// <summary>
    /// A new part from the prefab, as Unity instantiates it: each module and resource anew, with
    /// the prefab's public fields copied.
    /// </summary>
    internal static Part Instantiate(AvailablePart info)
    {
        var part = new GameObject(info.name).AddComponent<Part>();
        part.partInfo = info;
        part.CrewCapacity = info.partPrefab.CrewCapacity;
        foreach (var source in info.partPrefab.GetComponents<MonoBehaviour>().Where(x => !(x is Part)))
        {
            var copy = part.gameObject.AddComponent(source.GetType());
            // Public writable fields are copied as they stand, so a reference to another object of
            // the prefab still points into the prefab. Unity's Instantiate copies serialized
            // fields and redirects references within the copied hierarchy to the new copies.
            foreach (var field in source.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f => !f.IsInitOnly))
                field.SetValue(copy, field.GetValue(source));
        }
        return part;
    }
}

public static class EditorLogic
{
    public static Part startPod;
}

public enum UI_Scene { Flight, Editor }

public class UIPartActionItem : MonoBehaviour
{
}

public class UIPartActionResourceEditor : UIPartActionItem
{
    public PartResource Resource;
}

public class UIPartActionWindow : MonoBehaviour
{
    public enum DisplayType { Selected, Flight, Editor }

    private List<UIPartActionItem> list = new List<UIPartActionItem>();

    public Part part;
    public DisplayType displayType;
}

public class UIPartActionController : MonoBehaviour
{
    public static UIPartActionController Instance;

    /// <summary>The part's action window, with a resource editor item for each of its resources.</summary>
    private UIPartActionWindow CreatePartUI(Part part, UIPartActionWindow.DisplayType type, UI_Scene scene)
    {
        var window = new GameObject("UIPartActionWindow").AddComponent<UIPartActionWindow>();
        window.part = part;
        window.displayType = type;
        var items = (List<UIPartActionItem>)typeof(UIPartActionWindow).GetField("list", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
        foreach (PartResource resource in part.Resources)
        {
            var item = window.gameObject.AddComponent<UIPartActionResourceEditor>();
            item.Resource = resource;
            items.Add(item);
        }
        return window;
    }
}
