// Stand-in for the drive service tool (the host program that loads the xLine module):
// the object tree every host object lives in, and the communication channel and manager bases.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Vendor.DriveServiceTool.Interfaces;

namespace Vendor.DriveServiceTool.Abstracts
{
	/// <summary>
	/// Node of the host's object tree: ordered children, paths of TextIds, online state.
	/// </summary>
	[Serializable]
	public class ADmObject : IDmObject, ICultureDictionaryClient
	{
		public static string PathSeperator = "\\";

		protected uint id;
		protected string textId = "";
		protected string introduction = "";
		protected string translatedTextId;
		protected string translatedIntroduction;
		private bool online = true;
		private ADmObject parent;
		private List<IDmObject> children = new List<IDmObject>();

		public ADmObject() { }
		public ADmObject(string textId) { this.textId = textId; }
		public ADmObject(string textId, uint level) : this(textId) { AccessLevel = level; }
		public ADmObject(uint id, string textId) : this(textId) { this.id = id; }
		public ADmObject(uint id, string textId, uint level) : this(id, textId) { AccessLevel = level; }

		public virtual uint Id { get { return id; } }
		public virtual string TextId { get { return textId; } }
		public virtual string Introduction
		{
			get { return translatedIntroduction != null ? translatedIntroduction : introduction; }
			set { introduction = value; }
		}
		public uint AccessLevel { get; set; }
		public Guid Guid { get; set; }
		public string DialogGuid { get; set; }
		public virtual string Name { get { return GetType().Name; } }
		public virtual Image Icon { get; set; }
		public bool ParentOnlineDepended { get { return parentOnlineDepended; } set { parentOnlineDepended = value; } }
		private bool parentOnlineDepended = true;

		/// <summary>The own flag and, while ParentOnlineDepended, the parent's state.</summary>
		public virtual bool Online
		{
			get { return online && (!ParentOnlineDepended || parent == null || parent.Online); }
			set { online = value; }
		}

		public IDmObject Parent { get { return parent; } }
		// The module's scan workers add and look up channels from several threads: every use of
		// the children list holds its lock, and enumerations go over a copy.
		public int ChildCount { get { lock (children) return children.Count; } }
		public IDmObject[] Childs { get { lock (children) return children.ToArray(); } }
		public IDmObject ChildAt(int index) { lock (children) return children[index]; }

		public virtual void Add(IDmObject child)
		{
			ADmObject obj = (ADmObject)child;
			if (obj.parent != null)
				lock (obj.parent.children)
					obj.parent.children.Remove(obj);
			obj.parent = this;
			lock (children)
				children.Add(obj);
		}

		public void Remove(IDmObject child)
		{
			lock (children)
				if (children.Remove(child))
					((ADmObject)child).parent = null;
		}

		public void Remove(uint childId)
		{
			IDmObject child = Child(childId);
			if (child != null)
				Remove(child);
		}

		/// <summary>Removes this object from its parent.</summary>
		public void Remove()
		{
			if (parent != null)
				parent.Remove(this);
		}

		public void Clear()
		{
			foreach (IDmObject child in Childs)
				Remove(child);
		}

		/// <summary>The child with this id, or null.</summary>
		public IDmObject Child(uint childId)
		{
			foreach (IDmObject child in Childs)
				if (child.Id == childId)
					return child;
			return null;
		}

		/// <summary>The child with this TextId, or null.</summary>
		public IDmObject this[string childTextId]
		{
			get
			{
				foreach (IDmObject child in Childs)
					if (child.TextId == childTextId)
						return child;
				return null;
			}
		}

		public void ChangeChildToFixedPosition(int position, IDmObject child)
		{
			lock (children)
			{
				if (!children.Remove(child))
					throw new ArgumentException("Not a child: " + child.TextId);
				children.Insert(Math.Max(0, Math.Min(position, children.Count)), child);
			}
		}

		/// <summary>Adds every descendant of the given type to the list, depth first.</summary>
		public void Search(Type type, ArrayList list)
		{
			foreach (ADmObject child in Childs)
			{
				if (type.IsInstanceOfType(child))
					list.Add(child);
				child.Search(type, list);
			}
		}

		public IDmObject SearchFirst(Type type)
		{
			ArrayList list = new ArrayList();
			Search(type, list);
			return list.Count > 0 ? (IDmObject)list[0] : null;
		}

