/*
 * Builds the parameter object tree of a device reached through the abstract ReadParaStream and
 * WriteParaStream calls, and reads and writes sub parameter values in fixed-size byte slots.
 * CreateParaDevice drives creation: CreateNativeParaDevice either rebuilds the native list from an
 * XML cache file in DirTmp through CreateParaDevice_Offline, or scans the descriptions from the
 * device and can write that cache. InstantiateView then adds the selected global view and the
 * local views. The creation events report progress, and the shared scanAborted flag lets AbortScan
 * stop a running pass. PARV_Exception maps device return codes to exceptions, and the Online
 * setter compares a reconnected device with the known one.
 */
using System;
using System.IO;
using System.Collections;
using System.Drawing;
using System.Data;

using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.Interfaces;
using Vendor.DriveServiceTool.OEM_Resources;
using Vendor.DriveServiceTool.GeneralRessources;
using Vendor.DriveServiceTool.IFrame;

namespace Vendor.DriveServiceTool.xline
{
    /// <summary>
    /// Implementation of a USB xline communication channel
    /// </summary>
    [Serializable]
    public abstract class xLineChannel : ACom
    {
        #region con-/ destructors
        ///<summary>
        /// Creates a new instance of xLineChannel
        /// </summary>
        public xLineChannel(string textId) :base(textId) {}
        ///<summary>
        /// Creates a new instance of xLineChannel
        /// </summary>
        public xLineChannel(string textId, uint level) : base(textId, level){}
        ///<summary>
        /// Creates a new instance of xLineChannel
        /// </summary>
        public xLineChannel(uint id, string textId, uint level) : base(id,textId, level){}
        ///<summary>
        /// Creates a new instance of xLineChannel
        /// </summary>
        public xLineChannel(uint id, string textId) : base(id, textId){}
        ///<summary> 
        /// Creates a new instance of xLineChannel 
        /// </summary>
        public xLineChannel(){}
        #endregion
        #region use case suppport
        /// <summary>
        /// Backing delegates for the four overridden events. The custom accessors below change them
        /// under lock(this), and the creation methods and the Online setter invoke them directly
        /// after a null check, so handlers run on the thread that does the creation or state
        /// change.
        /// </summary>
        private StartSequence startCreate;
        private ProgressSequence progressCreate;
        private EndSequence endCreate;
        private DeviceHandler deviceChanged;

        /// <summary>
        /// Raised by CreateParaDevice with this channel as argument, only when creation is not
        /// silent and before the native device is built.
        /// </summary>
        public override event StartSequence StartCreate
        {
            add
            {
                // Delegate combine and remove are not atomic, so the lock keeps two threads that
                // subscribe or unsubscribe at the same moment from losing a handler.
                lock (this)
                    startCreate += value;
            }
            remove
            {
                lock (this)
                    startCreate -= value;
            }
        }

        /// <summary>
        /// Receives percent values: 0 at the start of a scan or rebuild, ParaIdx * 100 / ParaCount
        /// per parameter and 100 at the end. InstantiateView starts again at 0 for each view, so
        /// subscribers see several 0-to-100 runs during one creation.
        /// </summary>
        public override event ProgressSequence ProgressCreate
        {
            add
            {
                lock (this)
                    progressCreate += value;
            }
            remove
            {
                lock (this)
                    progressCreate -= value;
            }
        }

        /// <summary>
        /// Raised from CreateParaDevice's outer finally block, so a non-silent creation that raised
        /// StartCreate also raises this, even when creation returns null or throws.
        /// </summary>
        public override event EndSequence EndCreate
        {
            add
            {
                lock (this)
                    endCreate += value;
            }
            remove
            {
                lock (this)
                    endCreate -= value;
            }
        }

        /// <summary>
        /// Raised by the Online setter after a change from offline to online when the device now
        /// connected reports a different id, version string or version number. The second argument
        /// is the device already in the tree.
        /// </summary>
        public override event DeviceHandler DeviceChanged
        {
            add
            {
                lock (this)
                    deviceChanged += value;
            }
            remove
            {
                lock (this)
                    deviceChanged -= value;
            }
        }

        /// <summary>
        /// Adds one warning for each event that still has subscribers, then runs the base class
        /// checks; no handler is detached here.
        /// </summary>
        public override void CheckEvents()
        {
            if (startCreate != null)
                BService.Instance.MessageCollection.AddWarning("Event StartCreate active", this);
            if (progressCreate != null)
                BService.Instance.MessageCollection.AddWarning("Event ProgressCreate active", this);
            if (endCreate != null)
                BService.Instance.MessageCollection.AddWarning("Event EndCreate active", this);
            if (deviceChanged != null)
                BService.Instance.MessageCollection.AddWarning("Event DeviceChanged active", this);

            base.CheckEvents();
        }
        #endregion
        #region compatibility support
        /// <summary>
        /// Size of a device string data element.
        /// </summary>
        const int DeviceMaxStringSize = 253;
        /// <summary>
        /// Maximum size of an introduction text of a device object.
        /// </summary>
        const int MaxIntro = DeviceMaxStringSize;
        /// <summary>
        /// Maximum size of a name of a parameter row
        /// </summary>
        const int MaxName = 32;
        /// <summary>
        /// Maximum size of the physical unit of a parameter row
        /// </summary>
        const int MaxUnit = 32;
        // bit positions of the sub parameter attributes
        private enum Attributes
        {
            /// <summary>
            /// Bit numbers, not masks: the scan tests 1 &lt;&lt; value against a sub parameter's
            /// attribute word, e.g. PBAT_BackupInEeprom = 1 gives mask 0x2 and PBAT_HasBackupMemory
            /// = 4 gives 0x10.
            /// </summary>
            PBAT_ProcessData = 0,
            PBAT_BackupInEeprom = 1,
            PBAT_InitDyn0 = 2,
            PBAT_ComplexArray = 3,
            PBAT_HasBackupMemory = 4,
        };

        // bit positions of the parameter display attributes
        private enum DisplayAttributes
        {
            /// <summary>
            /// Bit numbers tested against the parameter layout word. Among them, only PLAT_ShowHex
            /// (mask 0x1) and PLAT_ShowBinary (mask 0x20) affect the show type chosen during
            /// creation.
            /// </summary>
            PLAT_ShowHex = 0,
            PLAT_Password = 1,
            PLAT_NoRunModeReset = 2,
            PLAT_RealTimeEffective = 3,
            PLAT_AsapEffective = 4,
            PLAT_ShowBinary = 5,
            PLAT_Interactive = 6,
        };
        /// <summary>
        /// Codes of the data type byte in a sub parameter description. Values count up from Invalid
        /// = 0, so U8 is 1, I8 is 4, F32 is 7, BOOL is 8, STR is 9 and CSTRP is 10. Invalid and
        /// Struct have no case in the creation switches and reach the logged default branch.
        /// </summary>
        enum DeviceDataTypes : uint
        {
            Invalid = 0, //!< Invalid data type. This can never be valid.
            U8,          //!< Have a value of 8 bit length in unsigned notation
            U16,         //!< Have a value of 16 bit length in unsigned notation
            U32,         //!< Have a value of 32 bit length in unsigned notation
            I8,          //!< Have a value of 8 bit length in signed notation
            I16,         //!< Have a value of 16 bit length in signed notation
            I32,         //!< Have a value of 32 bit length in signed notation
            F32,         //!< Have a value of 32 bit length in float notation
            BOOL,        //!< Have a value of 16/32 bit length in unsigned notation, used to represent logical values. Note that most controllers represent this data type with 32 bits, whereas the interface description defines the data type with 16/32 bit meaning that there could be 16 bit controllers as well that use BOOL.
            STR,         //!< Are character arrays of fixed length. The length is always provided in bytes.
            CSTRP,       //!< Are character arrays, i.e. strings of variable length. The length is always provided in bytes. The length is variable in the 8 bits ASCII character sense, not in the NULL terminate mannor. PC tool is necessary to compare the string in memory with the provided data length.
            Struct       //!< User defined structure. Size is not yet determined.
        }
        ///
        /// <summary>
        /// Internal xLine Errors
        /// </summary>
        public enum Errors
        {
            /// <summary>
            /// Unknow data type of sub parameter.
            /// </summary>
            UnknownDataType,
            /// <summary>
            /// Parameter identification error.
            /// </summary>
            ParaIdentError,
            /// <summary>
            /// Sub parameter identification error.
            /// </summary>
            SubParaIdentError,
            /// <summary>
            /// Parameter do not support witing. Weird, but true.
            /// </summary>
            ParaWriteProtection,
            /// <summary>
            /// Parameter not supported
            /// </summary>
            ParaNotPresent,
            /// <summary>
            ///Invalid sub parameter index.
            /// </summary>
            ParaIndexError,
            /// <summary>
            /// The parameter is "In-Use".
            /// </summary>
            ParaInUse,
            /// <summary>
            /// Invalid data size (string access sized).
            /// </summary>
            ParaSizeError,
            /// <summary>
            /// Parameter do not support reading.
            /// </summary>
            ParaReadProtection,
            /// <summary>
            /// Parameter access error, cause unknown.
            /// </summary>
            GeneralParaAccessError,
            /// <summary>
            /// Invalid parameter range.
            /// </summary>
            InvalidValue,
            /// <summary>
            /// Communication channel is offline
            /// </summary>
            IsOffline,
            /// <summary>
            /// Different data types for same parameter in different views
            /// </summary>
            DifferentViewDataTypes
        }

        /// <summary>
        /// Return codes of a device parameter access as PARV_Exception receives them; PARV_NoError
        /// is the one code that does not raise an exception there.
        /// </summary>
        private enum PARA_eAccess_RetVal
        {
            PARV_NoError = 0x00,
            PARV_ReadProtected = 0x01,
            PARV_WriteProtected = 0x02,
            PARV_InUse = 0x03,

            PARV_IndexError = 0x04,
            PARV_InvalidValue = 0x05,
            PARV_StringSizeError = 0x06,
            PARV_UnknownDataType = 0x07,
            PARV_StructDefError = 0x08,
            PARV_InvalidDataType = 0x09,
            PARV_SizeError = 0x0A,
            PARV_NoParaById = 0x0B,
            PARV_SystemError = 0x0C,
            PARV_CorruptBackupValue = 0x0D,
            PARV_COUNT = 0x0E
        };

        /// <summary>
        /// PN_xLine - xLine parameter number
        /// 
        /// </summary>
        public enum PN_xLine : uint
        {
            /* general device access */
            PN_DV_DeviceId = 1, /** Device ID read parameter number, r--I-, uint32, device, 1, r-, parameter U32_DV_DeviceID*/
            /// <summary>
            /// The numeric value of a member is passed as the id argument of ReadParaStream and
            /// WriteParaStream. The identity reads here use ids 1, 2, 3, 4 and 6, and the scan uses
            /// the description ids 15 to 19.
            /// </summary>
            PN_DV_DeviceName = 2, /** Device name read parameter number, r--I-, string32, device, 1, r-, parameter STR_DV_Name*/
            PN_DV_DeviceAliasName = 3,	 /** Device alias name read parameter number, r--I-, string32, device, 10, r-, parameter STR_DV_AliasName*/
            PN_DV_SwVersion = 4,		/** DV software version string read parameter number, r--I-, string32, device, 1, r-, parameter STR_DV_SwVersion*/
            PN_DV_NameOfPowerStage = 5,  /** Short descriptive name of power stage like "50Nm without brake", r--I-, string32, device, 1, r-, parameter STR_DV_PowerStageName*/
            PN_DV_SwVersionId = 6,       /** Software version ID, r--I-, uint32, device, 1, r-, parameter U32_DV_SwVersionID*/
            PN_DV_SwModulVersion = 7,    /** DSP Software module version, r--I-, uint32, device, ?, r-, parameter U32_DV_SwModVersion*/
            PN_DV_VendorName = 8,	     /** Manufacturer of the device, r--I-, string32, device, 1, r-, parameter STR_DV_VendorName*/
            /* parameter access state machine */
            PN_PARA_ActDataSet = 10,	/** Active dataset taken by the parameter access state machine, rwps-, uint32, 1, 0..3, de-/activates a dataset, RT (or-)mask is allowed for instance to toggle between dataset 2 and 3, not among each other*/
            PN_PARA_SetCmd = 11,	    /** Writing 0..2 to this parameter sets the command mode, rwps-, uint32, 1, 0..2, parameter PARA_Access*/
            PN_PARA_DSC_Para = 15,		  /** get parameter description, rwps-, Device description, array of n*5*4byte (n = number of parameters) (PARV_Description_t)*/
            PN_PARA_DSC_SubPara = 16,     /** get sub parameter description, rwps-, Device description, array of n*7*4byte (n = number of sub parameters) (PARV_SubDescription_t*/
            PN_PARA_DSC_Groups = 17,      /** get group description, rwps-, Device description, array of n*3*4byte (n = number of groups) (PARV_GroupDescription_t*/
            PN_PARA_DSC_SaveGroup = 18,   /** Save group description, rwps-, Device description, array of n * 4byte (n=number of SaveGroups) (PARV_SaveGroupDescription_t*/
            PN_PARA_DSC_Device = 19,      /** Device parameter description, rwps-, Device description, array of 3*4byte(PARV_DeviceDescription_t*/
        };
        #endregion

