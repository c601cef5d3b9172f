// Stand-in for VMware's SDK proxy class VimService and for the ESXi host's /sdk web service behind
// it. It finds the host's machines through the datastore browser (stubs/EsxiHost, or a real host's
// /folder pages): each .vmx file in a folder of a datastore's root is a machine. Snapshots, power
// states, tasks and property filters live in this object, for as long as the connection does.

using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

public class VimService
{
    private const string NotAuthenticated = "The session is not authenticated.";
    private const string WrongState = "The attempted operation cannot be performed in the current state ({0}).";

    private class Machine
    {
        public int Id;
        public string Name;
        public List<string[]> Disks = new List<string[]>(); // { "[DS] FOLDER/x.vmdk", mode }
        public bool PoweredOn;
        public List<string> ConfigFiles = new List<string>();
        public List<string> LogFiles = new List<string>();
        public List<VirtualMachineSnapshotTree> Snapshots = new List<VirtualMachineSnapshotTree>();
    }

    private readonly List<Machine> _machines = new List<Machine>();
    // Task id to its error message, null when it succeeded
    private readonly Dictionary<string, string> _tasks = new Dictionary<string, string>();
    // Filter id to the id of the task it watches
    private readonly Dictionary<string, string> _filters = new Dictionary<string, string>();
    private NetworkCredential _credential;
    private bool _loggedIn;
    private int _lastId;

    public string Url { get; set; }
    /// <summary>
    /// Timeout, CookieContainer and UserAgent are only stored here; the stub's requests never use
    /// them.
    /// </summary>
    public int Timeout { get; set; }
    public CookieContainer CookieContainer { get; set; }
    public string UserAgent { get; set; }

    public ServiceContent RetrieveServiceContent(ManagedObjectReference serviceInstance)
    {
        ServiceContent content = new ServiceContent();
        // The product name is fixed and does not come from the host; the other ServiceContent
        // members of the SDK are not filled.
        content.about = new AboutInfo { fullName = "VMware ESXi 6.0.0 (stand-in)" };
        content.sessionManager = Reference("SessionManager", "ha-sessionmgr");
        return content;
    }

    /// <summary>
    /// Signs in to the datastore browser and reads every machine's .vmx file.
    /// </summary>
    public void Login(ManagedObjectReference sessionManager, string userName, string password, string locale)
    {
        _credential = new NetworkCredential(userName, password);
        _machines.Clear();
        string datastores;
        try
        {
            datastores = Download("", "");
        }
        catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
        {
            // A plain Exception carries the message where the SDK raises a SOAP fault for an
            // invalid login.
            throw new Exception("Cannot complete login due to an incorrect user name or password.");
        }

        foreach (string datastore in ListingNames(datastores))
        {
            if (!datastore.EndsWith("/"))
                continue;
            string ds = datastore.TrimEnd('/');
            foreach (string folder in ListingNames(Download(ds, "")))
            {
                if (folder.EndsWith("/"))
                    FindMachines(ds, folder.TrimEnd('/'));
            }
        }
        _loggedIn = true;
    }

    public void Logout(ManagedObjectReference sessionManager)
    {
        _loggedIn = false;
    }

    /// <summary>
    /// Only checks the login flag and returns nothing, where the SDK returns the host's connection
    /// info.
    /// </summary>
    public void QueryHostConnectionInfo(ManagedObjectReference host)
    {
        if (!_loggedIn)
            throw new Exception(NotAuthenticated);
    }