		/// <summary>The nearest ancestor of the given type, or null.</summary>
		public IDmObject SearchBackward(Type type)
		{
			for (ADmObject obj = parent; obj != null; obj = obj.parent)
				if (type.IsInstanceOfType(obj))
					return obj;
			return null;
		}

		public static IDmObject SearchBackward(Type type, IDmObject start)
		{
			return start.SearchBackward(type);
		}

		public bool IsChildOf(IDmObject ancestor)
		{
			for (ADmObject obj = parent; obj != null; obj = obj.parent)
				if (obj == ancestor)
					return true;
			return false;
		}

		/// <summary>TextIds from the root down to this object, joined by PathSeperator.</summary>
		public string RootPath
		{
			get { return parent == null ? textId : parent.RootPath + PathSeperator + textId; }
		}

		/// <summary>The path below the nearest ancestor of the given type.</summary>
		public string PartialRootPath(Type type)
		{
			if (parent == null || type.IsInstanceOfType(parent))
				return textId;
			return parent.PartialRootPath(type) + PathSeperator + textId;
		}

		public virtual void Update() { }
		public virtual void CheckEvents() { }

		public virtual void Translate(ICultureDictionary dictionary)
		{
			translatedIntroduction = dictionary.Translate(introduction);
			translatedTextId = dictionary.Translate(textId);
			foreach (ADmObject child in Childs)
				child.Translate(dictionary);
		}

		public virtual KeyValuePair<string, string>[] GetTranslationKeys()
		{
			return new KeyValuePair<string, string>[] {
				new KeyValuePair<string, string>(textId, Name + " name"),
				new KeyValuePair<string, string>(introduction, Name + " introduction") };
		}

		public IEnumerator GetEnumerator() { return Childs.GetEnumerator(); }

		public override string ToString()
		{
			return translatedTextId != null ? translatedTextId : textId;
		}
	}

	/// <summary>A plain folder of the object tree.</summary>
	[Serializable]
	public class BFolder : ADmObject
	{
		public BFolder(string textId) : base(textId) { }
	}

	/// <summary>
	/// Base of a communication channel: creates the parameter device and moves values between the
	/// drive and the parameter streams.
	/// </summary>
	[Serializable]
	public abstract class ACom : ADmObject, ICom
	{
		[NonSerialized]
		private object monitorLock = new object();
		protected int monTel, monTelError, monTx, monRx, monRxOut, monDataIn, monDataOut;

		public ACom() { }
		public ACom(string textId) : base(textId) { }
		public ACom(string textId, uint level) : base(textId, level) { }
		public ACom(uint id, string textId) : base(id, textId) { }
		public ACom(uint id, string textId, uint level) : base(id, textId, level) { }

		public abstract event StartSequence StartCreate;
		public abstract event ProgressSequence ProgressCreate;
		public abstract event EndSequence EndCreate;
		public abstract event DeviceHandler DeviceChanged;

		public bool ParameterChangesDetectionEnabled { get { return changesDetection; } set { changesDetection = value; } }
		private bool changesDetection = true;

		public abstract IParaDevice CreateParaDevice(bool silent);
		public abstract Stream CreateParaStream(IPara para);
		public abstract int GetStreamPositionOffset(ASubPara sub);
		public abstract object Read(ISubPara subPara);

		/// <summary>Checks that the value fits the sub parameter's native type.</summary>
		public virtual void Write(ISubPara subPara, object newValue)
		{
			Convert.ChangeType(newValue, subPara.NativeDataType);
		}

		public virtual void ResetParameterCache(IParaDevice device) { }
		public virtual string DeviceInfo { get { return TextId; } }

		/// <summary>Called when a device is complete, views included.</summary>
		protected virtual void CreateParaDeviceFinished(IParaDevice device) { }

		/// <summary>One request at a time on a channel: entered before and left after each exchange.</summary>
		protected void MonitorStart()
		{
			if (monitorLock == null)
				monitorLock = new object();
			System.Threading.Monitor.Enter(monitorLock);
		}

		protected void MonitorEnd()
		{
			System.Threading.Monitor.Exit(monitorLock);
		}
	}

	/// <summary>Base of a communication manager that opens channels below itself.</summary>
	[Serializable]
	public abstract class AComManager : ADmObject
	{
		public AComManager(string textId) : base(textId) { }
		public abstract void Open();
		public abstract void Open(uint id);
		public abstract void Open(string textId);
		public abstract void Close();
	}
}