        /// <summary>This creates a native instance on the device.
        ///  The result will be added automaticaly as child of this object.
        /// </summary>
        /// <returns>Instance of created native device</returns>
        public override IParaDevice CreateParaDevice(bool silent)
        {
            // wait is reused for each message window opened below. Each window is closed in a
            // finally block before the next one opens, so an exception in one stage leaves no
            // message open.
            IWaitMessage wait = null;
            if (!silent && startCreate != null)
                startCreate(this);
            xLineDevice ParaDevice = null;
            // The outer finally raises EndCreate on every exit from here on, including the null
            // return and exceptions from view discovery or instantiation.
            try
            {
              // CreateNativeParaDevice shows its own exceptions and returns null when a scan
              // fails, but it throws IsOffline when the channel is offline. The as-cast also gives
              // null for a device that is not an xLineDevice, and then creation ends without
              // views.
              ParaDevice = CreateNativeParaDevice(silent) as xLineDevice;
              if (ParaDevice == null)
                return null;
              if (!silent)
              {
                wait = BService.Instance.WaitMessage;
                wait.ShowMessage(Resource1.SerachingViews);
              }
              // Both view lists are determined while the search message is shown. An exception
              // from either one leaves CreateParaDevice after the finally blocks close the message
              // and raise EndCreate, with the native device still attached to the channel.
              TB_ParameterView[] LocalViews;
              TB_ParameterView[] GlobalViews;
              try
              {
                LocalViews = ParaDevice.DetermineLocalParaViews();
                GlobalViews = ParaDevice.DetermineGlobalParaViews();
              }
              finally
              {
                if (wait != null)
                  wait.Close();
              }
              TB_ParameterView GlobalViewToUse = null;
              // The global view with the highest VersionLow in its first header row is chosen; the
              // strict comparison keeps the earliest of equal versions, e.g. versions 2, 5, 5
              // select the second view. The entry at index 0 of the device, where the native list
              // was placed, gets access level 3 when a global view exists, 2 when there are only
              // local views and 0 when there is none.
              if (GlobalViews.Length > 0)
              {
                GlobalViewToUse = GlobalViews[0];
                foreach (TB_ParameterView GlobalView in GlobalViews)
                {
                  if (GlobalView.TB_Header[0].VersionLow > GlobalViewToUse.TB_Header[0].VersionLow)
                    GlobalViewToUse = GlobalView;
                }
                (ParaDevice[0] as ADmObject).AccessLevel = 3;
              }
              else if (LocalViews.Length > 0)
                (ParaDevice[0] as ADmObject).AccessLevel = 2;
              else
                (ParaDevice[0] as ADmObject).AccessLevel = 0;

              // Only the chosen global view is instantiated, and before the local views, so its
              // parameter set is added to the device ahead of theirs.
              if (GlobalViewToUse != null)
              {
                if (!silent)
                {
                  wait = BService.Instance.WaitMessage;
                  wait.ShowMessage(Resource1.InstantiateGlobalView+" \"" + GlobalViewToUse.TB_Header[0].ViewName + "\"");
                }
                try
                {
                  InstantiateView(GlobalViewToUse, ParaDevice);
                }
                finally
                {
                  if (wait != null)
                    wait.Close();
                }
              }
              // Local views are instantiated in the order DetermineLocalParaViews returned them.
              // Each call adds a separate view list and assigns device.Buttons anew, so the last
              // view that reaches that assignment supplies the tool buttons.
              foreach (TB_ParameterView LocalView in LocalViews)
              {
                if (!silent)
                {
                  wait = BService.Instance.WaitMessage;
                  wait.ShowMessage(Resource1.InstantiateLocalView+" \"" + LocalView.TB_Header[0].ViewName + "\"");
                }
                try
                {
                  InstantiateView(LocalView, ParaDevice);
                }
                finally
                {
                  if (wait != null)
                    wait.Close();
                }
              }
              // The device is finished and returned even if views failed, because InstantiateView
              // catches the exceptions of its main body and only resets the access level.
              CreateParaDeviceFinished(ParaDevice);
              return ParaDevice;
            }
            finally
            {
              if (!silent && endCreate != null)
                endCreate(this);
            }
        }

        /// <summary>
        /// Finds the view group row whose full path equals the path PartialRootPath returns for the
        /// group relative to IParaSet. A row path is ParentGroup + separator + Name, or just Name
        /// when ParentGroup is empty, e.g. ParentGroup "Motor", separator "/" and Name "Limits"
        /// give "Motor/Limits". It returns the first match, or null when no row matches.
        /// </summary>
        private TB_ParameterView.TB_GroupRow SearchGroupRow(IParaGroup Group, string seperator, TB_ParameterView.TB_GroupRow[] GroupRows)
        {
            string CompletePath = Group.PartialRootPath(typeof(IParaSet));
            foreach (TB_ParameterView.TB_GroupRow GroupRow in GroupRows)
            {
                string GroupRowCompletePath = GroupRow.ParentGroup;
                if (GroupRowCompletePath.Length != 0)
                    GroupRowCompletePath += seperator;

                GroupRowCompletePath += GroupRow.Name;

                if (GroupRowCompletePath == CompletePath)
                  return GroupRow;
            }

            return null;
        }

        /// <summary>
        /// Finds the group below node whose path relative to node equals ParentGroupPath; an empty
        /// path returns node itself. Each group's RootPath is split at node.RootPath + separator
        /// and the first remaining piece is compared, e.g. RootPath "Dev/View/Motor/Limits" under
        /// node path "Dev/View" gives "Motor/Limits". The foreach casts each IParaGroup found to
        /// xLineParaGroup, so another group type throws InvalidCastException.
        /// </summary>
        private ADmObject SearchGroupNode(ADmObject node, string ParentGroupPath, string seperator)
        {
            if (ParentGroupPath.Length == 0)
                return node;

            ArrayList AllGroups = new ArrayList();
            // Search fills AllGroups from the subtree. When several groups share the same relative
            // path, the first one in that list wins.
            node.Search(typeof(IParaGroup), AllGroups);

            foreach (xLineParaGroup Group in AllGroups)
            {
                string[] Parts = Group.RootPath.Split(new string[] {node.RootPath + seperator}, StringSplitOptions.RemoveEmptyEntries);
                if (Parts[0] == ParentGroupPath)
                    return Group;
            }
            return null;
        }

