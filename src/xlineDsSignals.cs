/*
 * Builds the catalogue of signals a digital scope can record and exposes it both as an array and
 * as a grouping tree. Scope signals come from seven row-indexed table parameters on device element
 * 0: id, name, type, description, unit, group and subgroup. Parameter signals come from every
 * subparameter whose parent parameter is process suitable. The constructor fixes how many scope
 * rows are in use. DetermineSignals then refreshes the tables, sizes the arrays and fills the
 * scope signals first, and MakeParameterSignalTree continues from the shared index for the rest.
 * Array, SignalGroupTree and IdToSignal read whatever the last DetermineSignals call built, and
 * the three scope events report that call's start, percentage progress and end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Vendor.DriveServiceTool.Interfaces;
using Vendor.DriveServiceTool.Abstracts;

namespace Vendor.DriveServiceTool.xline
{
  [Serializable]
  public class xlineDsSignals : ADsSignals
  {
    #region Members
    /**
    *
    * \ingroup ADsSignals ADsSignals
    * @{
    */
    private IPara ValId;
    private IPara ValName;
    private IPara ValType;
    private IPara ValDescription;
    private IPara ValUnit;
    private IPara ValGroup;
    private IPara ValSubGroup;

    /// <summary>
    /// Number of scope table rows in use, set once in the constructor; DetermineSignals never
    /// recounts it and never reads rows past it.
    /// </summary>
    private int signalCount = 0;

    private IParaDevice device;

    private StartScope startScope;
    private ProgressScope progressScope;
    private EndScope endScope;

    /// <summary>
    /// Filled by DetermineSignals, with scope signals at 0..index-1 and parameter signals from
    /// index on; isignals holds the same references typed as ISignal for the Array property.
    /// </summary>
    private ADsSignal[] signals;
    private ISignal[] isignals;
    private AObjectTreeNode signalTree;
    /// <summary>
    /// Next free slot in signals. It is shared between the scope loop and the recursive
    /// MakeParameterSignalTree, which advances it once per parameter signal.
    /// </summary>
    private uint index;

    /**
     * @}
     */
    #endregion
    #region CTOR
    /**
    * \brief   CTOR
    */
    public xlineDsSignals(IParaDevice Device)
      : base("Signals")
    {
      this.device = Device;
      this.ValId = this.device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.ValID);
      this.ValName = this.device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.ValName);
      this.ValType = this.device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.ValType);
      this.ValDescription = this.device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.ValDescription);
      this.ValUnit = this.device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.ValUnit);
      this.ValGroup = this.device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.ValGroup);
      this.ValSubGroup = this.device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.ValSubGroup);

      // Names are refreshed first so the empty-name scan below sees the device's current table.
      this.ValName.Update();
      // Defaults to every row. The loop narrows it to the Id of the first row whose name is empty;
      // for example, rows 0 to 7 named and row 8 empty with Id 8 gives 8. With no empty row, the
      // full child count stays.
      this.signalCount = this.ValName.ChildCount;
      foreach (ISubPara subpara in this.ValName)
      {
        if (subpara.AsString == "")
        {
          this.signalCount = Convert.ToInt32(subpara.Id);

          break;
        }
      }
    }
    #endregion
    #region Interface
