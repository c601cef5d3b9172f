// Stand-in for the data types of VMware's SDK proxy (vim25): only the types and members that the
// program uses, in the global namespace as in the SDK. VimService.cs fills them.

public class ManagedObjectReference
{
    public string type;
    public string Value;
}

public class AboutInfo
{
    public string fullName;
}

public class ServiceContent
{
    public AboutInfo about;
    public ManagedObjectReference sessionManager;
}

public class DynamicProperty
{
    public string name;
    public object val;
}

public class ObjectContent
{
    public ManagedObjectReference obj;
    public DynamicProperty[] propSet;
}

public class PropertySpec
{
    public string type;
    public bool all;
    public bool allSpecified;
    public string[] pathSet;
}

public class SelectionSpec
{
    public string name;
}

public class TraversalSpec : SelectionSpec
{
    public string type;
    public string path;
    public bool skip;
    public bool skipSpecified;
    public SelectionSpec[] selectSet;
}

public class ObjectSpec
{
    public ManagedObjectReference obj;
    public bool skip;
    public SelectionSpec[] selectSet;
}

public class PropertyFilterSpec
{
    public PropertySpec[] propSet;
    public ObjectSpec[] objectSet;
}

public enum ObjectUpdateKind
{
    modify,
    enter,
    leave
}

public enum PropertyChangeOp
{
    add,
    remove,
    assign,
    indirectRemove
}

public enum TaskInfoState
{
    queued,
    running,
    success,
    error
}

public class PropertyChange
{
    public string name;
    public PropertyChangeOp op;
    public object val;
}

public class ObjectUpdate
{
    public ObjectUpdateKind kind;
    public PropertyChange[] changeSet;
}

public class PropertyFilterUpdate
{
    public ObjectUpdate[] objectSet;
}

public class UpdateSet
{
    public string version;
    public PropertyFilterUpdate[] filterSet;
}

/// <summary>
/// These backing classes stand alone with only diskMode and fileName, whereas in the SDK they
/// derive from a shared file-backing base class and carry more members.
/// </summary>
public class VirtualDiskFlatVer1BackingInfo { public string diskMode; public string fileName; }
public class VirtualDiskFlatVer2BackingInfo { public string diskMode; public string fileName; }
public class VirtualDiskRawDiskMappingVer1BackingInfo { public string diskMode; public string fileName; }
public class VirtualDiskSparseVer1BackingInfo { public string diskMode; public string fileName; }
public class VirtualDiskSparseVer2BackingInfo { public string diskMode; public string fileName; }

/// <summary>
/// Only backing is kept, and disks come as plain VirtualDevice; the SDK has a VirtualDisk subclass
/// with key, capacity and more.
/// </summary>
public class VirtualDevice
{
    /// <summary>One of the VirtualDisk*BackingInfo types for a disk.</summary>
    public object backing;
}

public class VirtualHardware
{
    public VirtualDevice[] device;
}

public class VirtualMachineConfigInfo
{
    public VirtualHardware hardware;
}

public enum VirtualMachinePowerState
{
    poweredOff,
    poweredOn,
    suspended
}

public class VirtualMachineRuntimeInfo
{
    public VirtualMachinePowerState powerState;
}

public class VirtualMachineFileLayoutDiskLayout
{
    public string[] diskFile;
}

public class VirtualMachineFileLayoutSnapshotLayout
{
    public string[] snapshotFile;
}

public class VirtualMachineFileLayout
{
    public string[] configFile;
    public VirtualMachineFileLayoutDiskLayout[] disk;
    public string[] logFile;
    public VirtualMachineFileLayoutSnapshotLayout[] snapshot;
}

public class VirtualMachineSnapshotTree
{
    public ManagedObjectReference snapshot;
    public string description;
    public VirtualMachineSnapshotTree[] childSnapshotList;
}

public class VirtualMachineSnapshotInfo
{
    public VirtualMachineSnapshotTree[] rootSnapshotList;
}