        /// <summary>This creates a native instance of parameter device.
        ///  The result will be added automaticaly as child of this object.
        /// </summary>
        /// <returns>Instance of created native device</returns>
        // offline mode support
        private AParaDevice CreateNativeParaDevice(bool silent)
        {
            // One reply buffer is reused for the device reads below, so each value is decoded from
            // it before the next ReadParaStream call is given the same buffer.
            byte[] Reply = new byte[65025];
            IWaitMessage wait = null;

            // Clears an earlier abort request, so AbortScan stops this run only if it is called
            // while the run is in progress.
            scanAborted = false;

            // This check sits before the try block, so the IsOffline exception reaches the caller
            // instead of being shown and turned into a null result.
            if (!Online)
                throw new xLineException(Errors.IsOffline, this);

            xLineDevice ParaDevice = null;
            try
            {
              // The identity is read first because the cache file name is built from the device id
              // and the version string. Each BinaryReader starts at the start of the buffer, and
              // BinaryReader decodes little-endian values.
              ReadParaStream(-1, (uint)PN_xLine.PN_DV_DeviceId, 0, 1, ref Reply);
              uint DeviceId = new BinaryReader(new MemoryStream(Reply)).ReadUInt32();

              ReadParaStream(-1, (uint)PN_xLine.PN_DV_SwVersion, 0, 1, ref Reply);
              // The version string is decoded as zero-terminated ASCII from a 32-byte slot by
              // ReadString.
              string DV_SwVersion = ReadString(new BinaryReader(new MemoryStream(Reply), System.Text.Encoding.ASCII), 32);
              // Example of the cache path: DirTmp "tmp", id 20015 and version text "A" give
              // tmp<separator>20015_A.PACF, so each combination of id and version string has its
              // own cache file.
              string cachefile =  BService.Instance.Directories.DirTmp+Path.DirectorySeparatorChar+ DeviceId.ToString() +"_" + DV_SwVersion + ".PACF";
              // useCacheFile is true when the built path stays inside DirTmp, whether or not the
              // file exists. A missing file makes ReadXml below throw, which falls through to a
              // full scan. The same flag later decides whether the cache is written.
              bool useCacheFile = IsInCacheDirectory(cachefile);
              xLineDeviceParaCache ParaCache = new xLineDeviceParaCache();

              ReadParaStream(-1, (uint)PN_xLine.PN_DV_DeviceName, 0, 1, ref Reply);
              string DeviceName = ReadString(new BinaryReader(new MemoryStream(Reply), System.Text.Encoding.ASCII), 32);
              // An empty device name falls back to the alias name, which is read from the same
              // 32-byte slot layout.
              if (DeviceName.Length == 0)
              {
                ReadParaStream(-1, (uint)PN_xLine.PN_DV_DeviceAliasName, 0, 1, ref Reply);
                DeviceName = ReadString(new BinaryReader(new MemoryStream(Reply), System.Text.Encoding.ASCII), 32);
              }

              ReadParaStream(-1, (uint)PN_xLine.PN_DV_SwVersionId, 0, 1, ref Reply);
              uint SwVersion = new BinaryReader(new MemoryStream(Reply)).ReadUInt32();
              // First abort check: after the identity reads and before either the cache load or
              // the long description scan.
              if (scanAborted) throw new Exception("Scan aborted");
              // An exception while loading or rebuilding from the cache is swallowed, and the
              // device is scanned instead. CreateParaDevice_Offline returns null after its own
              // failures; the CheckDeviceName call on that null then throws into this catch and
              // leads to the same fallback.
              if (useCacheFile)
              {
                try
                {
                  // create from cache file
                  ParaCache.ReadXml(cachefile);
                  // generate all AParaObject
                  AParaDevice CachedParaDevice = CreateParaDevice_Offline(ParaCache, DeviceId, DV_SwVersion, DeviceName, SwVersion, silent);
                  CachedParaDevice.CheckDeviceName();
                  return CachedParaDevice;
                }
                catch (Exception)
                {
                }
              }
              // Clears tables that a failed cache load may have partly filled, so the scan builds
              // a fresh cache.
              ParaCache.Clear();

              if (!silent)
              {
                wait = BService.Instance.WaitMessage;
                wait.ShowMessage(Resource1.ScanningList + " " + DeviceName);
                if (progressCreate != null)
                  progressCreate(0, this);
              }
              // Integer division drops the last three digits of the id: 20015 / 1000 = 20 selects
              // the "xline" code name, and any other quotient gives the question-mark text.
              uint type_code = DeviceId / 1000;

              string v_codename;
              if (type_code == 20)
                v_codename = "xline";
              else
                v_codename = "?????";

              // The device is added to this channel before the scan, so the catch block can remove
              // it again when the scan fails.
              ParaDevice = new xLineDevice(DeviceId, v_codename, DeviceName, DeviceId, Convert.ToDouble(SwVersion), DV_SwVersion);
              ParaDevice.Introduction = Resource1.IntroDevice;
              Add(ParaDevice);

              // The native list is created with id 0 as the first child of the device;
              // CreateParaDevice and InstantiateView reach it through index 0.
              xLineParaSet NativeList = new xLineParaSet(0, Resource1.NameNativeParaList);
              NativeList.Introduction = Resource1.IntroNativeParaList;
              ParaDevice.Add(NativeList);

              // Add optional components:
              xlineDigitalScope DigitalScope;
              // The scope starts at access level 0 and the PLC at level 2. The scope is bound to
              // the device by SetDevice only after a scan that does not fail.
              ParaDevice.Add(DigitalScope = new xlineDigitalScope()); DigitalScope.AccessLevel = 0;
              xlinePLC PLC = new xlinePLC();
              PLC.AccessLevel = 2;
              ParaDevice.Add(PLC);

              // Get device parameter description
              ReadParaStream(-1, (uint)PN_xLine.PN_PARA_DSC_Device, 0, 3, ref Reply);
              // The device description reply begins with three unsigned 32-bit counts, in this
              // order: parameters, groups and save groups.
              BinaryReader aBinRead = new BinaryReader(new MemoryStream(Reply));
              uint ParaCount = aBinRead.ReadUInt32();
              uint GroupCount = aBinRead.ReadUInt32();
              uint SaveGroupCount = aBinRead.ReadUInt32();

              // The description row goes into the cache first, because the group, save-group and
              // parameter rows reference it as their parent, and CreateParaDevice_Offline reads it
              // back as row 0.
              ParaCache.TB_DeviceDescription.AddTB_DeviceDescriptionRow(DeviceId, DeviceName, DV_SwVersion, SwVersion, ParaCount);
              xLineDeviceParaCache.TB_DeviceDescriptionRow DeviceDescriptionRow = ParaCache.TB_DeviceDescription[0];
              DeviceDescriptionRow.Id = DeviceId;
              DeviceDescriptionRow.Name = DeviceName;
              DeviceDescriptionRow.SwVersionString = DV_SwVersion;
              DeviceDescriptionRow.SwVersion = SwVersion;
              DeviceDescriptionRow.ParaCount = ParaCount;

              // Get save groups
              string[] SaveGroupNames = new string[SaveGroupCount];
              // Save group i is read with i as the sub id from a 253-byte slot. The names fill
              // both the text list and the introduction list of the device, in device order.
              ParaCache.TB_SaveGroups.AddTB_SaveGroupsRow(SaveGroupCount, DeviceDescriptionRow);
              for (uint iCnt = 0; iCnt < SaveGroupCount; iCnt++)
              {
                ReadParaStream(-1, (uint)PN_xLine.PN_PARA_DSC_SaveGroup, iCnt, 1, ref Reply);
                SaveGroupNames[iCnt] = ReadString(new BinaryReader(new MemoryStream(Reply), System.Text.Encoding.ASCII), DeviceMaxStringSize);
                ParaCache.TB_SaveGroupList.AddTB_SaveGroupListRow(SaveGroupNames[iCnt], ParaCache.TB_SaveGroups[0]);
              }
              ParaDevice.saveGroupsText = SaveGroupNames;
              ParaDevice.saveGroupsIntroduction = SaveGroupNames;

              // Get groups
              ParaCache.TB_Groups.AddTB_GroupsRow(GroupCount, DeviceDescriptionRow);
              // Group i is created with id i, which lets a parameter's GroupID find its group
              // through NativeList.Child(GroupID) below. The cache keeps the names in the same
              // order for the offline rebuild.
              for (uint iCnt = 0; iCnt < GroupCount; iCnt++)
              {
                ReadParaStream(-1, (uint)PN_xLine.PN_PARA_DSC_Groups, iCnt, 1, ref Reply);
                string GroupName = ReadString(new BinaryReader(new MemoryStream(Reply), System.Text.Encoding.ASCII), DeviceMaxStringSize);
                NativeList.Add(new xLineParaGroup(iCnt, GroupName));
                ParaCache.TB_GroupList.AddTB_GroupListRow(GroupName, ParaCache.TB_Groups[0]);
              }

              // Get parameters
              for (uint ParaIdx = 0; ParaIdx < ParaCount; ParaIdx++)
              {
                // The abort check per parameter is outside the try, so an abort is not wrapped as
                // ParaIdentError but goes straight to the method's catch, which discards the
                // device.
                if (scanAborted) throw new Exception("Scan aborted");
                // ParaID stays 0 until the description is decoded; that value is the "guessed id"
                // in the error text when the description read fails earlier.
                uint ParaID = 0;
                try
                {
                  // Progress example: parameter index 5 of 20 reports 5 * 100 / 20 = 25. With
                  // ParaCount 0 the loop body does not run, so there is no division by zero.
                  if (!silent && progressCreate != null)
                    progressCreate(Convert.ToInt32((ParaIdx * 100) / ParaCount), this);
                  // Read the device parameter description
                  WriteParaStream(-1, (uint)PN_xLine.PN_PARA_DSC_Para, 0, BitConverter.GetBytes(ParaIdx));
                  ReadParaStream(-1, (uint)PN_xLine.PN_PARA_DSC_Para, 0, 13, ref Reply);
                  BinaryReader DescriptionBinReader = new BinaryReader(new MemoryStream(Reply), System.Text.Encoding.ASCII);
                  // Description layout as decoded: id and sub count as UInt32, name in a 32-byte
                  // slot, description in a 253-byte slot, read and write level bytes, then six
                  // UInt32 words: attributes, layout attributes, complex flag, interactive flag,
                  // group id and save-group mask.
                  ParaID = DescriptionBinReader.ReadUInt32();
                  uint ParaSubCount = DescriptionBinReader.ReadUInt32();
                  string ParaName = ReadString(DescriptionBinReader, MaxName);	// name max 32 long
                  string ParaDescription = ReadString(DescriptionBinReader, DeviceMaxStringSize);
                  byte ParaReadLevel = DescriptionBinReader.ReadByte();
                  byte ParaWriteLevel = DescriptionBinReader.ReadByte();
                  uint ParaAttributes = DescriptionBinReader.ReadUInt32();
                  uint ParaLayoutAttribs = DescriptionBinReader.ReadUInt32();
                  // Convert.ToBoolean treats any non-zero word as true, for both flags.
                  bool isComplex = Convert.ToBoolean(DescriptionBinReader.ReadUInt32());
                  bool isInteractive = Convert.ToBoolean(DescriptionBinReader.ReadUInt32());
                  uint GroupID = DescriptionBinReader.ReadUInt32();
                  uint SaveGroupSelect = DescriptionBinReader.ReadUInt32();

                  // Bit i of the mask becomes flag i, e.g. mask 0x5 sets flags 0 and 2. All 32
                  // bits are expanded, however many save groups the device reported.
                  bool[] SaveGroupFlags = new bool[32];
                  for (int iSGBit = 0; iSGBit < 32; iSGBit++)
                    SaveGroupFlags[iSGBit] = ((SaveGroupSelect & ((1 << iSGBit))) == 0)?false:true;

                  // Stream starts empty and is filled only after the value read succeeds. The row
                  // is added before the sub parameters so their cache rows can point to it.
                  xLineDeviceParaCache.TB_ParameterRow NewTB_ParameterRow = ParaCache.TB_Parameter.NewTB_ParameterRow();
                  NewTB_ParameterRow.Id = ParaID;
                  NewTB_ParameterRow.SubCount = ParaSubCount;
                  NewTB_ParameterRow.Name = ParaName;
                  NewTB_ParameterRow.ReadLevel = ParaReadLevel;
                  NewTB_ParameterRow.WriteLevel = ParaWriteLevel;
                  NewTB_ParameterRow.Introduction = ParaDescription;
                  NewTB_ParameterRow.Attributes = ParaAttributes;
                  NewTB_ParameterRow.DisplayAttributes = ParaLayoutAttribs;
                  NewTB_ParameterRow.IsComplex = isComplex;
                  NewTB_ParameterRow.IsInteractive = isInteractive;
                  NewTB_ParameterRow.GroupId = GroupID;
                  NewTB_ParameterRow.SaveGroups = SaveGroupSelect;
                  NewTB_ParameterRow.TB_DeviceDescriptionRow = DeviceDescriptionRow;
                  NewTB_ParameterRow.Stream = String.Empty;
                  ParaCache.TB_Parameter.AddTB_ParameterRow(NewTB_ParameterRow);

                  // Hex takes precedence: a layout word with both bit 0 and bit 5 set (0x21)
                  // yields hex, and neither bit leaves ShowTypes.none.
                  ShowTypes ParaShowType = ShowTypes.none;
                  if ((ParaLayoutAttribs & Convert.ToUInt32(1 << (int)DisplayAttributes.PLAT_ShowHex)) != 0)
                    ParaShowType = ShowTypes.hex;
                  else if ((ParaLayoutAttribs & Convert.ToUInt32(1 << (int)DisplayAttributes.PLAT_ShowBinary)) != 0)
                    ParaShowType = ShowTypes.binary;

                  // Device levels pass through HarmonizeLevel, so the tree holds harmonized levels
                  // while the cache row keeps the raw level bytes; the offline rebuild harmonizes
                  // them again.
                  xLinePara NativePara = new xLinePara(ParaID, ParaName, ParaDevice.HarmonizeLevel(ParaReadLevel), ParaDevice.HarmonizeLevel(ParaWriteLevel), SaveGroupFlags);
                  // processSuitable starts true and is AND-ed below with the process data bit of
                  // each decoded sub description.
                  NativePara.interactive = isInteractive;
                  NativePara.processSuitable = true;	// any processdata paramter with an array index of 0 will be rejected from the process data
                  // The group lookup right after this line casts NativeList.Child(GroupID) with
                  // as. When that is not an xLineParaGroup, Add throws NullReferenceException,
                  // which the catch below turns into ParaIdentError, ending the whole scan.
                  NativePara.Introduction = ParaDescription;

                  // GroupID is stored inside the device in some interpretation
                  ((NativeList.Child(GroupID)) as xLineParaGroup).Add(NativePara);

                  // For each subpara
                  // Get sub parameter description
                  WriteParaStream(-1, (uint)PN_xLine.PN_PARA_DSC_SubPara, 0, BitConverter.GetBytes(ParaID));
                  // Sub descriptions use a two-step selection: ParaID is written with sub id 0
                  // just before this loop, and each pass writes the sub index with sub id 1 before
                  // reading. A non-complex parameter needs one successful pass, because its first
                  // description is expanded to all indices and the loop then ends.
                  for (uint subParaIdx = 0; subParaIdx < ParaSubCount; subParaIdx++)
                  {
                    try
                    {
                      // Write the sub parameter index
                      WriteParaStream(-1, (uint)PN_xLine.PN_PARA_DSC_SubPara, 1, BitConverter.GetBytes(subParaIdx));
                      // Read the sub paramter description
                      ReadParaStream(-1, (uint)PN_xLine.PN_PARA_DSC_SubPara, 0, 17, ref Reply);
                      // Sub description layout: parameter id and sub id as UInt32, name, unit and
                      // introduction in 253-byte slots, a data type byte, the data type name
                      // (253), an attribute word, min, max and default as 32-bit floats, then
                      // range, value and introduction texts (253 each).
                      BinaryReader SubDescriptionBinReader = new BinaryReader(new MemoryStream(Reply), System.Text.Encoding.ASCII);
                      uint LocalID = SubDescriptionBinReader.ReadUInt32();
                      // A reply for another parameter is discarded. With a non-zero id the index
                      // is decremented, so the loop increment retries the same index; uint
                      // arithmetic wraps in the default unchecked context, so index 0 is retried
                      // too. A zero id moves on to the next index without a retry.
                      if (ParaID != LocalID)
                      {
                        // just ignore wrong packet and try next
                        // ignore silently without increasing packet count
                        if (LocalID != 0) subParaIdx--;
                        continue;
                      }
                      uint LocalSubID = SubDescriptionBinReader.ReadUInt32();
                      // The same retry rule applies to the sub id. A reply with sub id 0 for a
                      // later index is skipped, and that index gets no sub parameter.
                      if (subParaIdx != LocalSubID)
                      {
                        // just ignore wrong packet and try next
                        // ignore silently without increasing packet count
                        if (LocalSubID != 0) subParaIdx--;
                        continue;
                      }
                      string subParaName = ReadString(SubDescriptionBinReader, DeviceMaxStringSize);
                      string subParaPhysUnit = ReadString(SubDescriptionBinReader, DeviceMaxStringSize);
                      string subParaIntroduction = ReadString(SubDescriptionBinReader, DeviceMaxStringSize);
                      byte subParaDataType = SubDescriptionBinReader.ReadByte();
                      string subParaDataName = ReadString(SubDescriptionBinReader, DeviceMaxStringSize);

                      uint subParaAttributes = SubDescriptionBinReader.ReadUInt32();

                      float subMin = SubDescriptionBinReader.ReadSingle();
                      float subMax = SubDescriptionBinReader.ReadSingle();
                      float subDefault = SubDescriptionBinReader.ReadSingle();

                      string subRangeString = ReadString(SubDescriptionBinReader, DeviceMaxStringSize);
                      string subValueText = ReadString(SubDescriptionBinReader, DeviceMaxStringSize);
                      string subIntroText = ReadString(SubDescriptionBinReader, DeviceMaxStringSize);

                      // processSuitable stays true only while every decoded sub description has
                      // PBAT_ProcessData set; one clear bit makes it false for the rest of the
                      // parameter.
                      NativePara.processSuitable &= ((subParaAttributes & Convert.ToUInt32(1 << (int)Attributes.PBAT_ProcessData)) == 0) ? false : true;
                      // memType is rewritten for each sub description: Volatile by default, SubOpt
                      // with the backup memory bit (0x10), and Eeprom with the EEPROM bit (0x2),
                      // which wins because it is tested last. The last decoded sub description
                      // decides the parameter's value.
                      NativePara.memType=APara.MemoryTypes.Volatile;
                      if ((subParaAttributes & Convert.ToUInt32(1 << (int)Attributes.PBAT_HasBackupMemory)) != 0)
                        NativePara.memType=APara.MemoryTypes.SubOpt;
                      if ((subParaAttributes & Convert.ToUInt32(1 << (int)Attributes.PBAT_BackupInEeprom)) != 0)
                        NativePara.memType=APara.MemoryTypes.Eeprom;

                      int min_I = 0;
                      int max_I = 0;
                      int default_I = 0;

                      uint min_U = 0;
                      uint max_U = 0;
                      uint default_U = 0;

                      uint maxStrLen = 0;

                      // Float limits become integer limits according to signedness. Convert rounds
                      // to the nearest integer with halves to even, e.g. 2.5 gives 2. A negative
                      // value for an unsigned type, or a value outside the 32-bit range, throws
                      // OverflowException, which the catch reports as SubParaIdentError.
                      switch (subParaDataType)
                      {
                        case (byte)DeviceDataTypes.U8:
                        case (byte)DeviceDataTypes.U16:
                        case (byte)DeviceDataTypes.U32:
                          // interpret as integer
                          default_U = Convert.ToUInt32(subDefault);
                          min_U = Convert.ToUInt32(subMin);
                          max_U = Convert.ToUInt32(subMax);
                          break;
                        case (byte)DeviceDataTypes.I8:
                        case (byte)DeviceDataTypes.I16:
                        case (byte)DeviceDataTypes.I32:
                        // BOOL takes the signed path; its sub parameter below uses default_I != 0
                        // as its default.
                        case (byte)DeviceDataTypes.BOOL:
                          // interpret as integer
                          default_I = Convert.ToInt32(subDefault);
                          min_I = Convert.ToInt32(subMin);
                          max_I = Convert.ToInt32(subMax);
                          break;
                        // For strings only the maximum is used, as the string length. F32 has no
                        // case because its float values are passed on unchanged.
                        case (byte)DeviceDataTypes.CSTRP:
                        case (byte)DeviceDataTypes.STR:
                          // interpret defSize as integer value.
                          maxStrLen = Convert.ToUInt32(subMax);
                          break;
                      }
              
              // The cache row keeps both the raw floats and the converted integer limits, so
              // CreateParaDevice_Offline can rebuild without converting again. For a non-complex
              // parameter only this first description is stored.
              ParaCache.TB_SubParameter.AddTB_SubParameterRow(
                subParaIdx, subParaName, 
                subParaPhysUnit, 
                subParaIntroduction, 
                subParaDataType, 
                subParaDataName, 
                subParaAttributes,
                subMin, 
                subMax, 
                subDefault,
                subRangeString, 
                subValueText, 
                subIntroText,
                min_I, 
                max_I, 
                default_I,
                min_U, 
                max_U, 
                default_U, 
                maxStrLen,
                NewTB_ParameterRow);

                      switch (subParaDataType)
                      {
                        case (byte)DeviceDataTypes.BOOL:
                          // Alias loop: a non-complex parameter turns one description into sub
                          // parameters subParaIdx through ParaSubCount - 1, e.g. ParaSubCount 4
                          // creates ids 0 to 3 with the same name and limits. A complex parameter
                          // creates just the one at subParaIdx.
                          for (uint alias = subParaIdx; alias <= ((!isComplex) ? (ParaSubCount - 1) : subParaIdx); alias++)
                          {
                            BSubParaBool NativeSubPara = new BSubParaBool(alias, subParaName, default_I != 0);
                            NativeSubPara.Introduction = subParaIntroduction;
                            NativePara.Add(NativeSubPara);
                          }
                          break;
                        case (byte)DeviceDataTypes.STR:
                          for (uint alias = subParaIdx; alias <= ((!isComplex) ? (ParaSubCount - 1) : subParaIdx); alias++)
                          {
                            // String sub parameters take maxStrLen from the description's maximum
                            // and get the data type name as their last argument.
                            BSubParaString NativeSubPara = new BSubParaString(alias, subParaName, (int)maxStrLen, subParaDataName);
                            NativeSubPara.Introduction = subParaIntroduction;
                            NativePara.Add(NativeSubPara);
                          }
                          break;
                        case (byte)DeviceDataTypes.CSTRP:
                          for (uint alias = subParaIdx; alias <= ((!isComplex) ? (ParaSubCount - 1) : subParaIdx); alias++)
                          {
                            BSubParaString NativeSubPara = new BSubParaString(alias, subParaName, (int)maxStrLen, subParaDataName);
                            NativeSubPara.Introduction = subParaIntroduction;
                            NativePara.Add(NativeSubPara);
                          }
                          break;
                        case (byte)DeviceDataTypes.F32:
                          for (uint alias = subParaIdx; alias <= ((!isComplex) ? (ParaSubCount - 1) : subParaIdx); alias++)
                          {
                            BSubParaFloat NativeSubPara = new BSubParaFloat(alias, subParaName, subParaPhysUnit, subMin, subMax, subDefault);
                            NativeSubPara.Introduction = subParaIntroduction;
                            NativePara.Add(NativeSubPara);
                          }
                          break;
                        case (byte)DeviceDataTypes.I16:
                          for (uint alias = subParaIdx; alias <= ((!isComplex) ? (ParaSubCount - 1) : subParaIdx); alias++)
                          {
                            // The show type from the layout word is passed to the integer types;
                            // the float, string and bool sub parameters do not take one.
                            BSubParaInt16 NativeSubPara = new BSubParaInt16(alias, subParaName, ParaShowType, subParaPhysUnit, (Int16)min_I, (Int16)max_I, (Int16)default_I);
                            NativeSubPara.Introduction = subParaIntroduction;
                            NativePara.Add(NativeSubPara);
                          }
                          break;
                        case (byte)DeviceDataTypes.I32:
                          for (uint alias = subParaIdx; alias <= ((!isComplex) ? (ParaSubCount - 1) : subParaIdx); alias++)
                          {
                            BSubParaInt32 NativeSubPara = new BSubParaInt32(alias, subParaName, ParaShowType, subParaPhysUnit, min_I, max_I, default_I);
                            NativeSubPara.Introduction = subParaIntroduction;
                            NativePara.Add(NativeSubPara);
                          }
                          break;
                        case (byte)DeviceDataTypes.I8:
                          for (uint alias = subParaIdx; alias <= ((!isComplex) ? (ParaSubCount - 1) : subParaIdx); alias++)
                          {
                            BSubParaInt8 NativeSubPara = new BSubParaInt8(alias, subParaName, ParaShowType, subParaPhysUnit, (sbyte)min_I, (sbyte)max_I, (sbyte)default_I);
                            NativeSubPara.Introduction = subParaIntroduction;
                            NativePara.Add(NativeSubPara);
                          }
                          break;
                        case (byte)DeviceDataTypes.U16:
                          for (uint alias = subParaIdx; alias <= ((!isComplex) ? (ParaSubCount - 1) : subParaIdx); alias++)
                          {
                            BSubParaUInt16 NativeSubPara = new BSubParaUInt16(alias, subParaName, ParaShowType, subParaPhysUnit, (UInt16)min_U, (UInt16)max_U, (UInt16)default_U);
                            NativeSubPara.Introduction = subParaIntroduction;
                            NativePara.Add(NativeSubPara);
                          }
                          break;
                        case (byte)DeviceDataTypes.U32:
                          for (uint alias = subParaIdx; alias <= ((!isComplex) ? (ParaSubCount - 1) : subParaIdx); alias++)
                          {
                            BSubParaUInt32 NativeSubPara = new BSubParaUInt32(alias, subParaName, ParaShowType, subParaPhysUnit, min_U, max_U, default_U);
                            NativeSubPara.Introduction = subParaIntroduction;
                            NativePara.Add(NativeSubPara);
                          }
                          break;
                        case (byte)DeviceDataTypes.U8:
                          for (uint alias = subParaIdx; alias <= ((!isComplex) ? (ParaSubCount - 1) : subParaIdx); alias++)
                          {
                            BSubParaUInt8 NativeSubPara = new BSubParaUInt8(alias, subParaName, ParaShowType, subParaPhysUnit, (byte)min_U, (byte)max_U, (byte)default_U);
                            NativeSubPara.Introduction = subParaIntroduction;
                            NativePara.Add(NativeSubPara);
                          }
                          break;
                        // Invalid, Struct and unknown codes add no sub parameter; the log names
                        // the data type text from the description.
                        default:
                          BService.Instance.MessageCollection.AddLog(String.Concat("Unkown data type \"", subParaDataName, "\" ignored!"), ToString(), NativePara.ToString());
                          break;
                      }	// select
                      // For a non-complex parameter the index jumps to the last value, so the loop
                      // increment ends the loop after the single expanded description.
                      if (!isComplex)
                        subParaIdx = ParaSubCount - 1;
                    }
                    catch (Exception e)
                    {
                      // A failing sub description is shown and stops the sub loop for this
                      // parameter. The parameter keeps the sub parameters created so far, and the
                      // scan goes on to read its value.
                      BService.Instance.ShowException(new xLineException(Errors.SubParaIdentError, this, e.Message + "\nid = "+ ParaID  +", sub id = " + subParaIdx), this);
                      break;
                    }
                  }	// for
                  // Read parameter value and stream it into native parameter object
                  if (NativePara.ChildCount > 0)
                    try
                    {
                      // Update runs only when sub parameters exist. Its ParaStream text is stored
                      // in the cache row, so the offline rebuild can restore the value with
                      // InitStream without reading the device.
                      NativePara.Update();
                      NewTB_ParameterRow.Stream = NativePara.ParaStream.ConvertToString(); // Extend by cache
                    }
                    catch (Exception e)
                    {
                      // A failed value read ends the scan: this ParaIdentError is wrapped again by
                      // the catch below and leaves the loop, so the method's catch removes the
                      // device and returns null.
                      throw new xLineException(Errors.ParaIdentError, NativePara, e.Message + "->" + ((e is IException) ? (e as IException).AdditionalInfo : ""));
                    }
                }
                catch (Exception e)
                {
                  // Every failure at parameter level is rethrown and ends the online scan. For an
                  // xLineException its AdditionalInfo goes into the message; other exceptions get
                  // the index and the id decoded so far.
                  if (e is xLineException)
                    throw new xLineException(Errors.ParaIdentError, this, e.Message + "->" + (e as IException).AdditionalInfo);
                  else throw new xLineException(Errors.ParaIdentError, this, e.Message + "\nindex = "+ ParaIdx +", guessed id = " + ParaID);
                }	// catch
              }
              // The final 100 is reported only when the loop finishes without an exception.
              if (!silent && progressCreate != null)
                progressCreate(100, this);
              // The cache is written only when the path passed the directory check. With an
              // IRegisterService and a passing FileSaveCheck, WriteXml is not in its own try, so a
              // write error reaches the method's catch, which discards the scanned device.
              // Otherwise write errors are shown and the device is kept.
              if (useCacheFile)
              {
                if (BService.Instance is IRegisterService && GeneralRessources.Tools.FileSaveCheck(cachefile, false))
                  ParaCache.WriteXml(cachefile);
                else
                {
                  try
                  {
                    ParaCache.WriteXml(cachefile);
                  }
                  catch (Exception e)
                  {
                    BService.Instance.ShowException(e, this);
                  }
                }
              }

              // The scope is bound only after the scan and the cache write have completed.
              DigitalScope.SetDevice(ParaDevice);
              return ParaDevice;
            }
            catch (Exception e)
            {
                // Failures are shown here instead of thrown. The partly built device is removed if
                // it is still a child of this channel, and the null result tells CreateParaDevice
                // to stop.
                BService.Instance.ShowException(e, this);

                if( ParaDevice != null && ParaDevice.IsChildOf(this) )
                    Remove(ParaDevice);
                return null;
            }
            finally
            {
              // Closes the scan message on any exit after it was opened.
              if(wait != null)
              {
                wait.Close();
                wait = null;
              }
            }
        }