#region Events

    public override event StartScope StartScopeIdent
    {
      // Synchronized locks on this instance, so subscribers adding or removing handlers at the
      // same time cannot lose each other's changes in Combine or Remove; the same holds for all
      // three events.
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      add
      {
        this.startScope = (StartScope)Delegate.Combine(this.startScope, value);
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      remove
      {
        this.startScope = (StartScope)Delegate.Remove(this.startScope, value);
      }
    }
    /**
     * \ingroup Trace Trace
     * @{
     */
    /**
     * \brief   2016-01-19 [AddEvent]
     */
    public override event ProgressScope ProgressScopeIdent
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      add
      {
        this.progressScope = (ProgressScope)Delegate.Combine(this.progressScope, value);
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      remove
      {
        this.progressScope = (ProgressScope)Delegate.Remove(this.progressScope, value);
      }
    }
    /**
     * \brief   2016-01-19 [AddEvent]
     */
    public override event EndScope EndScopeIdent
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      add
      {
        this.endScope = (EndScope)Delegate.Combine(this.endScope, value);
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      remove
      {
        this.endScope = (EndScope)Delegate.Remove(this.endScope, value);
      }
    }

    /**
     * @}
     */
    /**
     * \ingroup ADsTime ADsTime
     * @{
     */
    /**
    * \brief    2017-01-10 [BugID=85284]
    */
    public override void CheckEvents()
    {
      // Each event that still has a subscriber produces one warning before the base checks run.
      if (this.startScope != null)
      {
        BService.Instance.MessageCollection.AddWarning("Event StartScopeIdent active", this);
      }
      if (this.progressScope != null)
      {
        BService.Instance.MessageCollection.AddWarning("Event ProgressScopeIdent active", this);
      }
      if (this.endScope != null)
      {
        BService.Instance.MessageCollection.AddWarning("Event EndScopeIdent active", this);
      }

      base.CheckEvents();
    }

    /**
     * \brief    2016-09-29 [CR02652]
     */
    public override bool CanChangeSignalType
    {
      get
      {
        return false;
      }
    }

    #endregion
    #region from IDsSignals

    /**
    * \brief    2015-01-20 [CheckForEvents]
    */
    public override void DetermineSignals()
    {
      // Each table is refreshed from the device in turn, with progress reported in steps of ten up
      // to 70 after the last one; the range from 70 to 100 is used by the scope-signal loop.
      if (this.startScope != null)
      {
        this.startScope(this);
      }

      this.ValId.Update();

      if (this.progressScope != null)
      {
        this.progressScope(10, this);
      }

      this.ValName.Update();

      if (this.progressScope != null)
      {
        this.progressScope(20, this);
      }

      this.ValType.Update();

      if (this.progressScope != null)
      {
        this.progressScope(30, this);
      }

      this.ValDescription.Update();

      if (this.progressScope != null)
      {
        this.progressScope(40, this);
      }

      this.ValUnit.Update();

      if (this.progressScope != null)
      {
        this.progressScope(50, this);
      }

      this.ValGroup.Update();

      if (this.progressScope != null)
      {
        this.progressScope(60, this);
      }

      this.ValSubGroup.Update();

      if (this.progressScope != null)
      {
        this.progressScope(70, this);
      }

      ArrayList subparaList = new ArrayList();
      //
      // Get count for processable subparameter
      //
      this.device.Search(typeof(ISubPara), subparaList);

      // Counts only subparameters whose parent parameter is process suitable, the same test
      // MakeParameterSignalTree uses to decide which subparameters become signals.
      int suitableCount = 0;

      foreach (ISubPara subpara in subparaList)
      {
        if ((subpara.Parent as IPara).IsProcessSuitable)
        {
          suitableCount++;
        }
      }

      // One slot per scope row plus one per suitable subparameter; for example, 12 scope rows and
      // 30 suitable subparameters give 42 slots.
      this.signals = new ADsSignal[this.signalCount + suitableCount];
      this.isignals = new ISignal[this.signalCount + suitableCount];
      // Tree layout: a root "Signals" node with one branch for scope signals, grouped by group and
      // subgroup text, and one for parameter signals, mirroring the parameter hierarchy.
      this.signalTree = new AObjectTreeNode("Signals");

      {
        AObjectTreeNode scopeBranch;
        this.signalTree.Add(scopeBranch = new AObjectTreeNode("Digital scope signals"));
        {
          AObjectTreeNode processBranch;
          this.signalTree.Add(processBranch = new AObjectTreeNode("Parameter signals"));
          {
            uint i;
            // The loop runs over every row of the Id parameter, but the empty-name check ends it
            // at the first free slot, and it stops at signalCount, the scope rows the arrays hold.
            for (i = 0; i < (uint)this.ValId.ChildCount && i < this.signalCount; i++)
            {
              if (this.progressScope != null)
              {
                // Progress runs from 70 toward 100 across the scope signals; with signalCount 40
                // and i 20 it reports 70 + 20*30/40 = 85. With a signalCount of zero the loop does
                // not run, so there is no division by zero.
                this.progressScope(Convert.ToInt32(Convert.ToDouble(i) * 30.0 / (this.signalCount) + 70), this);
              }

              if (this.ValName[i].AsString.Length == 0)
              {
                break;
              }

              AObjectTreeNode group = null;
              // Check if the group for this signal already generated.
              foreach (IObjectTreeNode gr in scopeBranch.Nodes)
              {
                AObjectTreeNode groupNode = (AObjectTreeNode)gr;

                if (groupNode.Text == this.ValGroup[i].AsString)
                {
                  group = groupNode;

                  break;
                }
              }

              AObjectTreeNode subgroup = null;
              // If group not found, generate a new group.
              if (group == null)
              {
                // A new group is created together with the row's subgroup, so the subgroup check
                // below adds nodes only to groups that already existed.
                group = new AObjectTreeNode(this.ValGroup[i].AsString);
                subgroup = new AObjectTreeNode(this.ValSubGroup[i].AsString);
                group.Add(subgroup);
                scopeBranch.Add(group);
              }
              else
              {
                // There is no break here: if two subgroups share the same text, the last one found
                // is used.
                foreach (IObjectTreeNode sg in group.Nodes)
                {
                  AObjectTreeNode subgroupNode = (AObjectTreeNode)sg;

                  if (subgroupNode.Text == this.ValSubGroup[i].AsString)
                  {
                    subgroup = subgroupNode;
                  }
                }
              }

              if (subgroup == null)
              {
                group.Add(subgroup = new AObjectTreeNode(this.ValSubGroup[i].AsString));
              }

              this.signals[i] = new ADsSignal(this.device);
              this.signals[i].groupBranch = subgroup;
              this.signals[i].description = this.ValDescription[i].AsString;
              // Ids and type codes arrive as doubles; Convert.ToInt32 and Convert.ToUInt32 round
              // to the nearest whole number with halves to even, so 2.5 becomes 2. Enum.ToObject
              // accepts any number, so a type code with no named member is kept as its raw value.
              this.signals[i].id = Convert.ToInt32(this.ValId[i].AsDouble);
              this.signals[i].name = this.ValName[i].AsString;
              this.signals[i].valueType = (DsSignalValueTypes)Enum.ToObject(typeof(DsSignalValueTypes), Convert.ToUInt32(this.ValType[i].AsDouble));
              this.signals[i].unit = this.ValUnit[i].AsString;
              this.signals[i].type = DsSignalTypes.Scope;
            }

            // Parameter signals are written starting at this index, directly after the last scope
            // signal stored.
            this.index = i;

            this.MakeParameterSignalTree(processBranch, this.device);

            // EndScope is raised once the tree is complete, before the ISignal copy below is made.
            if (this.endScope != null)
            {
              this.endScope(this);
            }

            // Copies references only, so each entry in Array is the same object as in signals.
            this.isignals = new ISignal[this.signals.Length];

          {
              for (int j = 0; j < this.signals.Length; j++)
              {
                this.isignals[j] = this.signals[j];
              }
          }
          }
        }
      }
    }

    private void MakeParameterSignalTree(AObjectTreeNode node, IDmObject obj)
    {
      // Recursive walk of the device object hierarchy; node is the tree node to which the signals
      // and subnodes found at this level attach.
      foreach (IDmObject child in obj)
      {
        if (child is ISubPara)
        {
        //
        // Subparameter
        //
          if ((child.Parent as IPara).IsProcessSuitable)
        {
          // Each suitable subparameter takes the next slot. Its id is the parent parameter's Id
          // and its subId is its own Id; IdToSignal matches on this pair together with the
          // Parameter type.
          this.signals[this.index] = new ADsSignal(child as ISubPara);
        this.signals[this.index].groupBranch = node;
          this.signals[this.index].description = child.Introduction;
          this.signals[this.index].subId = Convert.ToInt32(child.Id);
          this.signals[this.index].id = Convert.ToInt32(child.Parent.Id);
          this.signals[this.index].name = child.ToString();
          // Native types map to value types as follows: byte, bool and string become UInt8, double
          // becomes Float32, and the other integer types become their same-width counterpart. This
          // method sets no valueType for any other native type.
          if ((child as ISubPara).NativeDataType == typeof(byte))
          {
              this.signals[this.index].valueType = DsSignalValueTypes.UInt8;
          }
          else if ((child as ISubPara).NativeDataType == typeof(bool))
          {
              this.signals[this.index].valueType = DsSignalValueTypes.UInt8;
          }
          else if ((child as ISubPara).NativeDataType == typeof(ushort))
          {
              this.signals[this.index].valueType = DsSignalValueTypes.UInt16;
          }
          else if ((child as ISubPara).NativeDataType == typeof(uint))
          {
              this.signals[this.index].valueType = DsSignalValueTypes.UInt32;
          }
          else if ((child as ISubPara).NativeDataType == typeof(sbyte))
          {
              this.signals[this.index].valueType = DsSignalValueTypes.Int8;
          }
          else if ((child as ISubPara).NativeDataType == typeof(short))
          {
              this.signals[this.index].valueType = DsSignalValueTypes.Int16;
          }
          else if ((child as ISubPara).NativeDataType == typeof(int))
          {
              this.signals[this.index].valueType = DsSignalValueTypes.Int32;
          }
          else if ((child as ISubPara).NativeDataType == typeof(double))
          {
              this.signals[this.index].valueType = DsSignalValueTypes.Float32;
          }
          else if ((child as ISubPara).NativeDataType == typeof(string))
          {
              this.signals[this.index].valueType = DsSignalValueTypes.UInt8;
          }
          this.signals[this.index].unit = (child as ISubPara).Unit;
          this.signals[this.index].type = DsSignalTypes.Parameter;

          this.index++;
        }
        }
        else if (child is IPara || child is IParaGroup)
        {
          //
          // Parameter or group
          //
          bool addNode = true;

          // A parameter that is not process suitable is skipped along with everything below it.
          // Groups are always added as nodes, even when nothing under them becomes a signal.
          if (child is IPara && !(child as IPara).IsProcessSuitable)
          {
            addNode = false;
          }

          if (addNode == true)
          {
            AObjectTreeNode subNode = new AObjectTreeNode(child.ToString());
            node.Add(subNode);

            this.MakeParameterSignalTree(subNode, child);
          }
        }
        else
        {
          // Other objects add no node of their own, so their children attach to the current node.
          this.MakeParameterSignalTree(node, child);
        }
      }
    }

    public override ISignal[] Array
    {
      get
      {
        // Null until DetermineSignals has run.
        return this.isignals;
      }
    }

    public override IObjectTreeNode SignalGroupTree
    {
      get
      {
        return this.signalTree;
      }
    }

    public override ISignal IdToSignal(int Id, int SubId, DsSignalTypes SignalType)
    {
      // Linear search that returns the first signal whose type, id and subId all match, or null if
      // none does.
      foreach (ISignal item in this.Array)
      {
        if ((item.Type == SignalType) && (item.Id == Id) && (item.SubId == SubId))
        {
          return item;
        }
      }
      return null;
    }

    public override void Update()
    {
      // Refreshes the seven tables only; the signal array and tree are rebuilt only by
      // DetermineSignals.
      this.ValId.Update();
      this.ValName.Update();
      this.ValType.Update();
      this.ValDescription.Update();
      this.ValUnit.Update();
      this.ValGroup.Update();
      this.ValSubGroup.Update();

      base.Update();
    }

    /**
     * @}
     */
    #endregion
    #region from ADsSignals
    protected override string TypeOfId
    {
      get
      {
        return "Digital scope signals";
      }
    }
    #endregion
    #endregion
  }
}
