/*
 * Wraps the VMware vSphere SOAP web service (VimService) for a backup run. Connect logs in and
 * records the host version in Logging. The listing methods walk the inventory from the root folder
 * to find each virtual machine by name and fetch its full property set, and the parsing methods
 * turn its file layout into datastore paths. Disk sizes do not come from the API: they are read
 * from the host's /folder HTML browse pages, downloaded once per datastore/folder pair with the
 * command-line credentials and matched row by row. Snapshot and power operations start server
 * tasks, block in waitForValues until the task state is success or error, and print ESX_OP_*
 * status tokens to standard output. Logging.IsVersion4, set by Connect, chooses between the
 * asynchronous Begin/End proxy calls and the direct task calls, so Connect must run before the
 * snapshot methods.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Valritra
{
	/// <summary>
	/// Abstracts the vmware api, which is published as a web service.
	/// </summary>
	internal static class VmwareAccess
	{
		/// <summary>
		/// Connect to the server and authenticate. 
		/// </summary>
		internal static VimService Connect(string url, string username, string password, out string fullversion)
		{
			VimService vim = new VimService();
			vim.Url = url;
			// RemoveSnapshotsRecursively raises this timeout to one hour while it removes
			// snapshots and then sets it back to this 60-second value.
			vim.Timeout = 60000; //ms
			// The cookie container keeps the session cookie that Login returns, so every later
			// call made on this same instance is authenticated. All other methods here must
			// therefore get the instance that Connect returned.
			vim.CookieContainer = new CookieContainer();
			vim.UserAgent = "VMware VI Client/4.0.0";
			ManagedObjectReference rootObj = new ManagedObjectReference();
			rootObj.type = "ServiceInstance";
			rootObj.Value = "ServiceInstance";
			ServicePointManager.ServerCertificateValidationCallback =	delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) { return true; };		
			// RetrieveServiceContent works before login. It runs first to get the version text and
			// the session manager reference that Login needs.
			ServiceContent service = vim.RetrieveServiceContent(rootObj);
			fullversion = service.about.fullName;
			// When the full name contains "ESXi 4.", TakeSnapshot and RemoveSnapshotsRecursively
			// use the Begin/End asynchronous proxy calls. Any other version text takes the direct
			// task path with a fallback.
			Logging.IsVersion4 = fullversion.Contains("ESXi 4.");
			Logging.HostVersion = fullversion;
			// If there is no session manager, the service is returned without a login.
			if (service.sessionManager != null)
			{
				vim.Login(service.sessionManager, username, password, null);
			}
			return vim;
		}
		
		internal static string KeepAlive(VimService vimService)
		{
			// Sends a small read on the standalone host object "ha-host" so that the server sees
			// activity on the session. It returns an empty string on success and the exception
			// message on failure and never throws, so waitForValues can call it during a long
			// wait.
			try
			{
				ManagedObjectReference hostSystemMoRef = new ManagedObjectReference();
				hostSystemMoRef.type = "HostSystem";
				hostSystemMoRef.Value = "ha-host";
				vimService.QueryHostConnectionInfo(hostSystemMoRef);
				return "";
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
		}
		
		internal static int GetVirtualMachineIdFromName(VimService vimService, string machineName)
		{
			// An empty name is rejected with ArgumentNullException, the same as a null one.
			if (string.IsNullOrEmpty(machineName))
			{
				throw new ArgumentNullException("machineName");
			}
			// Compares names ignoring case and returns the numeric value of the matching VM's
			// managed object reference, which is the id every other method takes. For example, a
			// VM whose reference value is "12" gives 12. The method returns 0 when no name
			// matches, and int.Parse throws if the matched value is not numeric.
			ObjectContent[] vms = GetVirtualMachineObjectsFromHost(vimService);
			string myMachineNameLowerCase = machineName.ToLower();
			foreach (ObjectContent vm in vms)
			{
				// The inventory query asks only for "name", so the first property entry is
				// expected to hold it. An object whose first entry is anything else is skipped.
				if (vm.propSet[0].name == "name")
				{
					string foundMachineName = vm.propSet[0].val.ToString();
					if (foundMachineName.ToLower() == myMachineNameLowerCase)
					{
						return int.Parse(vm.obj.Value);
					}
				}
			}

			return 0;
		}

		/// <summary>
		/// List all virtual machines.
		/// </summary>
		internal static void GetVirtualMachineListFromHost(VimService vimService)
		{
			// Registers each named VM with VirtualMachineInfo. When detailed info is requested, it
			// also fetches the VM's properties, parses its disk layout and reads its disk sizes. A
			// VM whose detail step fails in any way is removed again, so in detailed mode only
			// fully described VMs stay registered. A VM named "Unknown" is logged and never
			// registered.
			Logging.LogMessage("Listing virtual machines", 0);
			ObjectContent[] vms = GetVirtualMachineObjectsFromHost(vimService);
			foreach (ObjectContent vm in vms)
			{
				if (vm.propSet[0].name == "name")
				{
					string machineName = vm.propSet[0].val.ToString();
					if (machineName == "Unknown")
					{
						Logging.LogMessage("(!) Unknown virtual machine detected", 0);
					}
					else
					{
						Logging.LogMessage("Found virtual machine with name \"" + machineName + "\"", 0);
						VirtualMachineInfo.AddVirtualMachine(machineName);
						if (CommandLine.Parameters.GetDetailedVMInfo)
						{
							bool isInvalid = false;
							Logging.LogMessage("Finding more detailed information for this virtual machine", 0);
							// The reference value parsed as an int is the id that
							// GetVirtualMachineInformation rebuilds into a VirtualMachine
							// reference.
							int machineId = int.Parse(vm.obj.Value);
							ObjectContent[] contentObjects = GetVirtualMachineInformation(vimService, machineId);
							Logging.LogMessage("Got virtual machine information objects", 0);
							Logging.DumpObjectContent(contentObjects);
							Logging.LogMessage("Adding virtual machine basic information", 0);
							try
							{
								VirtualMachineBasicInfo info = ParseVirtualMachineInformation(contentObjects);
								// A layout with no non-snapshot .vmdk file leaves nothing to size,
								// so the VM is treated as invalid.
								if (info.DiskNames == null || info.DiskNames.Count == 0)
								{
									isInvalid = true;
									Logging.LogMessage("(!) Virtual machine doesn't contain any disk layout - \"" + machineName + "\"", 0);
								}
								else
								{
									try
									{
										VirtualMachineInfo.AddVirtualMachineBasicInfo(info);
									}
									catch (Exception ex)
									{
										isInvalid = true;
										Logging.LogMessage("(!) Cannot add virtual machine basic info - \"" + machineName + "\" (" + ex.Message + ")", 0);
									}
									// Sizes are read after the basic info has been added. A
									// failure here, such as a browse page that cannot be
									// downloaded, still marks the VM invalid even though adding
									// succeeded.
									try
									{
										info.DiskSizes = GetDiskSizesFromFileListing(info.DiskNames);
									}
									catch (Exception ex)
									{
										isInvalid = true;
										Logging.LogMessage("(!) Cannot read virtual machine disk sizes - \"" + machineName + "\" (" + ex.Message + ")", 0);
									}
								}
							}
							catch (Exception ex)
							{
								isInvalid = true;
								Logging.LogMessage("(!) Exception adding virtual machine basic info - \"" + machineName + "\" (" + ex.Message + ")", 0);
							}
							if (isInvalid)
							{
								VirtualMachineInfo.RemoveVirtualMachine(machineName);
							}
							else
							{
								// An invalid name only sets error ID 001ICV and a log line; the VM
								// stays registered.
								if (!Utilities.NameIsValid(machineName))
								{
									Logging.LogMessage("(!) Virtual machine name contain invalid characters \"" + machineName + "\"", 0);
									Logging.SetErrorID("001ICV");	
								}
							}
						}
					}
				}
			}
		}
		
		private static void GetFolderAndDatastoreFromDiskName(string diskName, ref string folder, ref string datastore)
		{
			// Splits a path of the form "[datastore] folder/file" and resets both outputs to empty
			// first. For "[ds1] vm1/vm1.vmdk", ']' is at 4 and the first '/' is at 9, which gives
			// datastore "ds1" (Substring(1, 3)) and folder "vm1" (Substring(6, 3)). Only the text
			// up to the first '/' becomes the folder. A path with no '/' gives an empty folder. A
			// name that does not start with '[', or that has an empty "[]", leaves both outputs
			// empty. An empty diskName throws at diskName[0].
			Logging.LogMessage("Finding folder and datastore names from disk name \"" + diskName + "\"", 0);
			folder = "";
			datastore = "";
			if (diskName[0] == '[')
			{
				int idx = diskName.IndexOf("]");
				if (idx > 1)
				{
					datastore = diskName.Substring(1, idx - 1);
					int idx2 = diskName.IndexOf("/");
					if (idx2 != -1)
					{
						folder = diskName.Substring(idx + 2, idx2 - idx - 2);
					}
					else
					{
						folder = string.Empty;
					}
				}
			}
		}

		internal static string GetFilenameFromFullDiskName(string diskName)
		{
			// Paths that IsSimpleVmPath treats as simple are returned unchanged. For any other
			// path, the text after the last '/' is kept, so "[ds1] vm1/vm1.vmdk" becomes
			// "vm1.vmdk".
			string filename = diskName;
			if (!IsSimpleVmPath(filename))
			{
				int idx = filename.LastIndexOf("/");
				if (idx > 0)
				{
					filename = filename.Substring(idx + 1);
				}
			}
			return filename;
		}

		internal static List<long> GetDiskSizesFromFileListing(List<string> diskNames)
		{
			Logging.LogMessage("Retrieving disk sizes for " + diskNames.Count + " disk name(s)", 0);
			// The result lines up with diskNames by index. Each slot starts at -1 and stays -1
			// unless a size is found for that disk, so callers must read -1 as unknown.
			List<long> diskSizes = new List<long>(diskNames.Count);
			for (int i = 0; i < diskNames.Count; i++)
			{
				diskSizes.Add(-1);
			}
			// All needed folder pages are fetched before matching starts. A download failure
			// throws out of this method.
			List<DatastoreAndFolderListing> fileListings = GetDatastoreAndFolderListings(diskNames);
			int foundCnt = 0;
			for (int i = 0; i < diskNames.Count; i++)
			{
				string diskName = diskNames[i];
				string datastore = "";
				string folder = "";
				GetFolderAndDatastoreFromDiskName(diskName, ref folder, ref datastore);
				// Invalid characters only set an error ID; the lookup still goes ahead with the
				// name as it is.
				if (!Utilities.NameIsValid(datastore))
				{
					Logging.LogMessage("Datastore name contains invalid characters \"" + datastore + "\"", 0);
					Logging.SetErrorID("001ICD");
				}
				if (!Utilities.NameIsValid(folder))
				{
					Logging.LogMessage("Virtual machine folder name contains invalid characters \"" + folder + "\"", 0);
					Logging.SetErrorID("001ICF");
				}
				string[] lines = GetHtmlFileListingLines(fileListings, datastore, folder);
				if (lines == null)
				{
					Logging.LogMessage("Warning: could not find file listing for datastore/folder \"" + datastore + "/" + folder + "\"", 0);
				}
				else 
				{
					string filenameToMatch = GetFilenameFromFullDiskName(diskName);
					// The file name must be the whole link text of a row, compared in lower case.
					// "vm1.vmdk" becomes ">vm1.vmdk</a></td>", which does not match the row for
					// "vm1-flat.vmdk".
					string lineContentToMatch = ">" + filenameToMatch.ToLower() + "</a></td>";
					// Lines are scanned from the last one down to index 1. Each match overwrites
					// the size, so when several rows match, the one nearest the top wins, and
					// foundCnt counts every match.
					for (int j = lines.Length - 1; j > 0; j--)
					{
						string line = lines[j];
						if (line.ToLower().Contains(lineContentToMatch))
						{
							Logging.LogMessage("Found a match for diskname \"" + filenameToMatch + "\"", 0);
							// Splitting on "<td" and "</td>" and dropping empty pieces makes the
							// fourth piece the third cell. For the row <tr><td><a
							// href=x>vm1.vmdk</a></td><td s>date</td><td s>1024</td></tr>, the
							// pieces are "<tr>", "><a href=x>vm1.vmdk</a>", " s>date", " s>1024"
							// and "</tr>". So components[3] is " s>1024", and the text after its
							// first '>' is "1024".
							string[] components = line.Split(new string[] { "<td", "</td>" }, StringSplitOptions.RemoveEmptyEntries);
							if (components.Length > 3)
							{
								string sizeStr = components[3];
								int tagEnd = sizeStr.IndexOf(">");
								string diskSize = sizeStr.Substring(tagEnd + 1);
								if (!string.IsNullOrEmpty(diskSize))
								{
									long size = -1;
									// Text that is not a plain integer is skipped, and the slot
									// keeps -1.
									if (long.TryParse(diskSize, out size))
									{
										Logging.LogMessage("Found file size, " + size + " bytes", 0);
										diskSizes[i] = size;
										foundCnt++;
									}
								}
							}
						}
					}
				}
			}
			Logging.LogMessage("Found " + foundCnt + " file size results out of " + diskNames.Count, 0);
			return diskSizes;
		}
		
		
		internal static List<string> GetVirtualMachineFilesAndSizeFromHtml(string fullDiskName)
		{
			Logging.LogMessage("Retrieving disk sizes for " + fullDiskName + " disk name(s)", 0);
			List<string> vmFiles = new List<string>();
			string datastore = "";
			string folder = "";
			GetFolderAndDatastoreFromDiskName(fullDiskName, ref folder, ref datastore);
			bool startedIgnoringCertificateErrors = StartIgnoringCertificateErrors();
			try
			{
				string urlFormat = "https://{0}/folder/{1}?dcPath=ha-datacenter&dsName={2}";
				string url = string.Format(urlFormat, CommandLine.Parameters.VMwareHostname, folder, datastore);
				Logging.LogMessage("Folder browse url is \"" + url + "\"", 0);
				using (WebClient wc = new WebClient())
				{
					string username = CommandLine.Parameters.Username;
					string password = CommandLine.Parameters.Password;
	                NetworkCredential nc = new NetworkCredential(username, password);
	                wc.Credentials = nc;
					Logging.LogMessage("Downloading data now", 0);
					string fileListing = wc.DownloadString(url);
					Logging.LogMessage("Got " + fileListing.Length +" bytes", 0);
				}
			}
			finally
			{
				if (startedIgnoringCertificateErrors)
				{
					StopIgnoringCertificateErrors();
				}
			}
			return vmFiles;
		}
		
		private static string[] GetHtmlFileListingLines(List<DatastoreAndFolderListing> fileListings, string datastore, string folder)
		{
			// Looks up a cached page by an exact, case-sensitive datastore and folder pair and
			// splits it into non-empty lines on "\n". It returns null for a null cache, for no
			// match and for an empty page.
			if (fileListings == null)
			{
				return null;
			}
			foreach (DatastoreAndFolderListing listing in fileListings)
			{
				if (listing.Datastore == datastore && listing.Folder == folder)
				{
					string lines = listing.FileListing;
					if (string.IsNullOrEmpty(lines))
					{
						return null;
					}
					else
					{
						return lines.Split(new string[] {"\n"}, StringSplitOptions.RemoveEmptyEntries);
					}
				}
			}
			return null;
		}
		
		private static List<DatastoreAndFolderListing> GetDatastoreAndFolderListings(List<string> diskNames)
		{
			// Builds the page cache used by GetDiskSizesFromFileListing, one entry per distinct
			// datastore/folder pair. The certificate callback is installed only when none exists.
			// It is removed in finally only by the call that installed it.
			List<DatastoreAndFolderListing> fileListings = new List<DatastoreAndFolderListing>();
			bool startedIgnoringCertificateErrors = StartIgnoringCertificateErrors();
			try
			{
				foreach (string diskName in diskNames)
				{
					string datastore = "";
					string folder = "";
					GetFolderAndDatastoreFromDiskName(diskName, ref folder, ref datastore);
					if (!Utilities.NameIsValid(datastore))
					{	
						Logging.LogMessage("Datastore name contains invalid characters \"" + datastore + "\"", 0);
						Logging.SetErrorID("001ICD");
					}
					if (!Utilities.NameIsValid(folder))
					{
						Logging.LogMessage("Virtual machine folder name contains invalid characters \"" + folder + "\"", 0);
						Logging.SetErrorID("001ICF");
					}
					// An empty page also gives null here, so the same pair is downloaded again for
					// each later disk in it.
					if (GetHtmlFileListingLines(fileListings, datastore, folder) != null)
					{
						Logging.LogMessage("File listing for datastore/folder \"" + datastore + "/" + folder + "\" already downloaded", 0);
						continue;
					}
					string urlFormat = "https://{0}/folder/{1}?dcPath=ha-datacenter&dsName={2}";
					string url = string.Format(urlFormat, CommandLine.Parameters.VMwareHostname, folder, datastore);
					Logging.LogMessage("Folder browse url is \"" + url + "\"", 0);
					using (WebClient wc = new WebClient())
					{
						string username = CommandLine.Parameters.Username;
						string password = CommandLine.Parameters.Password;
						// Each WebClient is new and has no cookie container. The browse request
						// authenticates with the command-line credentials, not with the SOAP
						// session.
						NetworkCredential nc = new NetworkCredential(username, password);
						wc.Credentials = nc;
						Logging.LogMessage("Downloading data now", 0);
						string fileListing = wc.DownloadString(url);
						Logging.LogMessage("Got " + fileListing.Length +" bytes", 0);
						DatastoreAndFolderListing listing = new DatastoreAndFolderListing();
						listing.Datastore = datastore;
						listing.Folder = folder;
						listing.FileListing = fileListing;
						fileListings.Add(listing);
					}
				}
			}
			finally
			{
				if (startedIgnoringCertificateErrors)
				{
					StopIgnoringCertificateErrors();
				}
			}
			return fileListings;
		}

		private static bool StartIgnoringCertificateErrors()
		{
			// Returns true only when this call installed the callback; that tells the caller it
			// owns the callback and must call StopIgnoringCertificateErrors. Connect installs a
			// callback that stays in place, so after Connect this returns false and changes
			// nothing.
			Logging.LogMessage("Starting to ignore SSL certificate errors", 0);
			// Bypass SSL https (TLS)
            if (ServicePointManager.ServerCertificateValidationCallback == null)
			{
				Logging.LogMessage("Setting new callback function now", 2);
            	ServicePointManager.ServerCertificateValidationCallback = 	delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) { return true; };
            	return true;
			}
			Logging.LogMessage("Callback function already set, doing nothing", 2);
			return false;
		}
		
		private static void StopIgnoringCertificateErrors()
		{
			// Clears whatever callback is set, whoever set it. Callers guard this call with the
			// flag from StartIgnoringCertificateErrors so they only clear a callback they
			// installed.
			Logging.LogMessage("Stopping ignoring SSL certificate errors", 0);
			// Bypass check SSL https (TLS)
            if (ServicePointManager.ServerCertificateValidationCallback == null)
			{
            	Logging.LogMessage("No callback function was set, doing nothing", 2);
            	return;
			}
			// "Revert to default."
            ServicePointManager.ServerCertificateValidationCallback = null;
			Logging.LogMessage("Callback function removed", 2);
		}
		
		internal static VirtualMachineBasicInfo ParseVirtualMachineInformation(ObjectContent[] contentObjects)
		{
			// Reads the property sets from GetVirtualMachineInformation into one
			// VirtualMachineBasicInfo, choosing by property name: name, config (independent
			// disks), runtime (power state) and layout (disk files). A null or empty array throws
			// ArgumentNullException. If a property name appears again, it overwrites Name and IsOn
			// and rebuilds the independent-disk list, while DiskNames keeps growing.
			if (contentObjects == null || contentObjects.Length == 0)
			{
				throw new ArgumentNullException("contentObjects");
			}
			VirtualMachineBasicInfo vmInfo = new VirtualMachineBasicInfo();
			Logging.LogMessage("Parsing virtual machine information from " + contentObjects.Length + " objects", 0);
			int i = 1;
			foreach (ObjectContent objContent in contentObjects)
			{
				Logging.LogMessage("Object #" + i + ":", 2);
				Logging.LogMessage("ManagedObject reference: " + objContent.obj.type + "=" + objContent.obj.Value, 4);
				foreach (DynamicProperty dp in objContent.propSet)
				{
					string name = string.Empty;
					try
					{
						// The name is assigned before the value is logged. A value whose ToString
						// throws, such as a null value, is therefore still handled below by its
						// name.
						name = dp.name;
						Logging.LogMessage("Reading property name: " + name, 0);
						Logging.LogMessage("Property value: " + dp.val.ToString(), 0);
					}
					catch (Exception ex)
					{
						Logging.LogMessage("Exception reading property.name: " + ex.Message, 0);
					}
					if (name == "name")
					{
						Logging.LogMessage("Found a name object", 0);
						vmInfo.Name = dp.val.ToString();
					}
					if (name == "config")
					{
						Logging.LogMessage("Found a config object. Now checking for independent disks", 0);
						try
						{
							VirtualMachineConfigInfo config = ((VirtualMachineConfigInfo)dp.val);
							vmInfo.HasIndependentDisks = false;
							// An existing list is emptied rather than replaced, so a later config
							// property replaces the earlier results.
							if (vmInfo.IndependentDisks == null)
							{
								vmInfo.IndependentDisks = new List<string>();
							}
							else
							{
								vmInfo.IndependentDisks.Clear();
							}
							foreach (VirtualDevice device in config.hardware.device)
							{
								string diskMode = "";
								string fileName = ""; 
								if (device.backing is VirtualDiskFlatVer1BackingInfo)
								{
									diskMode = ((VirtualDiskFlatVer1BackingInfo)device.backing).diskMode;
									fileName = ((VirtualDiskFlatVer1BackingInfo)device.backing).fileName;
								}
								else if (device.backing is VirtualDiskFlatVer2BackingInfo)
								{
									diskMode = ((VirtualDiskFlatVer2BackingInfo)device.backing).diskMode;
									fileName = ((VirtualDiskFlatVer2BackingInfo)device.backing).fileName;
								}
								else if (device.backing is VirtualDiskRawDiskMappingVer1BackingInfo)
								{
									diskMode = ((VirtualDiskRawDiskMappingVer1BackingInfo)device.backing).diskMode;
									fileName = ((VirtualDiskRawDiskMappingVer1BackingInfo)device.backing).fileName;
								}
								else if (device.backing is VirtualDiskSparseVer1BackingInfo)
								{
									diskMode = ((VirtualDiskSparseVer1BackingInfo)device.backing).diskMode;
									fileName = ((VirtualDiskSparseVer1BackingInfo)device.backing).fileName;
								}
								else if (device.backing is VirtualDiskSparseVer2BackingInfo)
								{
									diskMode = ((VirtualDiskSparseVer2BackingInfo)device.backing).diskMode;
									fileName = ((VirtualDiskSparseVer2BackingInfo)device.backing).fileName;
								}
								// Only the five disk backing types above supply diskMode. Any
								// other device keeps an empty mode and is never counted. A mode
								// containing "independent", such as independent_persistent,
								// records the file, and a failure anywhere in this loop is logged
								// and leaves a partial list.
								if (diskMode.IndexOf("independent", StringComparison.Ordinal) != -1)
								{
									Logging.LogMessage("Virtual machine contains independent disk: " + fileName, 0);
									vmInfo.HasIndependentDisks = true;
									vmInfo.IndependentDisks.Add(fileName);
								}
							}
						}
						catch (Exception ex)
						{
							Logging.LogMessage("Exception checking for independent disks: " + ex.Message, 0);
						}
					}
					if (name == "runtime")
					{
						Logging.LogMessage("Found a runtime object", 0);
						try
						{
							VirtualMachineRuntimeInfo rt = ((VirtualMachineRuntimeInfo)dp.val);
							// Any state other than poweredOn, including suspended, gives false. If
							// the cast fails, IsOn keeps its previous value.
							vmInfo.IsOn = (rt.powerState == VirtualMachinePowerState.poweredOn);
							Logging.LogMessage("Successfully read runtimeInfo.powerState", 0);
						}
						catch (Exception ex)
						{
							Logging.LogMessage("Exception reading runtimeInfo.powerState object: " + ex.Message, 0);
						}
					}
					if (name == "layout")
					{
						Logging.LogMessage("Found a layout object", 0);
						// Passing the whole ObjectContent lets the helper find the layout property
						// itself. Passing true also adds the derived -flat names, so DiskNames can
						// hold both descriptor and flat files.
						List<string> paths = GetVirtualMachinePathsFromLayoutObject(objContent, true);
						Logging.LogMessage("Found " + paths.Count + " file(s) that are used by the virtual machine", 0);
						string extensionToMatch = ".vmdk";
						foreach (string path in paths)
						{
							string pathLower = path.ToLower();
							if (pathLower.EndsWith(extensionToMatch))
							{
								// Names ending in a dash and six digits before .vmdk, such as
								// "vm1-000001.vmdk", count as snapshot disks and are left out.
								// "vm1-flat.vmdk" does not match the pattern and is kept.
								string snapshotRegexPattern = @"^.*-\d{6}\.vmdk$";
								bool isSnapshotDisk = System.Text.RegularExpressions.Regex.IsMatch(pathLower, snapshotRegexPattern);
								if (!isSnapshotDisk)
								{
									if (vmInfo.DiskNames == null)
									{
										vmInfo.DiskNames = new List<string>();
									}
									// Duplicates are checked in the original case, although the
									// filter above compared lower-case text.
									if (!vmInfo.DiskNames.Contains(path))
									{
										vmInfo.DiskNames.Add(path);
										Logging.LogMessage("Found a matching file \"" + path + "\"", 2);
									}
								}
							}
						}
					}
				}
				i++;
			}
			return vmInfo;
		}
		
		private static ObjectContent[] GetVirtualMachineObjectsFromHost(VimService vimService)
		{
			// Asks the host's property collector for the name of every VirtualMachine reachable
			// from the root folder "ha-folder-root". The traversal specs from
			// BuildSelectionObjectsForSearch let the collector walk through folders, datacenters,
			// compute resources, hosts and resource pools to reach them. Because only "name" is
			// requested, callers expect it as each result's first property.
			Logging.LogMessage("Getting virtual machines from host \"" + vimService.Url + "\"", 0);
			ManagedObjectReference propCollector = new ManagedObjectReference();
			propCollector.type = "PropertyCollector";
			propCollector.Value = "ha-property-collector";
			PropertyFilterSpec spec = new PropertyFilterSpec();
			spec.propSet = new PropertySpec[] { new PropertySpec() };
			spec.propSet[0].all = false;
			// allSpecified follows all so that the value is serialized. With all set to false,
			// only the paths in pathSet are returned.
			spec.propSet[0].allSpecified = spec.propSet[0].all;
			spec.propSet[0].type = "VirtualMachine";
			spec.propSet[0].pathSet = new string[] { "name"};
			ManagedObjectReference folderMor = new ManagedObjectReference();
			folderMor.type = "Folder";
			folderMor.Value = "ha-folder-root";
			spec.objectSet = new ObjectSpec[] { new ObjectSpec() };
			spec.objectSet[0].obj = folderMor;
			spec.objectSet[0].skip = false;
			spec.objectSet[0].selectSet = BuildSelectionObjectsForSearch();
			ObjectContent[] results = vimService.RetrieveProperties(propCollector, new PropertyFilterSpec[] { spec });
			Logging.LogMessage("Received properties from host", 0);
			Logging.DumpObjectContent(results);
			return results;
		}

		private static SelectionSpec[] BuildSelectionObjectsForSearch()
		{
			// Each TraversalSpec follows one property from one object type, and selectSet entries
			// refer to other specs by name, so the names must match exactly. All eight specs are
			// returned, so every name used in any selectSet is defined. rpToRp refers back to
			// itself to walk nested resource pools.
			Logging.LogMessage("Building selection objects for search", 0);
			TraversalSpec rpToVm = new TraversalSpec();
			rpToVm.name = "rpToVm";
			rpToVm.type = "ResourcePool";
			rpToVm.path = "vm";
			rpToVm.skip = false;
			rpToVm.skipSpecified = true;
      		TraversalSpec rpToRp = new TraversalSpec();
			rpToRp.name = "rpToRp";
			rpToRp.type = "ResourcePool";
			rpToRp.path = "resourcePool";
			rpToRp.skip = false;
			rpToRp.skipSpecified = true;
      		rpToRp.selectSet = new SelectionSpec[] { new SelectionSpec(), new SelectionSpec() };
      		rpToRp.selectSet[0].name = "rpToRp";
      		rpToRp.selectSet[1].name = "rpToVm";
			TraversalSpec crToRp = new TraversalSpec();
			crToRp.name = "crToRp";
			crToRp.type = "ComputeResource";
			crToRp.path = "resourcePool";
			crToRp.skip = false;
			crToRp.skipSpecified = true;
			crToRp.selectSet = new SelectionSpec[] { new SelectionSpec(), new SelectionSpec() };
			crToRp.selectSet[0].name = "rpToRp";
			crToRp.selectSet[1].name = "rpToVm";
			TraversalSpec crToH = new TraversalSpec();
			crToH.name = "crToH";
			crToH.type = "ComputeResource";
			crToH.path = "host";
			crToH.skip = false;
			crToH.skipSpecified = true;
			TraversalSpec dcToHf = new TraversalSpec();
			dcToHf.name = "dcToHf";
			dcToHf.type = "Datacenter";
			dcToHf.path = "hostFolder";
			dcToHf.skip = false;
			dcToHf.selectSet = new SelectionSpec[] { new SelectionSpec() };
			dcToHf.selectSet[0].name = "visitFolders";
			TraversalSpec dcToVmf = new TraversalSpec();
			dcToVmf.name = "dcToVmf";
			dcToVmf.type = "Datacenter";
			dcToVmf.path = "vmFolder";
			dcToVmf.skip = false;
			dcToVmf.skipSpecified = true;
			dcToVmf.selectSet = new SelectionSpec[] { new SelectionSpec() };
			dcToVmf.selectSet[0].name = "visitFolders";
			TraversalSpec HToVm = new TraversalSpec();
			HToVm.name = "HToVm";
			HToVm.type = "HostSystem";
			HToVm.path = "vm";
			HToVm.skip = false;
			HToVm.skipSpecified = true;
			HToVm.selectSet = new SelectionSpec[] { new SelectionSpec  () };
			HToVm.selectSet[0].name = "visitFolders";
			// visitFolders recurses through childEntity and can hand off to every other spec. A VM
			// in a datacenter's vm folder is reached as: root folder, then visitFolders
			// (childEntity: the datacenter), then dcToVmf (vmFolder), then visitFolders
			// (childEntity: the VM).
			TraversalSpec visitFolders = new TraversalSpec();
			visitFolders.name = "visitFolders";
			visitFolders.type = "Folder";
			visitFolders.path = "childEntity";
			visitFolders.skip = false;
			visitFolders.skipSpecified = true;
			visitFolders.selectSet = new SelectionSpec[] { new SelectionSpec(), new SelectionSpec(), new SelectionSpec(), new SelectionSpec(), new SelectionSpec(), new SelectionSpec(), new SelectionSpec() };
			visitFolders.selectSet[0].name = "visitFolders";
			visitFolders.selectSet[1].name = "dcToHf";
			visitFolders.selectSet[2].name = "dcToVmf";
			visitFolders.selectSet[3].name = "crToH";
			visitFolders.selectSet[4].name = "crToRp";
			visitFolders.selectSet[5].name = "HToVm";
			visitFolders.selectSet[6].name = "rpToVm";
			return new SelectionSpec[] { visitFolders, dcToVmf, dcToHf, crToH, crToRp, HToVm, rpToVm, rpToRp };
		}
		
		internal static ObjectContent[] GetVirtualMachineInformation(VimService vimService, int machineId)
		{
			// Fetches one VM by its numeric id. With all set to true, the whole property set comes
			// back rather than only "snapshot", and ParseVirtualMachineInformation and the
			// snapshot methods pick name, config, runtime, layout and snapshot out of it. There is
			// a single object and no selectSet, so callers read element 0 as the VM.
			ManagedObjectReference machineMor = new ManagedObjectReference();
			machineMor.type = "VirtualMachine";
			machineMor.Value = machineId.ToString();
			PropertyFilterSpec spec = new PropertyFilterSpec();
			spec.propSet = new PropertySpec[] { new PropertySpec() };
			spec.propSet[0].all = true;
			spec.propSet[0].allSpecified = spec.propSet[0].all;
			spec.propSet[0].type = machineMor.type;
			spec.propSet[0].pathSet = new string[] { "snapshot" };
			spec.objectSet = new ObjectSpec[] { new ObjectSpec() };
			spec.objectSet[0].obj = machineMor;
			spec.objectSet[0].skip = false;
			ManagedObjectReference propCollector = new ManagedObjectReference();
			propCollector.type = "PropertyCollector";
			propCollector.Value = "ha-property-collector";
			return vimService.RetrieveProperties(propCollector, new PropertyFilterSpec[] { spec });
		}
		
		internal static void Disconnect(VimService vimService)
		{
			// Fetches the service content again only to get the session manager reference, then
			// ends the session held in this instance's cookie.
			ManagedObjectReference rootObj = new ManagedObjectReference();
			rootObj.type = "ServiceInstance";
			rootObj.Value = "ServiceInstance";
			ServiceContent service = vimService.RetrieveServiceContent(rootObj);
			vimService.Logout(service.sessionManager);
		}
		
		/// <param name="layoutObject">Object returned by the remote API call.</param>
		internal static List<string> GetVirtualMachinePathsFromLayoutObject(ObjectContent layoutObject, bool downloadFlatFile)
		{
			// Collects every path that the layout property names, in this order: config files plus
			// a derived .vmx, disk files plus each disk's derived -flat file when downloadFlatFile
			// is set, snapshot files, then log files. Duplicates are removed at the end, keeping
			// first occurrences, so this order is kept.
			List<string> paths = new List<string>();
			foreach (DynamicProperty dp in layoutObject.propSet) //propSet[0].name == "layout"
			{
				if (dp.name == "layout")
				{
					VirtualMachineFileLayout fileLayout = (VirtualMachineFileLayout)dp.val;
					Logging.LogMessage("Found a file layout object", 0);
					Logging.DumpFileLayout(fileLayout);
					Logging.LogMessage("Processing step 1, config files", 0);
					if (fileLayout.configFile.Length != 0)
					{
						paths.AddRange(fileLayout.configFile);
						Logging.LogMessage("Processing step 1b, manually adding .VMX configuration file", 0);
					
						// The .vmx name is made by swapping the extension of the first config
						// file, so "[ds1] vm1/vm1.nvram" gives "[ds1] vm1/vm1.vmx". A first config
						// file with no '.' makes Substring throw.
						string cfgFile= fileLayout.configFile[0];
						int pos      = cfgFile.LastIndexOf(".");
						//assume that there is always a single .VMX
						string p = cfgFile.Substring(0, pos) + ".vmx";				
						paths.Add(p); 
						Logging.LogMessage("Manually added path is \"" + p + "\"", 2);
					}
					
					Logging.LogMessage("Processing step 2, disks", 0);
					if (fileLayout.disk != null)
					{					
						if (fileLayout.disk.Length != 0)
						{
							// we need this info in order to calculate the flat vmdk name
							int minDiskFileLength  = Int32.MaxValue;
							int minInnerDiskFileLength = 0;
							int minOuterDiskFileLength = 0;
							int j = 0;
							
							foreach (VirtualMachineFileLayoutDiskLayout diskLayout in fileLayout.disk)
							{								
								paths.AddRange(diskLayout.diskFile);
								
								// Picks the shortest name in this disk's file list as its base
								// descriptor; the comparison is strict, so ties keep the earlier
								// name. For ["[ds1] vm1/vm1.vmdk", "[ds1] vm1/vm1-000001.vmdk"],
								// the first name wins at position (j, 0).
								for (int i=0;i<diskLayout.diskFile.Length;i++)
								{
									//check the single diskLayout element							
									if (diskLayout.diskFile[i].Length < minDiskFileLength) 
									{
										minInnerDiskFileLength = i;
										minOuterDiskFileLength = j;
										minDiskFileLength = diskLayout.diskFile[i].Length;
									} 
								}									
								j++;
								
								// if there were actually any disks, rewrite the min disk name to be a "flat" file
								if (j > 0)
								{
									//the diskname is the key (flat disk file), we can not use "key"
									string vmDiskName     = fileLayout.disk[minOuterDiskFileLength].diskFile[minInnerDiskFileLength]; 
									// "-flat" is inserted before the last ".vmdk", so "[ds1]
									// vm1/vm1.vmdk" becomes "[ds1] vm1/vm1-flat.vmdk". A name
									// without ".vmdk" adds nothing extra.
									int    vmDiskFileExtPos = vmDiskName.LastIndexOf(".vmdk");
									if (vmDiskFileExtPos > 0)
									{
										string modifiedDiskName = vmDiskName.Insert(vmDiskFileExtPos, "-flat");
										if (downloadFlatFile)
										{
											paths.Add(modifiedDiskName);
										}
									}
								}
								
								// Resetting the trackers here makes the shortest name a per-disk
								// choice rather than one choice across all disks.
								minInnerDiskFileLength = 0; 
								minOuterDiskFileLength = 0;
								minDiskFileLength  = Int32.MaxValue;
							}
						}
					}
					else
					{
						Logging.LogMessage("There are no disks to go through", 0);
					}
					
					Logging.LogMessage("Processing step 3, snapshots", 0);
					if (fileLayout.snapshot != null)
					{						
						if (fileLayout.snapshot.Length != 0)
						{
							foreach (VirtualMachineFileLayoutSnapshotLayout snapLayout in fileLayout.snapshot)
							{
								paths.AddRange(snapLayout.snapshotFile);
							}
						}
					}					
					else
					{
						Logging.LogMessage("There are no snapshots to go through", 0);
					}
					
					Logging.LogMessage("Processing step 4, log files", 0);
					if (fileLayout.logFile != null)
					{
						if (fileLayout.logFile.Length != 0)
						{
							paths.AddRange(fileLayout.logFile);
						}
					}
					else
					{
						Logging.LogMessage("There are no log files to go through", 0);
					}
				}
			}
			int pathCntBeforeDuplicateRemove = paths.Count;
			Logging.LogMessage("Starting to remove duplicate path entries, there are " + pathCntBeforeDuplicateRemove + " entries originally", 0);
			List<string> uniquePaths = new List<string>();
			foreach (string path in paths)
			{
				// IndexOf compares case-sensitively, so names that differ only in case are both
				// kept.
				if (uniquePaths.IndexOf(path) < 0)
				{
					uniquePaths.Add(path);
				}
				else
				{
					Logging.LogMessage("Entry \"" + path + "\" is a duplicate, removing it", 2);
				}
			}
			Logging.LogMessage("After removing duplicates, there are " + uniquePaths.Count + " path entries left", 0);
			return uniquePaths;
		}

		/// <summary>
		/// Take a snapshot of a virtual machine.
		/// </summary>
		internal static void TakeSnapshot(VimService vimService, int machineId, bool memory)
		{
			// The description embeds an MD5 of the machine id plus a fixed product text.
			// RemoveAllSnapshots recomputes the same hash and removes snapshots whose description
			// contains it, so the two texts must stay the same. The snapshot name carries a local
			// timestamp, and no exception from the snapshot calls escapes this method.
			Logging.LogMessage("Taking a snapshot of the virtual machine id " + machineId.ToString(), 0);
			string ixlebexHash = Utilities.HashMD5(machineId.ToString() + "Ixlebex Backup");
			string shotDescription = "Snapshot taken by Ixlebex Backup (" + ixlebexHash + ")";
			ManagedObjectReference machineMor = new ManagedObjectReference();
			machineMor.type = "VirtualMachine";
			machineMor.Value = machineId.ToString();
			// Quiescing is taken from the command line and passed to both the version-4 create
			// call and the other-version create calls.
			bool quiesce = CommandLine.Parameters.QuiesceFileSystem;
			string shotName = "Ixlebex Backup Snapshot " + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
		
			if (Logging.IsVersion4)
			{
				// ESXi 4
				try
				{
					// On ESXi 4, the asynchronous proxy pair returns the task reference, and
					// waitForValues then blocks until info.state is success or error. result
					// follows the filterProps order, so result[0] is the state and result[1] is
					// the error.
					var asyncRes = vimService.BeginCreateSnapshot_Task(machineMor, shotName, shotDescription, memory, quiesce, null, null);
					var task     = vimService.EndCreateSnapshot_Task(asyncRes);
					object[] result = waitForValues(vimService, task, new string[] {"info.state", "info.error", "info.progress"}, new string[] {"state"}, new Object[][] {new Object[] {TaskInfoState.success, TaskInfoState.error}});
					if (!result[0].Equals(TaskInfoState.success))
					{
						// A state other than success becomes an exception, so the catch below
						// prints ESX_OP_SSER.
						throw new Exception(result[1] != null ? result[1].ToString() : "Undefined error");
					}
					Logging.LogMessage("Snapshot created successfully", 0);
					Console.WriteLine("ESX_OP_SSOK");
				}
				catch (Exception ex)
				{
					Console.WriteLine("ESX_OP_SSER");
					Logging.LogMessage("Exception creating the snapshot (" + ex.Message + "). Snapshot cannot be created (4.x).", 0);
				}
			}
			else
			{
				// Try to use the new API with progress
				try
				{
					// Other versions start the task directly and wait the same way. Here an error
					// state prints ESX_OP_SSER and logs the details without throwing.
					ManagedObjectReference taskMor = vimService.CreateSnapshot_Task(machineMor, shotName, shotDescription, memory, quiesce);
					object[] result = waitForValues(vimService, taskMor, new string[] {"info.state", "info.error", "info.progress"}, new string[] {"state"}, new Object[][] {new Object[] {TaskInfoState.success, TaskInfoState.error}});
					Logging.LogMessage("Snapshot created. Now reading result ...", 0);
					if (result[0].Equals(TaskInfoState.success))
					{
						Logging.LogMessage("Snapshot created successfully", 0);
						Console.WriteLine("ESX_OP_SSOK");
					}
					else
					{
						Console.WriteLine("ESX_OP_SSER");
						Logging.LogMessage("Error creating the snapshot", 0);
						try
						{
							if (result[1] != null)
							{
								Logging.LogMessage("Error details creating the snapshot: " + result[1].ToString(), 0);
							}
							else
							{
								Logging.LogMessage("Undefined error creating the snapshot", 0);
							}
						}
						catch (Exception ex)
						{
							Logging.LogMessage("Exception reading the snapshot result: " + ex.Message, 0);
						}
					}
				}
				// If fails, continue using the 3.5 version ...
				catch (Exception ex)
				{
					// If starting the task or waiting throws, the snapshot is requested again
					// through the asynchronous proxy pair without waiting on the task. This path
					// prints neither ESX_OP_SSOK nor ESX_OP_SSER.
					Logging.LogMessage("Exception creating the snapshot with progress (" + ex.Message + "). Now trying to create the snasphot in a different way ...", 0);
					
					// ESXi 3.5
					try
					{
						var asyncRes = vimService.BeginCreateSnapshot_Task(machineMor, shotName, shotDescription, memory, quiesce, null, null);
						vimService.EndCreateSnapshot_Task(asyncRes);
					}
					catch (Exception ex2)
					{
						Logging.LogMessage("Exception creating the snapshot (" + ex2.Message + "). Snapshot cannot be created.", 0);
					}				
				}				
			}			

		}
		
		// Wait for (filter) property changes to return data(reach one of the expected states array of the change item)
		// @param filterProps - property specifications of filter properties
		// @param endWaitProps - if all expected state reached
		// @param expectedVals - expectd states array of change item
		// @return values of endWaitProps item 
		public static Object[] waitForValues(VimService vimService, ManagedObjectReference objmor, String[] filterProps,
											String[] endWaitProps, Object[][] expectedVals) 
		{
			// Version string for update monitor
			// update the version with result of waitforupdate
			String version = "";
			// Registers a property filter for filterProps on objmor and loops on WaitForUpdates,
			// passing back the last version so that each call returns only newer changes. Each
			// change is copied into endVals and filterVals by name, and the loop stops when an
			// endWaitProps slot equals one of its expected values. The returned array follows the
			// filterProps order. A failed wait still destroys the filter and is then rethrown.
			Object[] endVals = new Object[endWaitProps.Length];
			Object[] filterVals = new Object[filterProps.Length];

			// Create filter specification
			PropertyFilterSpec spec = new PropertyFilterSpec();

			// Associate ObjectSpec and PropertySpec to PropertyFilterSpec
			spec.objectSet = new ObjectSpec[1]{ new ObjectSpec()};
			spec.objectSet[0].obj = objmor;

			spec.propSet = new PropertySpec[1] { new PropertySpec()};
			spec.propSet[0].pathSet = filterProps;
			spec.propSet[0].type = objmor.type;

			// With no select specs, only objmor itself is watched.
			spec.objectSet[0].selectSet = null;
			// set no root object,
            spec.objectSet[0].skip = false;

			// Get PropertyCollector object, suggest use method from serviceContent
			// instead of use ManagedObjectReference directly.
			ManagedObjectReference propCollector = new ManagedObjectReference();
			propCollector.type = "PropertyCollector";
			propCollector.Value = "ha-property-collector";

			// CreateFilter in PropertyCollector
			ManagedObjectReference filterSpecRef = vimService.CreateFilter(propCollector, spec, true);

			bool reached = false;
			UpdateSet updateset = null;
			ObjectUpdate[] objupary = null;
			ObjectUpdate objup = null;
			int wCnt = 0;
			// A failed wait ends the loop; it is thrown once the filter is destroyed
			Exception waitException = null;

			while (!reached && waitException == null) 
			{
                try
                {
                    // wCnt starts at 0 and goes up once per pass, so KeepAlive first runs on the
                    // 32nd pass and then on every 31st pass after that. Any failure is only
                    // logged.
                    if (wCnt > 30)
                    {
                        string errstr = KeepAlive(vimService);
                        if (errstr != "")
                        {
                            Logging.LogMessage("Error sending keepalive message: " + errstr, 0);       
                        }
                        wCnt = 0;
                    }    
                    wCnt++;
                }
                catch (Exception ex) 
                {
                    //keepAlive exception shouldn't block the execution
                    Logging.LogMessage("Exception sending keepalive message: " + ex.Message, 0);       
                }
				
				try
				{
					// An empty version on the first call returns the current values of the
					// filtered properties. Later calls pass the previous version and block until
					// something changes.
					updateset = vimService.WaitForUpdates(propCollector, version); //ws timeout/blocked (for more than 1h)
					try
					{
						string progress = "";
						// The progress value is picked by position, not by name: with two or three
						// object updates it is the second change of the first object, and with one
						// it is the first change. It is printed as ESX_OP_PERC|SNAPSHOT|<value>
						// for every task waited on here, power tasks included, and any failure
						// only skips the print.
						if (updateset.filterSet[0].objectSet.Length == 2 || updateset.filterSet[0].objectSet.Length == 3)
						{
							progress = updateset.filterSet[0].objectSet[0].changeSet[1].val.ToString();
						}
						else if (updateset.filterSet[0].objectSet.Length == 1)
						{
							progress = updateset.filterSet[0].objectSet[0].changeSet[0].val.ToString();
						}						
						Console.WriteLine("ESX_OP_PERC|SNAPSHOT|" + progress);
					}
					catch (Exception ex)
					{
						Logging.LogMessage("Exception writing current snapshot progress: " + ex.Message, 0);
					}
					version = updateset.version;
					if (updateset == null || updateset.filterSet == null)
						continue;

					foreach (PropertyFilterUpdate filtup in updateset.filterSet)
					{
						objupary = filtup.objectSet;
						objup = null;
						for (int oi=0;oi < objupary.Length;oi++)
						{
							objup = objupary[oi];

							// kind of update job does to the object
							// there three kinds: "enter", "leave", "modify"
							if (objup.kind == ObjectUpdateKind.enter || 
								objup.kind == ObjectUpdateKind.leave ||
								objup.kind == ObjectUpdateKind.modify)
							{
								foreach( PropertyChange pc in objup.changeSet)
								{
									updateValues(endWaitProps, endVals, pc);
									updateValues(filterProps, filterVals, pc);
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					Logging.LogMessage("Exception waiting for status update (1): " + ex.Message, 0);
					waitException = ex;
				}
				
				try
				{
					// check if the endWaitProps property was catched
					for (int endi=0;endi < endVals.Length && !reached;endi++)
					{
						for (int chgi=0; chgi < expectedVals[endi].Length && !reached; chgi++)
						{
							reached = (expectedVals[endi][chgi].Equals(endVals[endi])) || reached;
						}
					}
				}
				catch (Exception ex)
				{
					Logging.LogMessage("Exception waiting for status update (2): " + ex.Message, 0);	
				}
			}
			// Destroy the filter when we are done.
			try
			{
				// The filter is destroyed whether the wait ended or failed, so it is not left on
				// the property collector.
				vimService.DestroyPropertyFilter(filterSpecRef);
			}
			catch (Exception ex)
			{
				Logging.LogMessage("Exception destroying property filter: " + ex.Message, 0);
			}
			if (waitException != null)
			{
				throw waitException;
			}
			return filterVals;
		}

		// Copy filtered endWaitProps value from change set to endVals array
		// @param props - names of properties to be updated
		// @param vals - the array of values to be updated
		// @param propchg - change set
		public static void updateValues(String[] props, Object[] vals, PropertyChange propchg)
		{
			// Matches by substring. A change named "info.state" fills every slot whose name it
			// contains, so both the endWaitProps entry "state" and the filterProps entry
			// "info.state" take its value. A remove operation stores an empty string instead of
			// the value. A change to the whole "info" object contains none of these names and
			// fills nothing.
			for (int findi=0; findi < props.Length; findi++)
			{
				if ( propchg.name.LastIndexOf(props[findi]) >= 0)
				{
					if (propchg.op == PropertyChangeOp.remove)
					{
						vals[findi] = "";
					}
					else
					{
						vals[findi] = propchg.val;
					}
				}
			}
		}
	
		/// <summary>
		/// Remove all snapshots of a virtual machine taken by the backup.
		/// </summary>
		internal static void RemoveAllSnapshots(VimService vimService, int machineId)
		{
			// Recomputes the hash that TakeSnapshot puts into its descriptions and removes every
			// snapshot whose description contains it. Any exception is logged at level 2 and not
			// rethrown.
			Logging.LogMessage("Removing all snapshots of the virtual machine id " + machineId.ToString(), 0);
			try
			{
				string ixlebexHash = Utilities.HashMD5(machineId.ToString() + "Ixlebex Backup");
				RemoveSnapshotsByPartialDescription(vimService, machineId, ixlebexHash);
			}
			catch (Exception ex)
			{
				Logging.LogMessage("Exception removing snapshots: " + ex.Message, 2);
			}
		}
		
		internal static void RemoveSnapshotsRecursively(VimService vimService, int machineId, string partialdescription, VirtualMachineSnapshotTree[] snapList)
		{
			// increase timeout to one hour
			vimService.Timeout = 3600000; //ms
			// Walks the tree depth first, removing children before their parent, and matches
			// descriptions by substring, ignoring case. A failure on one snapshot is logged and
			// recorded with SetFailureStatus and error ID 001CRS, and the walk then goes on to the
			// next snapshot.
			foreach (VirtualMachineSnapshotTree snap in snapList)
			{
				if (snap.childSnapshotList != null)
				{
					RemoveSnapshotsRecursively(vimService, machineId, partialdescription, snap.childSnapshotList);
				}
				
				if (snap.description.IndexOf(partialdescription, StringComparison.OrdinalIgnoreCase) != -1)
				{
					string snapDesc = snap.description;
					string snapName = "";
					try
					{
						snapName = snap.snapshot.Value;
						Logging.LogMessage("Removing snapshot " + snapName + " (" + snapDesc + ") for machine " + machineId, 0);
						if (Logging.IsVersion4) 
						{
							// The wait's result is not read here;
							// RemoveSnapshotsByPartialDescription checks afterwards by counting
							// the matching snapshots that remain.
							IAsyncResult asyncRes = vimService.BeginRemoveSnapshot_Task(snap.snapshot, true, true, true, null, null);
							ManagedObjectReference taskMor = vimService.EndRemoveSnapshot_Task(asyncRes);
							waitForValues(vimService, taskMor, new string[] {"info.state", "info.error", "info.progress"}, new string[] {"state"}, new Object[][] {new Object[] {TaskInfoState.success, TaskInfoState.error}});
						}
						else
						{
							try
							{
								ManagedObjectReference taskMor = vimService.RemoveSnapshot_Task(snap.snapshot, true, true, true);
								Logging.LogMessage("Starting snapshot removal: " + snapName, 0);
								waitForValues(vimService, taskMor, new string[] {"info.state", "info.error", "info.progress"}, new string[] {"state"}, new Object[][] {new Object[] {TaskInfoState.success, TaskInfoState.error}});
							}
							catch (Exception ex)
							{
								Logging.LogMessage("Exception removing snapshot (with progress) " + snapName + " (" + snapDesc + ") for machine " + machineId + ": " + ex.Message, 0);
								//lets try with an older way
								IAsyncResult asyncRes = vimService.BeginRemoveSnapshot_Task(snap.snapshot, true, true, true, null, null);
								vimService.EndRemoveSnapshot_Task(asyncRes);
							}
						}
						
						Logging.LogMessage("Snapshot " + snapName + " (" + snapDesc + ") for machine " + machineId + " removed correctly", 0);
					}
					catch (Exception ex)
					{
						Logging.LogMessage("Exception removing snapshot " + snapName + " (" + snapDesc + ") for machine " + machineId + ": " + ex.Message, 0);
						Logging.SetFailureStatus("Error removing virtual machine snapshot " + snapName + " (" + snapDesc + "): " + ex.Message);
						Logging.SetErrorID("001CRS");
					}
				}
			}
			// Sets the timeout back to the 60-second value that Connect uses.
			vimService.Timeout = 60000;
		}
		
		internal static void RemoveSnapshotsByPartialDescription(VimService vimService, int machineId, string partialdescription)
		{
			// Removes matching snapshots, pauses one second and reads the snapshot tree again.
			// Matches still present are counted into the shared Logging._iNumSnapshots, and any
			// left over set error ID 001CRS.
			Logging.LogMessage("Finding created snapshots for machine " + machineId, 0);
			bool foundSnap = false;
			ObjectContent[] machines = GetVirtualMachineInformation(vimService, machineId);
			foreach (DynamicProperty dp in machines[0].propSet)
			{
				if (dp.name == "snapshot")
				{
					VirtualMachineSnapshotInfo snapInfo = (VirtualMachineSnapshotInfo)dp.val;
					if (snapInfo.rootSnapshotList != null)
					{
						RemoveSnapshotsRecursively(vimService, machineId, partialdescription, snapInfo.rootSnapshotList);
						foundSnap = true;
					}
				}
			}
			if (foundSnap)
			{
				// The counter must be reset here because CountVmSnapshotsRecursively only adds to
				// it.
				Logging._iNumSnapshots = 0;
				System.Threading.Thread.Sleep(1000);
				foreach (DynamicProperty dp in GetVirtualMachineInformation(vimService, machineId)[0].propSet)
				{				
					if (dp.name == "snapshot")
					{
						VirtualMachineSnapshotInfo snapInfo = (VirtualMachineSnapshotInfo)dp.val;
						if (snapInfo.rootSnapshotList != null)
						{
							CountVmSnapshotsRecursively(vimService, machineId, partialdescription, snapInfo.rootSnapshotList);
						}
					}
				}
				if (Logging._iNumSnapshots > 0)
				{
					Logging.LogMessage("Error removing snapshots for machine " + machineId + ": some snapshot cannot be removed (" + Logging._iNumSnapshots + ")", 0);
					Logging.SetErrorID("001CRS");
				}
			}
		}
		
		internal static int CountVmSnapshotsRecursively(VimService vimService, int machineId, string partialdescription, VirtualMachineSnapshotTree[] snapList)
		{
			// Adds one to Logging._iNumSnapshots for each snapshot in the tree whose description
			// contains partialdescription, ignoring case. Recursive calls add to the same counter,
			// so the value returned is the running total, not this subtree's count.
			foreach (VirtualMachineSnapshotTree snap in snapList)
			{
				if (snap.childSnapshotList != null)
				{
					CountVmSnapshotsRecursively(vimService, machineId, partialdescription, snap.childSnapshotList);
				}
				
				if (snap.description.IndexOf(partialdescription, StringComparison.OrdinalIgnoreCase) != -1)
				{
					Logging.LogMessage("Snapshot " + partialdescription + " not removed", 0);
					Logging._iNumSnapshots++;
				}
			}
			return Logging._iNumSnapshots;
		}
		
		internal static void ParseDatastoreString(string serviceUrl, string vmFile, List<string> otherPaths, out string datacenter, out string datastore, out string filename, out string fileUrl)
		{
			Logging.LogMessage("Parsing data store string \"" + vmFile + "\"", 0);
			datacenter = "";
			datastore = "";
			filename = "";
			fileUrl = "";
			if (IsSimpleVmPath(vmFile))
			{
				foreach (string otherPath in otherPaths)
				{
					if (!IsSimpleVmPath(otherPath))
					{
						string otherDatacenter, otherDatastore, otherFilename, otherFileUrl;
						ParseDatastoreString(serviceUrl, otherPath, otherPaths, out otherDatacenter, out otherDatastore, out otherFilename, out otherFileUrl);
						string otherFolder = GetFolderFromVmFileUrl(otherFileUrl);
						//so, for something as: [a] b/c/d we don't know if "b" is a valid datastore (normal be).
						string pathFormat = "[{0}] {1}/{2}";
						vmFile = string.Format(pathFormat, otherDatastore, otherFolder, vmFile);
						break;
					}
				}
			}			
			int closingBraceIndex = vmFile.IndexOf("]");
			datastore = vmFile.Substring(1, closingBraceIndex - 1);
			datacenter = "ha-datacenter";
			string pathInDatastore = vmFile.Substring(closingBraceIndex + 2);
			int lastSlashIndex = vmFile.LastIndexOf("/");
			filename = vmFile.Substring(lastSlashIndex + 1);
			lastSlashIndex = serviceUrl.LastIndexOf("/");
			string prefix = serviceUrl.Substring(0, lastSlashIndex);
			string fileUrlFormat = "{0}/folder/{1}?dcPath={2}&dsName={3}";
			fileUrl = string.Format(fileUrlFormat, prefix, pathInDatastore, datacenter, datastore);
		}
		
		internal static bool IsSimpleVmPath(string vmPath)
		{
			// A path is simple when it lacks '[' or lacks '/'. "vm1.vmx" and "[ds1] vm1.vmx" are
			// simple; "[ds1] vm1/vm1.vmx" is not.
			bool isSimple = true;
			if (vmPath.Contains("[") && vmPath.Contains("/"))
			{
				isSimple = false;
			}
			return isSimple;
		}
			
		internal static bool IsVirtualMachineDiskFileButNotFlatFile(string filename)
		{
			// The check ignores case: "vm1.VMDK" gives true, while "vm1-flat.vmdk" and "vm1.vmx"
			// give false.
			string filenameLower = filename.ToLower();
			string endString = ".vmdk";
			return filenameLower.EndsWith(endString) && !filenameLower.EndsWith("-flat" + endString);
		}
		
		private static string GetFolderFromVmFileUrl(string fileUrl)
		{
			// Returns the text between "/folder/" and the last '/'. For
			// ".../folder/vm1/vm1.vmdk?dcPath=ha-datacenter&dsName=ds1" it is "vm1", and a path
			// such as "a/b/x.vmdk" gives "a/b". This depends on the query string containing no
			// '/'.
			int startPos = fileUrl.IndexOf("/folder/") + 8;
			int endPos   = fileUrl.LastIndexOf("/") - startPos ;
			return fileUrl.Substring(startPos, endPos);

		}
		
		/// <summary>
		/// Reboot a virtual machine using the API
		/// </summary>
		/// <returns>True: rebooted, False: was powered off, so it started (or it was already starting).</returns>
		internal static bool RebootVirtualMachine(VimService vimService, int machineId)
		{
			ManagedObjectReference machineMor = new ManagedObjectReference();
			machineMor.type = "VirtualMachine";
			machineMor.Value = machineId.ToString();
			
			// Asks the guest to restart. The exception text, in lower case, decides what happens
			// next: "powered off" powers the VM on instead and returns that result, "vmware tools"
			// adds a warning and returns false, and any other exception is rethrown.
			try
			{
				Logging.LogMessage("Starting to reboot virtual machine with id " + machineId, 0);
				var asyncRes = vimService.BeginRebootGuest(machineMor, null, null);
				Logging.LogMessage("Reboot request successfully sent", 2);
				//note: endfailure may not be detected (VMware tools not working or other problem).					
				vimService.EndRebootGuest(asyncRes);				
				Logging.LogMessage("Reboot operation completed", 0);
			}
			catch (Exception ex)
			{
				Logging.LogMessage("Exception: " + ex.Message, 2);
				string msg = ex.Message.ToLower();
				if (msg.Contains("powered off")) 
				{
					Logging.LogMessage("Virtual machine is powered of, trying to power it on", 2);
					return StartVirtualMachine(vimService, machineId);
				}
				else if (msg.Contains("vmware tools"))
				{
					string msg2 = "Virtual machine does not have VMware Tools installed, cannot reboot";
					Logging.WarningMessages.Add(msg2);
					Logging.LogMessage(msg2, 2);
					return false;
				}
				else
				{
					throw;
				}
			}
			
			Logging.LogMessage("Reboot request completed", 2);
			return true;
		}
		
		internal static bool StartVirtualMachine(VimService vimService, int machineId)
		{
			ManagedObjectReference machineMor = new ManagedObjectReference();
			machineMor.type = "VirtualMachine";
			machineMor.Value = machineId.ToString();
			ManagedObjectReference hostMor = new ManagedObjectReference();
			hostMor.type = "HostSystem";
			hostMor.Value = "ha-host";
			// Targets the standalone host "ha-host", waits for the task and returns true only when
			// its state is success. A failed wait is rethrown by waitForValues and not caught
			// here.
			Logging.LogMessage("Starting to power on virtual machine with id " + machineId, 0);
			ManagedObjectReference taskMor = vimService.PowerOnVM_Task(machineMor, hostMor);
			Logging.LogMessage("Power on request successfully sent", 2);
			object[] result = waitForValues(vimService, taskMor, new string[] {"info.state", "info.error", "info.progress"}, new string[] {"state"}, new Object[][] {new Object[] {TaskInfoState.success, TaskInfoState.error}});   
			if (result[0].Equals(TaskInfoState.success))
			{
				Console.WriteLine("ESX_OP_ONOK");
			}
			else
			{
				Console.WriteLine("ESX_OP_ONER");
			}
			Logging.LogMessage("Power on request completed", 2);
			return result[0].Equals(TaskInfoState.success);
		}
		
		internal static bool StopVirtualMachine(VimService vimService, int machineId)
		{
			ManagedObjectReference machineMor = new ManagedObjectReference();
			machineMor.type = "VirtualMachine";
			machineMor.Value = machineId.ToString();
			// Uses the same pattern as StartVirtualMachine. PowerOffVM_Task powers the VM off
			// directly rather than shutting down the guest, and the result is printed as
			// ESX_OP_OFOK or ESX_OP_OFER.
			Logging.LogMessage("Starting to power off virtual machine with id " + machineId, 0);
			ManagedObjectReference taskMor = vimService.PowerOffVM_Task(machineMor);
			Logging.LogMessage("Power off request successfully sent", 2);
			object[] result = waitForValues(vimService, taskMor, new string[] {"info.state", "info.error", "info.progress"}, new string[] {"state"}, new Object[][] {new Object[] {TaskInfoState.success, TaskInfoState.error}});
			Logging.LogMessage("Power off request completed", 2);
			if (result[0].Equals(TaskInfoState.success))
			{
				Console.WriteLine("ESX_OP_OFOK");
				return true;
			}
			else
			{
				Console.WriteLine("ESX_OP_OFER");
				return false;
			}
		}
	}
}