        /// <summary>
        /// Rebuilds the device tree from a loaded cache instead of device reads, following the
        /// scan: the same device, native list, scope and PLC setup, groups with index ids,
        /// parameters from cached rows and values from cached stream text. Unlike the scan, a
        /// failing parameter is shown and skipped and the loop continues; failures outside the
        /// parameter loop, or an abort, return null.
        /// </summary>
        private AParaDevice CreateParaDevice_Offline(xLineDeviceParaCache ParaCache, uint DeviceId, string DV_SwVersion, string DeviceName, uint SwVersion, bool silent)
        {
          // Starts a fresh abort window for this rebuild, independent of the flag state left by
          // the identity reads.
          scanAborted = false;
          IWaitMessage wait = null;
          xLineDevice NewParaDevice = null;
          try
          {
            if (!silent)
            {
              wait = BService.Instance.WaitMessage;
              wait.ShowMessage(Resource1.CheckingList + " " + DeviceName);
              if (progressCreate != null)
                progressCreate(0, this);
            }
            // Row 0 of the description table is the row a scan wrote when the cache was made; its
            // ParaCount bounds the parameter loop.
            xLineDeviceParaCache.TB_DeviceDescriptionRow DeviceDescriptionRow = ParaCache.TB_DeviceDescription[0];
            // Same rule from id to code name as the scan, so cached and scanned devices get the
            // same code name.
            uint type_code = DeviceId / 1000;

            string v_codename;
            if (type_code == 20)
              v_codename = "xline";
            else
              v_codename = "?????";

            NewParaDevice = new xLineDevice(DeviceId, v_codename, DeviceName, DeviceId, Convert.ToDouble(SwVersion), DV_SwVersion);
            NewParaDevice.Introduction = Resource1.IntroDevice;
            Add(NewParaDevice);

            xLineParaSet NativeList = new xLineParaSet(0, Resource1.NameNativeParaList);
            NativeList.Introduction = Resource1.IntroNativeParaList;
            NewParaDevice.Add(NativeList);

            // Add optional components:
            xlineDigitalScope DigitalScope;
            NewParaDevice.Add(DigitalScope = new xlineDigitalScope()); DigitalScope.AccessLevel = 0;
            xlinePLC PLC = new xlinePLC();
            PLC.AccessLevel = 2;
            NewParaDevice.Add(PLC);

            // Get device parameter description
            uint ParaCount = DeviceDescriptionRow.ParaCount;
            // Group and save-group counts come from the first child rows. The group list rows are
            // read by index, and their order gives the group ids that the parameter rows' GroupId
            // values refer to.
            xLineDeviceParaCache.TB_GroupsRow[] GroupRows = DeviceDescriptionRow.GetTB_GroupsRows();
            xLineDeviceParaCache.TB_GroupsRow GroupRow = GroupRows[0];
            uint GroupCount = GroupRow.Count;

            // Get groups
            for (uint iCnt = 0; iCnt < GroupCount; iCnt++)
              NativeList.Add(new xLineParaGroup(iCnt, GroupRow.GetTB_GroupListRows()[iCnt].Name));

            // Get save groups
            xLineDeviceParaCache.TB_SaveGroupsRow[] SaveGroupRows = DeviceDescriptionRow.GetTB_SaveGroupsRows();
            xLineDeviceParaCache.TB_SaveGroupsRow SaveGroupRow = SaveGroupRows[0];
            uint SaveGroupCount = SaveGroupRow.Count;
            string[] SaveGroupNames = new string[SaveGroupCount];
            for (uint iCnt = 0; iCnt < SaveGroupCount; iCnt++)
              SaveGroupNames[iCnt] = SaveGroupRow.GetTB_SaveGroupListRows()[iCnt].Name;
            NewParaDevice.saveGroupsText = SaveGroupNames;
            NewParaDevice.saveGroupsIntroduction = SaveGroupNames;

            // Get parameters
            xLineDeviceParaCache.TB_ParameterRow[] TB_ParameterRows = DeviceDescriptionRow.GetTB_ParameterRows();
            // TB_ParameterRows is indexed by ParaIdx, so the cache needs ParaCount parameter rows
            // in scan order. A shorter array throws inside the per-parameter try and is shown once
            // for each missing index.
            for (uint ParaIdx = 0; ParaIdx < ParaCount; ParaIdx++)
            {
              if (scanAborted) throw new Exception("Scan aborted");
              uint ParaID = 0;
              try
              {
                if (!silent && progressCreate != null)
                  progressCreate(Convert.ToInt32((ParaIdx * 100) / ParaCount), this);
                ParaID = TB_ParameterRows[ParaIdx].Id;
                uint ParaSubCount = TB_ParameterRows[ParaIdx].SubCount;
                string ParaName = TB_ParameterRows[ParaIdx].Name;
                string ParaDescription = TB_ParameterRows[ParaIdx].Introduction;
                byte ParaReadLevel = TB_ParameterRows[ParaIdx].ReadLevel;
                byte ParaWriteLevel = TB_ParameterRows[ParaIdx].WriteLevel;
                uint ParaAttributes = TB_ParameterRows[ParaIdx].Attributes;
                uint ParaLayoutAttribs = TB_ParameterRows[ParaIdx].DisplayAttributes;
                bool isComplex = TB_ParameterRows[ParaIdx].IsComplex;
                bool isInteractive = TB_ParameterRows[ParaIdx].IsInteractive;
                uint GroupID = TB_ParameterRows[ParaIdx].GroupId;
                uint SaveGroupSelect = TB_ParameterRows[ParaIdx].SaveGroups;

                bool[] SaveGroupFlags = new bool[32];
                for (int iSGBit = 0; iSGBit < 32; iSGBit++)
                  SaveGroupFlags[iSGBit] = ((SaveGroupSelect & ((1 << iSGBit))) == 0)?false:true;

                ShowTypes ParaShowType = ShowTypes.none;
                if ((ParaLayoutAttribs & Convert.ToUInt32(1 << (int)DisplayAttributes.PLAT_ShowHex)) != 0)
                  ParaShowType = ShowTypes.hex;
                else if ((ParaLayoutAttribs & Convert.ToUInt32(1 << (int)DisplayAttributes.PLAT_ShowBinary)) != 0)
                  ParaShowType = ShowTypes.binary;

                xLinePara NewPara = new xLinePara(ParaID, ParaName, NewParaDevice.HarmonizeLevel(ParaReadLevel), NewParaDevice.HarmonizeLevel(ParaWriteLevel), SaveGroupFlags);
                NewPara.interactive = isInteractive;
                NewPara.processSuitable = true;	// any processdata paramter with an array index of 0 will be rejected from the process data
                NewPara.Introduction = ParaDescription;

                ((NativeList.Child(GroupID)) as xLineParaGroup).Add(NewPara);

                // For each subpara
                xLineDeviceParaCache.TB_SubParameterRow[] SubParameterRows = TB_ParameterRows[ParaIdx].GetTB_SubParameterRows();
                for (uint subParaIdx = 0; subParaIdx < ParaSubCount; subParaIdx++)
                {
                  // The process data bit is applied before the try, for each cached sub row
                  // visited; for a non-complex parameter that is only row 0. A missing sub row
                  // throws here into the per-parameter catch.
                  NewPara.processSuitable &= ((SubParameterRows[subParaIdx].Attributes & Convert.ToUInt32(1 << (int)Attributes.PBAT_ProcessData)) == 0) ? false : true;

                  try
                  {
                    string subParaName = SubParameterRows[subParaIdx].Name;

                    // LoopLimit reproduces the scan's alias expansion: ParaSubCount - 1 for a
                    // non-complex parameter and the current index for a complex one. Setting
                    // subParaIdx to it afterwards ends or advances the loop.
                    uint LoopLimit;
                    if (!TB_ParameterRows[ParaIdx].IsComplex)
                      LoopLimit = ParaSubCount - 1;
                    else
                      LoopLimit = subParaIdx;

                    switch (SubParameterRows[subParaIdx].DataType)
                    {
                      // Bool, integer and float limits come from the converted columns stored by
                      // the scan (iDefault, uMin, fMax and so on). Convert narrows them again with
                      // overflow checks, which throw into the sub catch.
                      case (byte)DeviceDataTypes.BOOL:
                        for (uint alias = subParaIdx; alias <= LoopLimit; alias++)
                        {
                          BSubParaBool NativeSubPara = new BSubParaBool(alias, SubParameterRows[subParaIdx].Name,
                            SubParameterRows[subParaIdx].iDefault != 0);
                          NativeSubPara.Introduction = SubParameterRows[subParaIdx].Introduction;
                          NewPara.Add(NativeSubPara);
                        }
                        break;
                      case (byte)DeviceDataTypes.STR:
                        for (uint alias = subParaIdx; alias <= LoopLimit; alias++)
                        {
                          // Strings take their length from MaxStringLen and their last argument
                          // from sDefault.
                          BSubParaString NativeSubPara = new BSubParaString(alias, SubParameterRows[subParaIdx].Name,
                            Convert.ToInt32(SubParameterRows[subParaIdx].MaxStringLen), SubParameterRows[subParaIdx].sDefault);
                          NativeSubPara.Introduction = SubParameterRows[subParaIdx].Introduction;
                          NewPara.Add(NativeSubPara);
                        }
                        break;
                      case (byte)DeviceDataTypes.CSTRP:
                        for (uint alias = subParaIdx; alias <= LoopLimit; alias++)
                        {
                          BSubParaString NativeSubPara = new BSubParaString(alias, SubParameterRows[subParaIdx].Name,
                            Convert.ToInt32(SubParameterRows[subParaIdx].MaxStringLen), SubParameterRows[subParaIdx].sDefault);
                          NativeSubPara.Introduction = SubParameterRows[subParaIdx].Introduction;
                          NewPara.Add(NativeSubPara);
                        }
                        break;
                      case (byte)DeviceDataTypes.F32:
                        for (uint alias = subParaIdx; alias <= LoopLimit; alias++)
                        {
                          BSubParaFloat NativeSubPara = new BSubParaFloat(alias, SubParameterRows[subParaIdx].Name, SubParameterRows[subParaIdx].Unit,
                            Convert.ToDouble(SubParameterRows[subParaIdx].fMin), Convert.ToDouble(SubParameterRows[subParaIdx].fMax), Convert.ToDouble(SubParameterRows[subParaIdx].fDefault));
                          NativeSubPara.Introduction = SubParameterRows[subParaIdx].Introduction;
                          NewPara.Add(NativeSubPara);
                        }
                        break;
                      case (byte)DeviceDataTypes.I16:
                        for (uint alias = subParaIdx; alias <= LoopLimit; alias++)
                        {
                          BSubParaInt16 NativeSubPara = new BSubParaInt16(alias, SubParameterRows[subParaIdx].Name, ParaShowType, SubParameterRows[subParaIdx].Unit,
                            Convert.ToInt16(SubParameterRows[subParaIdx].iMin), Convert.ToInt16(SubParameterRows[subParaIdx].iMax), Convert.ToInt16(SubParameterRows[subParaIdx].iDefault));
                          NativeSubPara.Introduction = SubParameterRows[subParaIdx].Introduction;
                          NewPara.Add(NativeSubPara);
                        }
                        break;
                      case (byte)DeviceDataTypes.I32:
                        for (uint alias = subParaIdx; alias <= LoopLimit; alias++)
                        {
                          BSubParaInt32 NativeSubPara = new BSubParaInt32(alias, SubParameterRows[subParaIdx].Name, ParaShowType, SubParameterRows[subParaIdx].Unit,
                            Convert.ToInt32(SubParameterRows[subParaIdx].iMin), Convert.ToInt32(SubParameterRows[subParaIdx].iMax), Convert.ToInt32(SubParameterRows[subParaIdx].iDefault));
                          NativeSubPara.Introduction = SubParameterRows[subParaIdx].Introduction;
                          NewPara.Add(NativeSubPara);
                        }
                        break;
                      case (byte)DeviceDataTypes.I8:
                        for (uint alias = subParaIdx; alias <= LoopLimit; alias++)
                        {
                          BSubParaInt8 NativeSubPara = new BSubParaInt8(alias, SubParameterRows[subParaIdx].Name, ParaShowType, SubParameterRows[subParaIdx].Unit,
                            Convert.ToSByte(SubParameterRows[subParaIdx].iMin), Convert.ToSByte(SubParameterRows[subParaIdx].iMax), Convert.ToSByte(SubParameterRows[subParaIdx].iDefault));
                          NativeSubPara.Introduction = SubParameterRows[subParaIdx].Introduction;
                          NewPara.Add(NativeSubPara);
                        }
                        break;
                      case (byte)DeviceDataTypes.U16:
                        for (uint alias = subParaIdx; alias <= LoopLimit; alias++)
                        {
                          BSubParaUInt16 NativeSubPara = new BSubParaUInt16(alias, SubParameterRows[subParaIdx].Name, ParaShowType, SubParameterRows[subParaIdx].Unit,
                            Convert.ToUInt16(SubParameterRows[subParaIdx].uMin), Convert.ToUInt16(SubParameterRows[subParaIdx].uMax), Convert.ToUInt16(SubParameterRows[subParaIdx].uDefault));
                          NativeSubPara.Introduction = SubParameterRows[subParaIdx].Introduction;
                          NewPara.Add(NativeSubPara);
                        }
                        break;
                      case (byte)DeviceDataTypes.U32:
                        for (uint alias = subParaIdx; alias <= LoopLimit; alias++)
                        {
                          BSubParaUInt32 NativeSubPara = new BSubParaUInt32(alias, subParaName, ParaShowType, SubParameterRows[subParaIdx].Unit,
                            Convert.ToUInt32(SubParameterRows[subParaIdx].uMin), Convert.ToUInt32(SubParameterRows[subParaIdx].uMax), Convert.ToUInt32(SubParameterRows[subParaIdx].uDefault));
                          NativeSubPara.Introduction = SubParameterRows[subParaIdx].Introduction;
                          NewPara.Add(NativeSubPara);
                        }
                        break;
                      case (byte)DeviceDataTypes.U8:
                        for (uint alias = subParaIdx; alias <= LoopLimit; alias++)
                        {
                          BSubParaUInt8 NativeSubPara = new BSubParaUInt8(alias, SubParameterRows[subParaIdx].Name, ParaShowType, SubParameterRows[subParaIdx].Unit,
                            Convert.ToByte(SubParameterRows[subParaIdx].uMin), Convert.ToByte(SubParameterRows[subParaIdx].uMax), Convert.ToByte(SubParameterRows[subParaIdx].uDefault));
                          NativeSubPara.Introduction = SubParameterRows[subParaIdx].Introduction;
                          NewPara.Add(NativeSubPara);
                        }
                        break;
                      default:
                        // Data type codes without a case add no sub parameter; the log uses the
                        // cached data type name.
                        BService.Instance.MessageCollection.AddLog(String.Concat("Unkown data type \"", SubParameterRows[subParaIdx].sDataTypeName, "\" ignored!"), ToString(), NewPara.ToString());
                        break;
                    }	// select
                    subParaIdx = LoopLimit;
                  }
                  catch (Exception e)
                  {
                    BService.Instance.ShowException(new xLineException(Errors.SubParaIdentError, this, e.Message + "\nid = " + ParaID + ", sub id = " + subParaIdx), this);
                    break;
                  }
                }	// for
                // Read parameter value and stream it into native parameter object
                if (NewPara.ChildCount > 0)
                  try
                  {
                    // InitStream loads the value text saved by the scan instead of reading the
                    // device.
                    NewPara.InitStream(TB_ParameterRows[ParaIdx].Stream);
                  }
                  catch (Exception e)
                  {
                    // A value that cannot be restored drops the parameter from its group. When the
                    // channel is offline the exception is rethrown into the per-parameter catch
                    // and shown a second time as ParaIdentError; in both cases the loop continues.
                    BService.Instance.ShowException(new xLineException(Errors.ParaIdentError, this, e.Message + "->" + ((e is IException) ? (e as IException).AdditionalInfo : "")), this);
                    // use group ID, the parameter was added to this group
                    ((NativeList.Child(GroupID)) as xLineParaGroup).Remove(NewPara.Id);
                    if (!Online)
                      throw e;
                  }
              }
              catch (Exception e)
              {
                // Failures of a parameter are shown and swallowed, so the rebuilt device can lack
                // parameters whose cache rows were unusable.
                if (e is xLineException)
                  BService.Instance.ShowException(new xLineException(Errors.ParaIdentError, this, e.Message + "->" + (e as IException).AdditionalInfo), this);
                else
                  BService.Instance.ShowException(new xLineException(Errors.ParaIdentError, this, e.Message + "\nindex = "+ ParaIdx +", guessed id = " + ParaID), this);
              }
            }	// for
            if (!silent && progressCreate != null)
              progressCreate(100, this);
            // The scope is bound to the rebuilt device only when the loop ran without an abort or
            // a failure outside the parameter try.
            DigitalScope.SetDevice(NewParaDevice);
            return NewParaDevice;
          }
          catch (Exception e)
          {
            // Same cleanup as the scan: the partial device is removed if it is still a child and
            // null is returned.
            BService.Instance.ShowException(e, this);

            if (NewParaDevice != null && NewParaDevice.IsChildOf(this))
              Remove(NewParaDevice);
            return null;
          }
          finally
          {
            if (wait != null)
            {
              wait.Close();
              wait = null;
            }
          }
        }