    /// <summary>
    /// A Folder gives every machine's name; a VirtualMachine gives its name, config, runtime,
    /// layout and, while it has any, its snapshots.
    /// </summary>
    public ObjectContent[] RetrieveProperties(ManagedObjectReference propertyCollector, PropertyFilterSpec[] specSet)
    {
        // Only the first object of the first spec is read, and pathSet and traversal specs are
        // ignored, so a VirtualMachine gets all the properties below whatever it asks for.
        ManagedObjectReference obj = specSet[0].objectSet[0].obj;
        List<ObjectContent> contents = new List<ObjectContent>();
        if (obj.type == "Folder")
        {
            foreach (Machine vm in _machines)
                contents.Add(Content(vm, Property("name", vm.Name)));
            return contents.ToArray();
        }

        Machine machine = FindMachine(obj);
        List<VirtualDevice> devices = new List<VirtualDevice>();
        List<VirtualMachineFileLayoutDiskLayout> disks = new List<VirtualMachineFileLayoutDiskLayout>();
        foreach (string[] disk in machine.Disks)
        {
            devices.Add(new VirtualDevice { backing = new VirtualDiskFlatVer2BackingInfo { fileName = disk[0], diskMode = disk[1] } });
            disks.Add(new VirtualMachineFileLayoutDiskLayout { diskFile = new string[] { disk[0] } });
        }

        List<DynamicProperty> properties = new List<DynamicProperty>();
        properties.Add(Property("name", machine.Name));
        properties.Add(Property("config", new VirtualMachineConfigInfo { hardware = new VirtualHardware { device = devices.ToArray() } }));
        properties.Add(Property("runtime", new VirtualMachineRuntimeInfo { powerState = machine.PoweredOn ? VirtualMachinePowerState.poweredOn : VirtualMachinePowerState.poweredOff }));
        properties.Add(Property("layout", new VirtualMachineFileLayout { configFile = machine.ConfigFiles.ToArray(), disk = disks.ToArray(), logFile = machine.LogFiles.ToArray() }));
        if (machine.Snapshots.Count > 0)
            properties.Add(Property("snapshot", new VirtualMachineSnapshotInfo { rootSnapshotList = machine.Snapshots.ToArray() }));
        contents.Add(Content(machine, properties.ToArray()));
        return contents.ToArray();
    }

    public ManagedObjectReference CreateSnapshot_Task(ManagedObjectReference vm, string name, string description, bool memory, bool quiesce)
    {
        Machine machine = FindMachine(vm);
        VirtualMachineSnapshotTree snapshot = new VirtualMachineSnapshotTree();
        // Name, memory and quiesce are ignored, and the snapshot is appended at the root instead
        // of under the current snapshot as in the SDK; the returned task has already succeeded.
        snapshot.snapshot = Reference("VirtualMachineSnapshot", machine.Id + "-snapshot-" + NextId());
        snapshot.description = description;
        machine.Snapshots.Add(snapshot);
        return NewTask(null);
    }

    /// <summary>
    /// Snapshots are all kept at the root, so removing one removes no other.
    /// </summary>
    public ManagedObjectReference RemoveSnapshot_Task(ManagedObjectReference snapshot, bool removeChildren, bool consolidate, bool consolidateSpecified)
    {
        int removed = 0;
        foreach (Machine machine in _machines)
            removed += machine.Snapshots.RemoveAll(s => s.snapshot.Value == snapshot.Value);
        if (removed == 0)
            throw new Exception("The object has already been deleted or has not been completely created");
        return NewTask(null);
    }

    public ManagedObjectReference PowerOnVM_Task(ManagedObjectReference vm, ManagedObjectReference host)
    {
        return SwitchPower(FindMachine(vm), true);
    }

    public ManagedObjectReference PowerOffVM_Task(ManagedObjectReference vm)
    {
        return SwitchPower(FindMachine(vm), false);
    }

    public IAsyncResult BeginCreateSnapshot_Task(ManagedObjectReference vm, string name, string description, bool memory, bool quiesce, AsyncCallback callback, object asyncState)
    {
        // Runs synchronously and calls the callback on the calling thread before returning;
        // asyncState is dropped.
        return Completed(CreateSnapshot_Task(vm, name, description, memory, quiesce), callback);
    }

    public ManagedObjectReference EndCreateSnapshot_Task(IAsyncResult asyncResult)
    {
        return ((Task<ManagedObjectReference>)asyncResult).Result;
    }

