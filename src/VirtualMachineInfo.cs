/*
 * Holds process-wide static lists of virtual machine names and basic records that other code fills
 * during a run. Each add or remove method creates its list on first use, so both fields stay null
 * until one of them is called.
 */
using System.Collections.Generic;

namespace Valritra
{
    /// <summary>
    /// One machine's power state and disks. DiskNames and DiskSizes are read pairwise by index when
    /// machines are listed.
    /// </summary>
    class VirtualMachineBasicInfo
    {
        public string Name { get; set; }
        public bool IsOn { get; set; }
        public bool HasIndependentDisks { get; set; }
        public List<string> DiskNames { get; set; }
        public List<long> DiskSizes { get; set; }
        public List<string> IndependentDisks { get; set; }
    }

    static class VirtualMachineInfo
    {
        internal static List<string> VirtualMachineNames;
        internal static List<VirtualMachineBasicInfo> VirtualMachineBasicInfos;

        internal static void AddVirtualMachine(string virtualMachine)
        {
            if (VirtualMachineNames == null)
            {
                VirtualMachineNames = new List<string>();
            }

            VirtualMachineNames.Add(virtualMachine);
        }

        /// <summary>
        /// Removing a name that is not present only creates the list if needed and otherwise leaves
        /// it unchanged.
        /// </summary>
        internal static void RemoveVirtualMachine(string virtualMachine)
        {
            if (VirtualMachineNames == null)
            {
                VirtualMachineNames = new List<string>();
            }

            VirtualMachineNames.Remove(virtualMachine);
        }

        internal static void AddVirtualMachineBasicInfo(VirtualMachineBasicInfo vmInfo)
        {
            if(VirtualMachineBasicInfos == null)
            {
                VirtualMachineBasicInfos = new List<VirtualMachineBasicInfo>();
            }

            VirtualMachineBasicInfos.Add(vmInfo);
        }
        
    }
}