        /// <summary>
        /// Get or set the online state if this object. 
        /// </summary>
        /// <remarks>\copydetails Vendor.DriveServiceTool::AxoSync::ACom::Online</remarks>
        public override bool Online
        {
          get
          {
            return base.Online;
          }
          set
          {
            // The previous state is captured before base.Online changes it, because the identity
            // check below runs only when the channel goes from offline to online.
            bool wasOnline = base.Online;

            base.Online = value;
            if (!wasOnline)
            {
              // check whether the known device is still connected
              if (value && ChildCount > 0)
              {
                // The first child is taken as the known device; with no children nothing is
                // compared.
                xLineDevice device = base.ChildAt(0) as xLineDevice;

                // check ids
                byte[] Reply = new byte[65025];
                // The identity values are read in the same order and with the same slot sizes as
                // in CreateNativeParaDevice, so they can be compared with the values stored on the
                // device.
                ReadParaStream(-1, (uint)PN_xLine.PN_DV_DeviceId, 0, 1, ref Reply);
                uint DeviceId = new BinaryReader(new MemoryStream(Reply)).ReadUInt32();

                ReadParaStream(-1, (uint)PN_xLine.PN_DV_SwVersion, 0, 1, ref Reply);
                string DV_SwVersion = ReadString(new BinaryReader(new MemoryStream(Reply), System.Text.Encoding.ASCII), 32);

                ReadParaStream(-1, (uint)PN_xLine.PN_DV_DeviceName, 0, 1, ref Reply);
                ReadString(new BinaryReader(new MemoryStream(Reply), System.Text.Encoding.ASCII), 32);

                ReadParaStream(-1, (uint)PN_xLine.PN_DV_SwVersionId, 0, 1, ref Reply);
                uint SwVersion = new BinaryReader(new MemoryStream(Reply)).ReadUInt32();

                // Each differing value gets its own log entry with the new and the known value,
                // e.g. "20016 != 20015" for an id change.
                if (DeviceId != device.Id)
                  BService.Instance.MessageCollection.AddLog("Differences in online device detected, device id", DeviceId.ToString() + " != " + device.Id.ToString(), ToString());
                if (DV_SwVersion != device.SwVersionString)
                  BService.Instance.MessageCollection.AddLog("Differences in online device detected, SW version string", DV_SwVersion + " != " + device.SwVersionString, ToString());
                if (SwVersion != device.SwVersion)
                  BService.Instance.MessageCollection.AddLog("Differences in online device detected, SW version number", SwVersion.ToString() + " != " + device.SwVersion.ToString(), ToString());

                // DeviceChanged fires once per reconnect when at least one value differs, e.g. a
                // changed version string alone triggers it.
                if (DeviceId != device.Id || DV_SwVersion != device.SwVersionString || SwVersion != device.SwVersion)
                {
                  if (deviceChanged != null)
                    deviceChanged(this, device);
                }
              }
            }
          }
        }

        /// <summary>
        /// Maps a device return code to an xLineException with Extension as detail; PARV_NoError
        /// returns normally. Both size error codes map to ParaSizeError. Codes without a case
        /// (unknown data type, struct definition, invalid data type, system error, corrupt backup
        /// value, COUNT, or any other number) become GeneralParaAccessError with the number
        /// appended, e.g. 0x0C adds "return code of device parameter access was 12".
        /// </summary>
        public void PARV_Exception(int PARV_Code, string Extension)
        {
          switch (PARV_Code)
          {
            case (int)PARA_eAccess_RetVal.PARV_WriteProtected:
              throw new xLineException(Errors.ParaWriteProtection, this, Extension);
            case (int)PARA_eAccess_RetVal.PARV_NoParaById:
              throw new xLineException(Errors.ParaNotPresent, this, Extension);
            case (int)PARA_eAccess_RetVal.PARV_IndexError:
              throw new xLineException(Errors.ParaIndexError, this, Extension);
            case (int)PARA_eAccess_RetVal.PARV_InUse:
              throw new xLineException(Errors.ParaInUse, this, Extension);
            case (int)PARA_eAccess_RetVal.PARV_StringSizeError:
              throw new xLineException(Errors.ParaSizeError, this, Extension);
            case (int)PARA_eAccess_RetVal.PARV_SizeError:
              throw new xLineException(Errors.ParaSizeError, this, Extension);
            case (int)PARA_eAccess_RetVal.PARV_ReadProtected:
              throw new xLineException(Errors.ParaReadProtection, this, Extension);
            case (int)PARA_eAccess_RetVal.PARV_InvalidValue:
              throw new xLineException(Errors.InvalidValue, this, Extension);
            case (int)PARA_eAccess_RetVal.PARV_NoError:
              break;
            default:
              throw new xLineException(Errors.GeneralParaAccessError, this, Extension + ", return code of device parameter access was " + PARV_Code.ToString());
          }
        }
        /// <summary>
        /// Get the icon of this interface channel.
        /// </summary>
        static System.Drawing.Image icon
        {
            get
            {
                return OEM.xlineChannel16x16;
            }
        }
        /// <summary>Name of object type</summary>
        static string name
        {
            get
            {
                // This fixed text is what Name returns for every instance.
                return "xlineChannel";
            }
        }
        /// <summary>
        /// Get the name of this interface type
        /// </summary>
        /// <remarks>\copydetails Vendor.DriveServiceTool::AxoSync::ACom::Name</remarks>
        public override string Name
        {
            get { return name; }
        }

        /// <summary>\copydoc Vendor::DriveServiceTool::AxoSync::ACom::Icon</summary>
        public override System.Drawing.Image Icon
        {
            get
            {
                return icon;
            }
        }

        /// <summary>
        /// Deletes the cache file so the next creation scans the device again. The file name uses
        /// DeviceType where creation used the device id, so the file is found only when both give
        /// the same text. A path outside DirTmp, or a missing file, is left alone.
        /// </summary>
        public override void ResetParameterCache(IParaDevice device)
        {
          // try to remove the cache
          string cachefile =  BService.Instance.Directories.DirTmp+Path.DirectorySeparatorChar+ device.DeviceType.ToString() +"_" + device.SwVersionString + ".PACF";
          if (IsInCacheDirectory(cachefile) && System.IO.File.Exists(cachefile))
            System.IO.File.Delete(cachefile);
        }