    public IAsyncResult BeginRemoveSnapshot_Task(ManagedObjectReference snapshot, bool removeChildren, bool consolidate, bool consolidateSpecified, AsyncCallback callback, object asyncState)
    {
        return Completed(RemoveSnapshot_Task(snapshot, removeChildren, consolidate, consolidateSpecified), callback);
    }

    public ManagedObjectReference EndRemoveSnapshot_Task(IAsyncResult asyncResult)
    {
        return ((Task<ManagedObjectReference>)asyncResult).Result;
    }

    public IAsyncResult BeginRebootGuest(ManagedObjectReference vm, AsyncCallback callback, object asyncState)
    {
        // Only the power state is checked, and the error is thrown from Begin rather than from
        // EndRebootGuest; no reboot happens.
        if (!FindMachine(vm).PoweredOn)
            throw new Exception(string.Format(WrongState, "Powered off"));
        return Completed(null, callback);
    }

    /// <summary>
    /// The empty body ends nothing and rethrows nothing.
    /// </summary>
    public void EndRebootGuest(IAsyncResult asyncResult)
    {
    }

    public ManagedObjectReference CreateFilter(ManagedObjectReference propertyCollector, PropertyFilterSpec spec, bool partialUpdates)
    {
        ManagedObjectReference filter = Reference("PropertyFilter", "filter-" + NextId());
        // partialUpdates is ignored and only the first object of the spec is kept, taken as a task
        // id.
        _filters[filter.Value] = spec.objectSet[0].obj.Value;
        return filter;
    }

    public void DestroyPropertyFilter(ManagedObjectReference filter)
    {
        _filters.Remove(filter.Value);
    }

    /// <summary>
    /// Tasks end as soon as they start, so every filter's task reports its final state at once.
    /// </summary>
    public UpdateSet WaitForUpdates(ManagedObjectReference propertyCollector, string version)
    {
        // The version argument is ignored and nothing blocks: each call returns the final state of
        // every live filter again, where the SDK waits for changes after the given version.
        List<PropertyFilterUpdate> updates = new List<PropertyFilterUpdate>();
        foreach (string taskId in _filters.Values)
        {
            string error = _tasks[taskId];
            List<PropertyChange> changes = new List<PropertyChange>();
            changes.Add(new PropertyChange { name = "info.progress", op = PropertyChangeOp.assign, val = 100 });
            changes.Add(new PropertyChange { name = "info.state", op = PropertyChangeOp.assign, val = error == null ? TaskInfoState.success : TaskInfoState.error });
            if (error != null)
                changes.Add(new PropertyChange { name = "info.error", op = PropertyChangeOp.assign, val = error });
            ObjectUpdate update = new ObjectUpdate { kind = ObjectUpdateKind.enter, changeSet = changes.ToArray() };
            updates.Add(new PropertyFilterUpdate { objectSet = new ObjectUpdate[] { update } });
        }
        return new UpdateSet { version = NextId().ToString(), filterSet = updates.ToArray() };
    }

    /// <summary>
    /// Reads one folder: its .vmx files are machines, a .vswp file means they are running.
    /// </summary>
    private void FindMachines(string datastore, string folder)
    {
        List<string> files = ListingNames(Download(datastore, folder));
        foreach (string file in files)
        {
            if (!file.EndsWith(".vmx"))
                continue;

            Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in Download(datastore, folder + "/" + file).Split('\n'))
            {
                int equals = line.IndexOf('=');
                if (equals > 0)
                    settings[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim().Trim('"');
            }

            Machine machine = new Machine();
            machine.Id = _machines.Count + 1;
            machine.Name = settings.ContainsKey("displayName") ? settings["displayName"] : file.Substring(0, file.Length - 4);
            foreach (KeyValuePair<string, string> setting in settings)
            {
                if (!setting.Key.EndsWith(".fileName", StringComparison.OrdinalIgnoreCase) || !setting.Value.EndsWith(".vmdk"))
                    continue;
                string device = setting.Key.Substring(0, setting.Key.Length - ".fileName".Length);
                string mode = settings.ContainsKey(device + ".mode") ? settings[device + ".mode"] : "persistent";
                machine.Disks.Add(new string[] { DatastorePath(datastore, folder, setting.Value), mode });
            }
            foreach (string other in files)
            {
                if (other.EndsWith(".nvram") || other.EndsWith(".vmsd") || other.EndsWith(".vmxf"))
                    machine.ConfigFiles.Add("[" + datastore + "] " + folder + "/" + other);
                if (other.EndsWith(".log"))
                    machine.LogFiles.Add("[" + datastore + "] " + folder + "/" + other);
                if (other.EndsWith(".vswp"))
                    machine.PoweredOn = true;
            }
            _machines.Add(machine);
        }
    }