        /// <summary>
        /// Accepts the path only if its resolved directory equals the directory of DirTmp joined
        /// with the path's own file name, compared case-insensitively. A version text containing a
        /// separator fails, e.g. "x/y" puts file y.PACF under a folder ending "_x". An exception
        /// from the path functions gives false.
        /// </summary>
        private static bool IsInCacheDirectory(string cachefile)
        {
          try
          {
            string fileDir = Path.GetDirectoryName(Path.GetFullPath(cachefile));
            string tmpDir = Path.GetDirectoryName(Path.GetFullPath(BService.Instance.Directories.DirTmp + Path.DirectorySeparatorChar + Path.GetFileName(cachefile)));
            return String.Equals(fileDir, tmpDir, StringComparison.OrdinalIgnoreCase);
          }
          catch (Exception)
          {
            return false;
          }
        }

        /// <summary>
        /// Information about the device parameter access specific
        /// </summary>
        /// <remarks>\copydetails Vendor.DriveServiceTool::IFrame::IFrameObject::DeviceInfo</remarks>
        public override string DeviceInfo
        {
            get { return OEM.xlineName; }
        }
        #region abstract parameter access
        /// <summary>
        /// Closes the channel and terminates a parameter writing or reading process.
        /// </summary>
        public abstract void Close();

        /// <summary>
        /// Sends a query frame to the drive module and waits for a response frame. Once response frame has been received
        /// the message content will be stored into a byte array. This function prevents receiving and sending messages in 
        /// parallel for a communication protocol's reliability.
        /// </summary>
        /// <param name="DataSet">Used for APARA indexing mode. Allows selecting the actual motion block.</param>
        /// <param name="id">Parameter ID</param>
        /// <param name="subId">Parameter sub ID</param>
        /// <param name="size">Maximum expected response data size. If response data size is greater a problem in buffer handling (not implemented yet) may occur.</param>
        /// <param name="ba">Beware. Recycled. Response type choice is made by byte 95. Parameters are encoded as APARA2 call add-on protocol.</param>
        /// <returns>Error code or return value of multiplexed or redirected service is stored in return.value field.</returns>
        public abstract int ReadParaStream(int DataSet, uint id, uint subId, uint size, ref byte[] ba) ;

        /// <summary>
        /// In this class it is called only by the scan, each time before a ReadParaStream of the
        /// same description id, with DataSet -1 and the 4-byte value from BitConverter.GetBytes.
        /// </summary>
        public abstract void WriteParaStream(int DataSet, uint id, uint subId, byte[] ba) ;

        public abstract void Ping();

        #endregion


        	// easy access function on stream level
        /// <summary>
        /// Creates a new stream for the given parameter, depends on online state of communication channel 
        /// </summary>
        /// <param name="para">Wants to create a stream for this parameter object.</param>
        /// <returns>New instance of a stream, derived from System.IO.Stream</returns>
        public override System.IO.Stream CreateParaStream(IPara para)
        {
            // The stream binds the parameter to this channel; a para that is not an APara is
            // passed on as null.
            return new xLineStream(para as APara, this);
        }
        /// <summary>
        /// Determine where is the beginning of a parameter inside his nonlocal stream.
        /// </summary>
        /// <param name="sub">Wants to parameter this sub parameter position.</param>
        /// <returns>Where can the sub parameters bytes found inside the parameter stream</returns>
        public override int GetStreamPositionOffset(ASubPara sub)
        {
            // Returns the byte size of a sub parameter's slot, matching what Read and Write move
            // over: 1 for 8-bit, 2 for 16-bit, 4 for bool, 32-bit and float, 8 for 64-bit, and
            // MaxStringLength + 1 for strings, e.g. 31 gives 32 including the zero terminator.
            // Other types throw UnknownDataType.
            if (sub is BSubParaUInt8 || sub is BSubParaInt8)
                return sizeof(byte);
            else if (sub is BSubParaBool)
                return sizeof(UInt32);
            else if (sub is BSubParaUInt16 || sub is BSubParaInt16)
                return sizeof(UInt16);
            else if (sub is BSubParaUInt32 || sub is BSubParaInt32 || sub is BSubParaFloat)
                return sizeof(UInt32);
            else if (sub is BSubParaUInt64 || sub is BSubParaInt64)
                return sizeof(UInt64);
            else if (sub is BSubParaString)
                return sub.MaxStringLength + 1;
            else
                throw new xLineException(Errors.UnknownDataType, sub, sub.TypeOf);
        }
        /// <summary>
        /// Read the value from a ISubpara type object
        /// </summary>
        /// <param name="subPara">Wants to read the value of this sub parameter.</param>
        /// <returns>The value of the sub parameter as object.</returns>
        public override object Read(ISubPara subPara)
        {
            // Positions a reader on the parent parameter's ParaStream at StreamPos, decodes the
            // slot by sub parameter type and converts the result to NativeDataType. Read and Write
            // both seek first, so callers need not restore the stream position between accesses.
            ASubPara sub;
            BinaryReader br;
            try
            {
                // Seek the stream to the correct position
                sub = subPara as ASubPara;
                br = new BinaryReader((sub.Parent as APara).ParaStream as Stream, System.Text.Encoding.ASCII);
                if (sub.StreamPos < 0)
                    throw new xLineException(Errors.GeneralParaAccessError, subPara as ADmObject);
                br.BaseStream.Seek(sub.StreamPos, SeekOrigin.Begin);
            }
            catch (Exception e)
            {
                // Exceptions that already implement IException, such as the negative StreamPos
                // error, pass through unchanged; others are logged as warnings and wrapped as
                // GeneralParaAccessError.
                if (e is IException)
                    throw e;

                BService.Instance.MessageCollection.AddWarning(e);
                throw new xLineException(Errors.GeneralParaAccessError, subPara as ADmObject, e.Message);
            }
            // Read
            if (sub is BSubParaUInt8)
                return Convert.ChangeType(br.ReadByte(), subPara.NativeDataType);
            else if (sub is BSubParaBool)
                return Convert.ChangeType(br.ReadInt32(), subPara.NativeDataType);
            else if (sub is BSubParaInt8)
                return Convert.ChangeType(br.ReadSByte(), subPara.NativeDataType);
            else if (sub is BSubParaUInt16)
                return Convert.ChangeType(br.ReadUInt16(), subPara.NativeDataType);
            else if (sub is BSubParaInt16)
                return Convert.ChangeType(br.ReadInt16(), subPara.NativeDataType);
            else if (sub is BSubParaUInt32)
                return Convert.ChangeType(br.ReadUInt32(), subPara.NativeDataType);
            else if (sub is BSubParaInt32)
                return Convert.ChangeType(br.ReadInt32(), subPara.NativeDataType);
            else if (sub is BSubParaFloat)
                return Convert.ChangeType(br.ReadSingle(), subPara.NativeDataType);
            else if (sub is BSubParaUInt64)
                return Convert.ChangeType(br.ReadUInt64(), subPara.NativeDataType);
            else if (sub is BSubParaInt64)
                return Convert.ChangeType(br.ReadInt64(), subPara.NativeDataType);
            else if (sub is BSubParaString)
                return Convert.ChangeType(ReadString(br, (sub as BSubParaString).MaxStringLength + 1), subPara.NativeDataType);
            else
                throw new xLineException(Errors.UnknownDataType, sub, sub.TypeOf);
        }

        /// <summary>
        /// write the given value to the sub parameter
        /// </summary>
        /// <param name="subPara">Wants to write a new value to this sub parameter object.</param>
        /// <param name="newValue">The new assigned value of this sub parameter.</param>
        public override void Write(ISubPara subPara, object newValue)
        {
            // base.Write runs first; if it throws, nothing is written to the stream. The value is
            // then encoded at StreamPos with the slot sizes of GetStreamPositionOffset, e.g. a
            // bool as a 4-byte Int32.
            base.Write(subPara, newValue);

            // Seek the stream to the correct position
            ASubPara sub = subPara as ASubPara;
            BinaryWriter bw = new BinaryWriter((sub.Parent as APara).ParaStream as Stream, System.Text.Encoding.ASCII);
            bw.BaseStream.Seek(sub.StreamPos, SeekOrigin.Begin);

            // Write
            if (sub is BSubParaUInt8)
                bw.Write(Convert.ToByte(newValue));
            else if (sub is BSubParaBool)
                bw.Write(Convert.ToInt32(newValue));
            else if (sub is BSubParaInt8)
                bw.Write(Convert.ToSByte(newValue));
            else if (sub is BSubParaUInt16)
                bw.Write(Convert.ToUInt16(newValue));
            else if (sub is BSubParaInt16)
                bw.Write(Convert.ToInt16(newValue));
            else if (sub is BSubParaUInt32)
                bw.Write(Convert.ToUInt32(newValue));
            else if (sub is BSubParaInt32)
                bw.Write(Convert.ToInt32(newValue));
            else if (sub is BSubParaFloat)
                bw.Write(Convert.ToSingle(newValue));
            else if (sub is BSubParaUInt64)
                bw.Write(Convert.ToUInt64(newValue));
            else if (sub is BSubParaInt64)
                bw.Write(Convert.ToInt64(newValue));
            else if (sub is BSubParaString)
            {
                // String slots are filled completely: a zero-filled char array of MaxStringLength
                // + 1 holds the text and its terminator, ASCII writes one byte per char, and the
                // position is set past the slot. Too long text is cut to MaxStringLength - 3 chars
                // plus "...", e.g. limit 10 and "ABCDEFGHIJKL" store "ABCDEFG...". With a limit
                // below 3, that Substring call throws.
                long newPos = bw.BaseStream.Position + (sub as BSubParaString).MaxStringLength + 1;
                char[] charArr = new char[(sub as BSubParaString).MaxStringLength + 1];
                string newValueText = Convert.ToString(newValue);
                if (newValueText.Length > (sub as BSubParaString).MaxStringLength)
                {
                    newValueText = newValueText.Substring(0, (sub as BSubParaString).MaxStringLength - 3);
                    newValueText += "...";
                }
                newValueText.ToCharArray().CopyTo(charArr, 0);
                bw.Write(charArr);
                bw.BaseStream.Position = newPos;
            }
            else
                throw new xLineException(Errors.UnknownDataType, sub, sub.TypeOf);
        }

        /// <summary>
        /// Reads characters up to a zero, then sets the position to the slot start plus FixSize,
        /// whatever the text length, so the next field starts at its fixed offset. Example: FixSize
        /// 32 over "ABC" and a zero returns "ABC" and moves 32 bytes on. Text with no zero inside
        /// the slot keeps reading past it until a zero, or until ReadChar throws
        /// EndOfStreamException at the end.
        /// </summary>
        private string ReadString(BinaryReader br, int FixSize)
        {
            // !!!! Strings in parameter data are alligned to a multiple of FixSize !!!!!
            long newPos = br.BaseStream.Position + FixSize;

            string text = "";
            char c;

            while ((c = br.ReadChar()) != 0)
                text += c;

            br.BaseStream.Position = newPos;
            return text;
        }        
        /// <summary>
        /// Stops the current initialization of parameter object tree. This happens only in dead cases.
        /// </summary>
        public void AbortScan()
        {
            // Sets the flag that the scan, the offline rebuild and InstantiateView check; each of
            // them clears it when it starts, so a request made before a run begins has no effect
            // on that run.
            scanAborted = true;
        }

        /// <summary>
        /// NonSerialized, so a deserialized channel starts with false; all creation paths of one
        /// instance share this flag.
        /// </summary>
        [NonSerialized()]
        protected bool scanAborted;


        #region View handling
        /// <summary>
        /// Read the desktop configurations from device, check the individual configuration files
        /// and instantiate the individual iframe objects
        /// </summary>
        /// <param name="view">Wants to instantiate this view</param>
        /// <param name="device">Assign views components to this parameter device</param>
        private void InstantiateView(TB_ParameterView view, xLineDevice device)
        {
            // Builds one view parameter set: tool buttons, a group tree from the view's group
            // rows, view copies of native parameters with overridden names, levels and ranges, an
            // Others group for native parameters the view lacks, and fixed child positions. Native
            // parameters are the source, so view rows whose id matches no native parameter are
            // ignored.
            scanAborted = false;
            if (progressCreate != null)
                progressCreate(0, this);

            try
            {
                // Get desktop configuration from device
                device.DetermineDesktopPresettings(view);
                if (scanAborted) throw new Exception("Scan aborted");
                // Tool buttons
                IGroupToolButton[] tbButtons = new IGroupToolButton[view.TB_ToolButton.Count];
                // The array is sized from the whole TB_ToolButton table but filled from the rows
                // of device row 0, so that device must own no more rows than the table holds.
                // Icons are hex strings converted to bytes and loaded as bitmaps.
                int id = 0;
                foreach (TB_ParameterView.TB_ToolButtonRow tbButtonRow in view.TB_Device[0].GetTB_ToolButtonRows())
                {
                    System.IO.MemoryStream ms = new MemoryStream(Abstracts.Tools.ConvertHexStringToByteArray(tbButtonRow.Icon));   // Icon of this toolbutton
                    tbButtons[id++] = new AGroupToolButton(System.Drawing.Bitmap.FromStream(ms), tbButtonRow.Text,
                      tbButtonRow.ToolTip, new Guid(tbButtonRow.Guid), new Guid(tbButtonRow.GroupGuid),
                      tbButtonRow.TextVisible);
                }
                // This assignment replaces buttons set by an earlier view.
                device.Buttons = tbButtons;
            
                // Groups are parameter children
                // Parameters are parameter children
                xLineParaSet NativeList = new xLineParaSet(view.TB_Header[0].ViewName, view.TB_Header[0].UserLevel);
                NativeList.Introduction = view.TB_Header[0].Introduction;
                // DialogGuid is optional: an exception while reading it from the header is ignored
                // and the assignment is skipped.
                try
                {
                 NativeList.DialogGuid = view.TB_Header[0].DialogGuid;
                }
                 catch{}
           
                device.Add(NativeList);
                // OthersGroup is added now and moved to the last position after all view groups
                // exist.
                xLineParaGroup OthersGroup = new xLineParaGroup(Resource1.OthersGroupName);
                NativeList.Add(OthersGroup);

                // index is the parameter count of the native list and the progress divisor, e.g.
                // with 50 parameters the eleventh reports 10 * 100 / 50 = 20. With no parameters
                // the loop does not run.
                int index = device[(uint)0].Parameters.Length;
                int progress = 0;

                foreach (IPara para in device[(uint)0].Parameters)
                {
                    // The direct cast requires each native parameter to be an xLinePara; another
                    // type throws InvalidCastException into the method's catch.
                    xLinePara nPara = (xLinePara)para;
                    if (scanAborted) throw new Exception("Scan aborted");
                    // After the row loops, newParaObject holds the result for the last matching
                    // parameter row: a view object on success, or null when that row failed or no
                    // row matched. Only null leads to the Others fallback.
                    xLinePara newParaObject = null;
                    if (progressCreate != null)
                        progressCreate(progress++ * 100 / index, this);
                    foreach (TB_ParameterView.TB_GroupRow groupRow in view.TB_Device[0].GetTB_GroupRows())
                    {
                        foreach (TB_ParameterView.TB_ParameterRow parameterRow in groupRow.GetTB_ParameterRows())
                        {
                            if (scanAborted) throw new Exception("Scan aborted");
                            if (nPara.Id != parameterRow.Id)
                                continue;

                            // Instantiate view object
                            #region paster 'em up
                            string PathToParent = groupRow.ParentGroup;
                            // The full path is ParentGroup + separator + Name. An existing group
                            // at that path is reused, so parameters of the same view group share
                            // one node.
                            if (PathToParent.Length != 0)
                                PathToParent += view.TB_Header[0].PathSeparator;
                            ADmObject target = SearchGroupNode(
                                NativeList,
                                PathToParent + groupRow.Name,
                                view.TB_Header[0].PathSeparator);
                            xLineParaGroup group = null;

                            if (target != null && target is xLineParaGroup)
                                group = target as xLineParaGroup;
                            else
                            {
                                // Without a target, the parent path is looked up as a whole. If
                                // that fails, the path is walked part by part from the view list,
                                // creating each missing group and giving it the Guid and icon of a
                                // view group row whose path matches.
                                ADmObject parent = SearchGroupNode(
                                    NativeList,
                                    groupRow.ParentGroup,
                                    view.TB_Header[0].PathSeparator);
                                if (parent == null)
                                {
                                    parent = NativeList;
                                    // Search complete path
                                    string[] parts = groupRow.ParentGroup.Split(new string[] {view.TB_Header[0].PathSeparator}, StringSplitOptions.RemoveEmptyEntries);
                                    foreach (string pathPart in parts)
                                    {
                                        // Each step searches only below the current parent, with a
                                        // relative path of one part.
                                        ADmObject nextParent = SearchGroupNode(
                                            parent,
                                            pathPart,
                                            view.TB_Header[0].PathSeparator);
                                    
                                        if (nextParent == null)
                                        {
                                            xLineParaGroup newParent = new xLineParaGroup(pathPart);
                                            parent.Add(newParent);
                                            parent = newParent;
                                            // SearchGroupRow matches by full path; an intermediate
                                            // group with no matching row gets no Guid or icon
                                            // assignment.
                                            TB_ParameterView.TB_GroupRow attachGroupRow = SearchGroupRow(newParent, view.TB_Header[0].PathSeparator, view.TB_Device[0].GetTB_GroupRows());
                                            if (attachGroupRow != null)
                                            {
                                                newParent.Guid = new Guid(attachGroupRow.Guid);
                                                if (attachGroupRow.IconOpened != "")
                                                    newParent.Icon = Image.FromStream(new MemoryStream(Abstracts.Tools.ConvertHexStringToByteArray(attachGroupRow.IconOpened)));
                                            }
                                        }
                                        else
                                            parent = nextParent;
                                    }
                                }

                                // The group for this row is created under the parent found or
                                // built above and gets the row's Guid and opened icon; an empty
                                // IconOpened string skips the icon. A Guid text that does not
                                // parse throws into the method's catch.
                                group = new xLineParaGroup(groupRow.Name);
                                parent.Add(group);
                                group.Guid = new Guid(groupRow.Guid);
                                if (groupRow.IconOpened != "")
                                    group.Icon = Image.FromStream(new MemoryStream(Abstracts.Tools.ConvertHexStringToByteArray(groupRow.IconOpened)));
                            }
                            // Name and levels start from the native parameter and are replaced
                            // only where the row's Is flags are set, e.g. IsReadLevel false keeps
                            // the native read level.
                            uint origPara_ReadLevel = nPara.ReadLevel;
                            uint origPara_WriteLevel = nPara.WriteLevel;
                            bool[] origPara_SaveGroups = nPara.SaveGroups;
                            string sParameterRowName = nPara.TextId;
                            if (parameterRow.IsName)
                                sParameterRowName = parameterRow.Name;
                            if (parameterRow.IsReadLevel)
                                origPara_ReadLevel = parameterRow.ReadLevel;
                            if (parameterRow.IsWriteLevel)
                                origPara_WriteLevel = parameterRow.WriteLevel;
                            // When the view defines save groups, the flags come from the row's
                            // flag rows, one entry per row in their order, replacing the 32-entry
                            // native array.
                            if (view.TB_Device[0].HasSaveGroups)
                            {
                                origPara_SaveGroups = new bool[parameterRow.GetTB_SaveGroupFlagRows().Length];
                                int k = 0;
                                foreach (TB_ParameterView.TB_SaveGroupFlagRow SaveGroupFlagRow in parameterRow.GetTB_SaveGroupFlagRows())
                                    origPara_SaveGroups[k++] = SaveGroupFlagRow.IsMember;
                            }
                            // The view parameter is built on the native parameter's ParaStream and
                            // added to its group before its sub parameters are checked.
                            newParaObject = new xLinePara(parameterRow.Id,
                              sParameterRowName, origPara_ReadLevel, origPara_WriteLevel, origPara_SaveGroups, nPara.ParaStream);
                            group.Add(newParaObject);
                            newParaObject.interactive = nPara.IsInteractive;
                            newParaObject.processSuitable = nPara.IsProcessSuitable;
                            if (parameterRow.IsIntroduction)
                                newParaObject.Introduction = parameterRow.Introduction;
                            else
                                newParaObject.Introduction = nPara.Introduction;
                            newParaObject.memType = nPara.MemType;
                            // SubIndex numbers the view sub parameters and also selects the native
                            // one by index. It advances only when a native sub was found, so a
                            // skipped row leaves the next row on the same native index.
                            uint SubIndex = 0;
                            foreach (TB_ParameterView.TB_SubParameterRow subParameterRow in parameterRow.GetTB_SubParameterRows())
                            {
                                ASubPara sub = null;
                                try
                                {
                                    sub = nPara[SubIndex] as ASubPara;
                                }
                                catch (Exception)
                                {
                                    // e.g. invalid parameter access while initializeParaDevice with offline device
                                    // uncritical exception, skip this sub parameter
                                    continue;
                                }

                                if (sub != null)
                                {
                                    ASubPara sub2Use = null;
                                    try
                                    {
                                        double range_Min = 0;
                                        double range_Max = 0;
                                        double range_Default = 0;
                                        // Range values start from the native sub parameter: limits
                                        // and default only for numerical types, the string length
                                        // and default text for all types.
                                        int range_MaxStringLength = sub.MaxStringLength;

                                        // Enum.Parse throws for an unknown ShowType text; the
                                        // outer catch turns that into the unmatching sub parameter
                                        // warning and drops the view parameter.
                                        ShowTypes range_ShowType = (ShowTypes)Enum.Parse(typeof(ShowTypes), subParameterRow.ShowType);
                                        if (sub.IsNumerical)
                                        {
                                            range_Min = sub.Min;
                                            range_Max = sub.Max;
                                            range_Default = sub.DefaultAsDouble;
                                        }
                                        string range_DefaultString = sub.DefaultAsString;

                                        // A row that disagrees with the native type on numerical
                                        // versus string cannot be mapped and drops the whole view
                                        // parameter.
                                        if (subParameterRow.IsNumerical != sub.IsNumerical)
                                        {
                                            BService.Instance.MessageCollection.AddWarning(new xLineException(Errors.DifferentViewDataTypes, sub, "Invalid mix of string and numerical type"));
                                            newParaObject = null;
                                            break;
                                        }

                                        string range_Unit = sub.BaseUnit;
                                        if (subParameterRow.IsUnit)
                                            range_Unit = subParameterRow.Unit;
                                        string range_Name = sub.TextId;
                                        if (subParameterRow.IsName)
                                            range_Name = subParameterRow.Name;
                                        // Row overrides follow their flags, and IsDefault replaces
                                        // both the numeric default and the text default.
                                        if (subParameterRow.IsMin)
                                            range_Min = subParameterRow.Min;
                                        if (subParameterRow.IsMax)
                                            range_Max = subParameterRow.Max;
                                        if (subParameterRow.IsDefault)
                                        {
                                            range_Default = subParameterRow.Default;
                                            range_DefaultString = subParameterRow.DefaultString;
                                        }
                                        if (subParameterRow.IsMaxStringLen)
                                            range_MaxStringLength = subParameterRow.MaxStringLen;

                                        if (subParameterRow.IsNumerical)
                                        {
                                            try
                                            {
                                                // With a value substitution key, the values,
                                                // introductions and group references are fetched for
                                                // the range as Int64, and the sub parameter is
                                                // created read-only with those lists. The row's unit
                                                // and show type are not used in this branch, and
                                                // float has no case here, so it reaches the
                                                // unknown-type warning.
                                                if (subParameterRow.ValueSubstitutionKey.Length != 0)
                                                {
                                                    string[] Values = null;
                                                    string[] Intro = null;
                                                    Guid[] FixRefs = null;
                                                    AParaDevice.GetValueSubstList(view.TB_Device[0], subParameterRow.ValueSubstitutionKey,
                                                      Convert.ToInt64(range_Min), Convert.ToInt64(range_Max), ref Values, ref Intro, ref FixRefs);

                                                    if (sub is BSubParaInt8)
                                                    {
                                                        sub2Use = new BSubParaInt8(SubIndex, range_Name, ShowTypes.readOnly, Convert.ToSByte(range_Min), Convert.ToSByte(range_Max), Convert.ToSByte(range_Default));
                                                        (sub2Use as BSubParaInt8).SetValueText(Values); (sub2Use as BSubParaInt8).SetIntroText(Intro); (sub2Use as BSubParaInt8).SetGroupReferences(FixRefs);
                                                    }
                                                    else if (sub is BSubParaBool)
                                                    {
                                                        sub2Use = new BSubParaBool(SubIndex, range_Name, Convert.ToBoolean(range_Min), Convert.ToBoolean(range_Max), Convert.ToBoolean(range_Default));
                                                        (sub2Use as BSubParaBool).SetGroupReferences(FixRefs);  // bugfix for catching the references
                                                    }
                                                    else if (sub is BSubParaInt16)
                                                    {
                                                        sub2Use = new BSubParaInt16(SubIndex, range_Name, ShowTypes.readOnly, Convert.ToInt16(range_Min), Convert.ToInt16(range_Max), Convert.ToInt16(range_Default));
                                                        (sub2Use as BSubParaInt16).SetValueText(Values); (sub2Use as BSubParaInt16).SetIntroText(Intro); (sub2Use as BSubParaInt16).SetGroupReferences(FixRefs);
                                                    }
                                                    else if (sub is BSubParaInt32)
                                                    {
                                                        sub2Use = new BSubParaInt32(SubIndex, range_Name, ShowTypes.readOnly, Convert.ToInt32(range_Min), Convert.ToInt32(range_Max), Convert.ToInt32(range_Default));
                                                        (sub2Use as BSubParaInt32).SetValueText(Values); (sub2Use as BSubParaInt32).SetIntroText(Intro); (sub2Use as BSubParaInt32).SetGroupReferences(FixRefs);
                                                    }
                                                    else if (sub is BSubParaInt64)
                                                    {
                                                        sub2Use = new BSubParaInt64(SubIndex, range_Name, ShowTypes.readOnly, Convert.ToInt64(range_Min), Convert.ToInt64(range_Max), Convert.ToInt64(range_Default));
                                                        ((BSubParaInt64)sub2Use).SetValueText(Values); (sub2Use as BSubParaInt64).SetIntroText(Intro); (sub2Use as BSubParaInt64).SetGroupReferences(FixRefs);
                                                    }
                                                    else if (sub is BSubParaUInt8)
                                                    {
                                                        sub2Use = new BSubParaUInt8(SubIndex, range_Name, ShowTypes.readOnly, Convert.ToByte(range_Min), Convert.ToByte(range_Max), Convert.ToByte(range_Default));
                                                        (sub2Use as BSubParaUInt8).SetValueText(Values); (sub2Use as BSubParaUInt8).SetIntroText(Intro); (sub2Use as BSubParaUInt8).SetGroupReferences(FixRefs);
                                                    }
                                                    else if (sub is BSubParaUInt16)
                                                    {
                                                        sub2Use = new BSubParaUInt16(SubIndex, range_Name, ShowTypes.readOnly, Convert.ToUInt16(range_Min), Convert.ToUInt16(range_Max), Convert.ToUInt16(range_Default));
                                                        (sub2Use as BSubParaUInt16).SetValueText(Values); (sub2Use as BSubParaUInt16).SetIntroText(Intro); (sub2Use as BSubParaUInt16).SetGroupReferences(FixRefs);
                                                    }
                                                    else if (sub is BSubParaUInt32)
                                                    {
                                                        sub2Use = new BSubParaUInt32(SubIndex, range_Name, ShowTypes.readOnly, Convert.ToUInt32(range_Min), Convert.ToUInt32(range_Max), Convert.ToUInt32(range_Default));
                                                        (sub2Use as BSubParaUInt32).SetValueText(Values); (sub2Use as BSubParaUInt32).SetIntroText(Intro); (sub2Use as BSubParaUInt32).SetGroupReferences(FixRefs);
                                                    }
                                                    else if (sub is BSubParaUInt64)
                                                    {
                                                        sub2Use = new BSubParaUInt64(SubIndex, range_Name, ShowTypes.readOnly, Convert.ToUInt64(range_Min), Convert.ToUInt64(range_Max), Convert.ToUInt64(range_Default));
                                                        (sub2Use as BSubParaUInt64).SetValueText(Values); (sub2Use as BSubParaUInt64).SetIntroText(Intro); (sub2Use as BSubParaUInt64).SetGroupReferences(FixRefs);
                                                    }
                                                    else
                                                    {
                                                        BService.Instance.MessageCollection.AddWarning(new xLineException(Errors.UnknownDataType, sub, sub.TypeOf));
                                                        newParaObject = null;
                                                        break;
                                                    }
                                                }
                                                else if (sub is BSubParaInt8)
                                                    sub2Use = new BSubParaInt8(SubIndex, range_Name, range_ShowType, range_Unit, Convert.ToSByte(range_Min), Convert.ToSByte(range_Max), Convert.ToSByte(range_Default));
                                                else if (sub is BSubParaInt16)
                                                    sub2Use = new BSubParaInt16(SubIndex, range_Name, range_ShowType, range_Unit, Convert.ToInt16(range_Min), Convert.ToInt16(range_Max), Convert.ToInt16(range_Default));
                                                else if (sub is BSubParaInt32)
                                                    sub2Use = new BSubParaInt32(SubIndex, range_Name, range_ShowType, range_Unit, Convert.ToInt32(range_Min), Convert.ToInt32(range_Max), Convert.ToInt32(range_Default));
                                                else if (sub is BSubParaUInt8)
                                                    sub2Use = new BSubParaUInt8(SubIndex, range_Name, range_ShowType, range_Unit, Convert.ToByte(range_Min), Convert.ToByte(range_Max), Convert.ToByte(range_Default));
                                                else if (sub is BSubParaUInt16)
                                                    sub2Use = new BSubParaUInt16(SubIndex, range_Name, range_ShowType, range_Unit, Convert.ToUInt16(range_Min), Convert.ToUInt16(range_Max), Convert.ToUInt16(range_Default));
                                                else if (sub is BSubParaUInt32)
                                                    sub2Use = new BSubParaUInt32(SubIndex, range_Name, range_ShowType, range_Unit, Convert.ToUInt32(range_Min), Convert.ToUInt32(range_Max), Convert.ToUInt32(range_Default));
                                                else if (sub is BSubParaFloat)
                                                    sub2Use = new BSubParaFloat(SubIndex, range_Name, range_Unit, range_Min, range_Max, range_Default);
                                                else if (sub is BSubParaInt64)
                                                    sub2Use = new BSubParaInt64(SubIndex, range_Name, range_ShowType, range_Unit, Convert.ToInt64(range_Min), Convert.ToInt64(range_Max), Convert.ToInt64(range_Default));
                                                else if (sub is BSubParaUInt64)
                                                    sub2Use = new BSubParaUInt64(SubIndex, range_Name, range_ShowType, range_Unit, Convert.ToUInt64(range_Min), Convert.ToUInt64(range_Max), Convert.ToUInt64(range_Default));
                                                else
                                                {
                                                    BService.Instance.MessageCollection.AddWarning(new xLineException(Errors.UnknownDataType, sub, sub.TypeOf));
                                                    newParaObject = null;
                                                    break;
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                // Conversion errors, e.g. a row maximum of 300 for
                                                // an 8-bit unsigned sub parameter where
                                                // Convert.ToByte throws OverflowException, warn and
                                                // set newParaObject to null. That lets the fallback
                                                // below add the native definition when its read
                                                // level allows.
                                                BService.Instance.MessageCollection.AddWarning("Unmatching range definition in parameter view. Taking native sub parameter definition", e.Message, sub);
                                                newParaObject = null;
                                                break;
                                            }
                                        }
                                        else
                                            sub2Use = new BSubParaString(SubIndex, range_Name, range_MaxStringLength, range_DefaultString);


                                        // The introduction follows the same override rule as the
                                        // name.
                                        if (subParameterRow.IsIntroduction)
                                            sub2Use.Introduction = subParameterRow.Introduction;
                                        else
                                            sub2Use.Introduction = sub.Introduction;
                                    }
                                    catch (Exception e)
                                    {
                                        BService.Instance.MessageCollection.AddWarning("Unmatching sub parameter definition in parameter view. Taking native definition", e.Message, sub);
                                        newParaObject = null;
                                        break;
                                    }
                                    // A null view parameter stops the sub loop; otherwise the new
                                    // sub parameter is appended in row order.
                                    if (newParaObject == null)
                                        break;
                                    else
                                        newParaObject.Add(sub2Use);
                                    SubIndex++;
                                }
                            }
                            // After a failed row the search moves on to the next group row, and a
                            // later row with the same id starts a new view object.
                            if (newParaObject == null)
                                break;
                            try
                            {
                                // An exception from CheckStreamArrangement drops this view
                                // parameter with a warning.
                                newParaObject.CheckStreamArrangement();
                            }
                            catch (Exception e)
                            {
                                BService.Instance.MessageCollection.AddWarning("Unmatching parameter definition in parameter view. Taking native definition", e.Message, para);
                                newParaObject = null;
                                break;
                            }
                            #endregion
                        }
                    }

                    // Fallback: a native parameter without a usable view object goes into Others,
                    // below a subgroup named after its native group that is found or created,
                    // provided its read level is at most 2. Parameters with a higher read level
                    // are left out of this view.
                    if (newParaObject == null && nPara.ReadLevel <= 2)
                    {
                        // The object path separator is used here because these subgroups are
                        // created by this code, not taken from the view.
                        ADmObject group = SearchGroupNode(OthersGroup, nPara.Parent.TextId, ADmObject.PathSeperator);
                        if (group == null)
                        {
                            group = new xLineParaGroup(nPara.Parent.TextId);
                            OthersGroup.Add(group);
                        }

                        newParaObject = new xLinePara(nPara.Id,
                          nPara.TextId, nPara.ReadLevel, nPara.WriteLevel, nPara.SaveGroups, nPara.ParaStream);
                        newParaObject.interactive = nPara.interactive;
                        newParaObject.processSuitable = nPara.processSuitable;
                        newParaObject.Introduction = nPara.Introduction;
                        (group as xLineParaGroup).Add(newParaObject);

                        // Each native sub parameter is copied with its own id, name, show type,
                        // limits and default. List types keep their value and introduction texts
                        // but get no unit and, unlike the substitution branch, no group
                        // references.
                        foreach (ASubPara sub in nPara)
                        {
                            ASubPara subInstance = null;

                            double min = 0.0;
                            double max = 0.0;
                            double defval = 0.0;
                            int MaxStringLength = sub.MaxStringLength;
                            ShowTypes ShowType = sub.ShowType;
                            if (sub.IsNumerical)
                            {
                                min = sub.Min;
                                max = sub.Max;
                                defval = sub.DefaultAsDouble;
                            }
                            string DefaultString = sub.DefaultAsString;

                            if (sub.IsNumerical)
                            {
                                if (sub.IsList)
                                {
                                    string[] Values = sub.RangeAsList;
                                    string[] Intro = sub.RangeIntroAsList;

                                    if (sub is BSubParaInt8)
                                    {
                                        subInstance = new BSubParaInt8(sub.Id, sub.TextId, sub.ShowType, Convert.ToSByte(min), Convert.ToSByte(max), Convert.ToSByte(defval));
                                        (subInstance as BSubParaInt8).SetValueText(Values); (subInstance as BSubParaInt8).SetIntroText(Intro);
                                    }
                                    else if (sub is BSubParaBool)
                                    {
                                        subInstance = new BSubParaBool(sub.Id, sub.TextId, Convert.ToBoolean(min), Convert.ToBoolean(max), Convert.ToBoolean(defval));
                                    }
                                    else if (sub is BSubParaInt16)
                                    {
                                        subInstance = new BSubParaInt16(sub.Id, sub.TextId, sub.ShowType, Convert.ToInt16(min), Convert.ToInt16(max), Convert.ToInt16(defval));
                                        (subInstance as BSubParaInt16).SetValueText(Values); (subInstance as BSubParaInt16).SetIntroText(Intro);
                                    }
                                    else if (sub is BSubParaInt32)
                                    {
                                        subInstance = new BSubParaInt32(sub.Id, sub.TextId, sub.ShowType, Convert.ToInt32(min), Convert.ToInt32(max), Convert.ToInt32(defval));
                                        (subInstance as BSubParaInt32).SetValueText(Values); (subInstance as BSubParaInt32).SetIntroText(Intro);
                                    }
                                    else if (sub is BSubParaInt64)
                                    {
                                        subInstance = new BSubParaInt64(sub.Id, sub.TextId, sub.ShowType, Convert.ToInt64(min), Convert.ToInt64(max), Convert.ToInt64(defval));
                                        (subInstance as BSubParaInt64).SetValueText(Values); (subInstance as BSubParaInt64).SetIntroText(Intro);
                                    }
                                    else if (sub is BSubParaUInt8)
                                    {
                                        subInstance = new BSubParaUInt8(sub.Id, sub.TextId, sub.ShowType, Convert.ToByte(min), Convert.ToByte(max), Convert.ToByte(defval));
                                        (subInstance as BSubParaUInt8).SetValueText(Values); (subInstance as BSubParaUInt8).SetIntroText(Intro);
                                    }
                                    else if (sub is BSubParaUInt16)
                                    {
                                        subInstance = new BSubParaUInt16(sub.Id, sub.TextId, sub.ShowType, Convert.ToUInt16(min), Convert.ToUInt16(max), Convert.ToUInt16(defval));
                                        (subInstance as BSubParaUInt16).SetValueText(Values); (subInstance as BSubParaUInt16).SetIntroText(Intro);
                                    }
                                    else if (sub is BSubParaUInt32)
                                    {
                                        subInstance = new BSubParaUInt32(sub.Id, sub.TextId, sub.ShowType, Convert.ToUInt32(min), Convert.ToUInt32(max), Convert.ToUInt32(defval));
                                        (subInstance as BSubParaUInt32).SetValueText(Values); (subInstance as BSubParaUInt32).SetIntroText(Intro);
                                    }
                                    else if (sub is BSubParaUInt64)
                                    {
                                        subInstance = new BSubParaUInt64(sub.Id, sub.TextId, sub.ShowType, Convert.ToUInt64(min), Convert.ToUInt64(max), Convert.ToUInt64(defval));
                                        (subInstance as BSubParaUInt64).SetValueText(Values); (subInstance as BSubParaUInt64).SetIntroText(Intro);
                                    }
                                    else
                                        throw new xLineException(Errors.UnknownDataType, sub, sub.TypeOf);
                                }
                                else if (sub is BSubParaInt8)
                                    subInstance = new BSubParaInt8(sub.Id, sub.TextId, ShowType, sub.BaseUnit, Convert.ToSByte(min), Convert.ToSByte(max), Convert.ToSByte(defval));
                                else if (sub is BSubParaInt16)
                                    subInstance = new BSubParaInt16(sub.Id, sub.TextId, ShowType, sub.BaseUnit, Convert.ToInt16(min), Convert.ToInt16(max), Convert.ToInt16(defval));
                                else if (sub is BSubParaInt32)
                                    subInstance = new BSubParaInt32(sub.Id, sub.TextId, ShowType, sub.BaseUnit, Convert.ToInt32(min), Convert.ToInt32(max), Convert.ToInt32(defval));
                                else if (sub is BSubParaUInt8)
                                    subInstance = new BSubParaUInt8(sub.Id, sub.TextId, ShowType, sub.BaseUnit, Convert.ToByte(min), Convert.ToByte(max), Convert.ToByte(defval));
                                else if (sub is BSubParaUInt16)
                                    subInstance = new BSubParaUInt16(sub.Id, sub.TextId, ShowType, sub.BaseUnit, Convert.ToUInt16(min), Convert.ToUInt16(max), Convert.ToUInt16(defval));
                                else if (sub is BSubParaUInt32)
                                    subInstance = new BSubParaUInt32(sub.Id, sub.TextId, ShowType, sub.BaseUnit, Convert.ToUInt32(min), Convert.ToUInt32(max), Convert.ToUInt32(defval));
                                else if (sub is BSubParaFloat)
                                    subInstance = new BSubParaFloat(sub.Id, sub.TextId, sub.BaseUnit, min, max, defval);
                                else if (sub is BSubParaInt64)
                                    subInstance = new BSubParaInt64(sub.Id, sub.TextId, ShowType, sub.BaseUnit, Convert.ToInt64(min), Convert.ToInt64(max), Convert.ToInt64(defval));
                                else if (sub is BSubParaUInt64)
                                    subInstance = new BSubParaUInt64(sub.Id, sub.TextId, ShowType, sub.BaseUnit, Convert.ToUInt64(min), Convert.ToUInt64(max), Convert.ToUInt64(defval));
                                else
                                    throw new xLineException(Errors.UnknownDataType, sub, sub.TypeOf);
                            }
                            else
                                subInstance = new BSubParaString(sub.Id, sub.TextId, MaxStringLength, DefaultString);

                            subInstance.Introduction = sub.Introduction;
                            newParaObject.Add(subInstance);
                        }

                        // optimize stream: reorganize stream, remove duplicates
                        try
                        {
                            // Here a failing arrangement only logs a warning, and the fallback
                            // parameter stays in the tree.
                            newParaObject.CheckStreamArrangement();
                        }
                        catch (Exception e)
                        {
                            BService.Instance.MessageCollection.AddWarning(e);
                        }
                    }
                }

                #region DescriptionView attachments

                // The NativeList (with groups and paras) is created by read of the device description.
                // The DescriptionView not only duplicate them, but also set the group and paras of
                // DescriptionView to a fixed position. This is done here:

                NativeList.ChangeChildToFixedPosition(NativeList.ChildCount - 1, OthersGroup);
                // With Others pinned to the last position, each view group found by path is pinned
                // at its row Position inside its parent and gets its introduction and dialog Guid.
                // Errors while pinning a group are only logged, but an error while pinning a
                // parameter reaches the method's catch.
                foreach (TB_ParameterView.TB_GroupRow groupRow in view.TB_Device[0].GetTB_GroupRows())
                {
                    string PathToParent = groupRow.ParentGroup;
                    if (PathToParent.Length != 0)
                        PathToParent += view.TB_Header[0].PathSeparator;
                    ADmObject target = SearchGroupNode(
                        NativeList,
                        PathToParent + groupRow.Name,
                        view.TB_Header[0].PathSeparator);
                    if (target != null && target is xLineParaGroup)
                    {
                        if (target.Parent != null)
                            try
                            {
                                (target.Parent as ADmObject).ChangeChildToFixedPosition(groupRow.Position, target);	// internal group
                            }
                            catch (Exception e)
                            {
                                BService.Instance.MessageCollection.AddLog(e);
                            }
                        (target as xLineParaGroup).Introduction = groupRow.Introduction;
                        (target as xLineParaGroup).DialogGuid = groupRow.DialogGuid;

                        foreach (TB_ParameterView.TB_ParameterRow parameterRow in groupRow.GetTB_ParameterRows())
                        {
                            foreach (IDmObject child in target.Childs)
                            {
                                // Only the first child with a matching id is pinned, so further
                                // view parameters with the same id keep their places.
                                if (child is IPara && child.Id == parameterRow.Id)
                                {
                                    target.ChangeChildToFixedPosition(parameterRow.Position, child);
                                    break;
                                }
                            }
                        }
                    }
                }
                #endregion

            }
            catch (Exception e)
            {
                // A failure ends this view with a warning. Groups and parameters added so far stay
                // in the tree, and the native list at index 0 gets access level 0.
                BService.Instance.MessageCollection.AddWarning(e);
                // remove group + edit protection
                (device[(uint)0] as ADmObject).AccessLevel = 0;
                
            }
        }
        #endregion
    }
}