    /// <summary>
    /// "/vmfs/volumes/DS/FOLDER/FILE" is "[DS] FOLDER/FILE"; a bare name is in the machine's folder.
    /// </summary>
    private static string DatastorePath(string datastore, string folder, string fileName)
    {
        const string volumes = "/vmfs/volumes/";
        if (!fileName.StartsWith(volumes))
            return "[" + datastore + "] " + folder + "/" + fileName;
        string path = fileName.Substring(volumes.Length);
        int slash = path.IndexOf('/');
        return "[" + path.Substring(0, slash) + "] " + path.Substring(slash + 1);
    }

    /// <summary>
    /// The datastore browser's page for a folder of a datastore; no datastore gives the list of
    /// datastores, no path the datastore's root.
    /// </summary>
    private string Download(string datastore, string path)
    {
        string url = Url.Replace("/sdk", "/folder");
        if (path != "")
            url += "/" + string.Join("/", Array.ConvertAll(path.Split('/'), Uri.EscapeDataString));
        url += "?dcPath=ha-datacenter";
        if (datastore != "")
            url += "&dsName=" + Uri.EscapeDataString(datastore);

        using (WebClient client = new WebClient())
        {
            client.Credentials = _credential;
            return client.DownloadString(url);
        }
    }

    /// <summary>
    /// Entry names of a listing, in its order; a folder's name ends in '/'.
    /// </summary>
    private static List<string> ListingNames(string listing)
    {
        List<string> names = new List<string>();
        foreach (Match match in Regex.Matches(listing, "<a href=\"[^\"]*\">([^<]*)</a>"))
            names.Add(WebUtility.HtmlDecode(match.Groups[1].Value));
        return names;
    }

    private Machine FindMachine(ManagedObjectReference vm)
    {
        Machine machine = _machines.Find(m => m.Id.ToString() == vm.Value);
        if (machine == null)
            throw new Exception("The object 'vim.VirtualMachine:" + vm.Value + "' has already been deleted or has not been completely created");
        return machine;
    }

    private ManagedObjectReference SwitchPower(Machine machine, bool on)
    {
        if (machine.PoweredOn == on)
            return NewTask(string.Format(WrongState, on ? "Powered on" : "Powered off"));
        machine.PoweredOn = on;
        return NewTask(null);
    }

    private ManagedObjectReference NewTask(string error)
    {
        ManagedObjectReference task = Reference("Task", "haTask-" + NextId());
        _tasks[task.Value] = error;
        return task;
    }

    private static IAsyncResult Completed(ManagedObjectReference result, AsyncCallback callback)
    {
        Task<ManagedObjectReference> task = Task.FromResult(result);
        if (callback != null)
            callback(task);
        return task;
    }

    private int NextId()
    {
        return ++_lastId;
    }

    private static ManagedObjectReference Reference(string type, string value)
    {
        return new ManagedObjectReference { type = type, Value = value };
    }

    private static ObjectContent Content(Machine machine, params DynamicProperty[] properties)
    {
        return new ObjectContent { obj = Reference("VirtualMachine", machine.Id.ToString()), propSet = properties };
    }

    private static DynamicProperty Property(string name, object val)
    {
        return new DynamicProperty { name = name, val = val };
    }
}
