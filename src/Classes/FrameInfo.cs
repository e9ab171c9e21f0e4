/*
 * Holds a snapshot of one stack frame taken while an exception is handled: the exception, its
 * stack trace lines, the method, the implementing object, and collections of named values. The
 * constructor sorts each VarPackage by type. Locals, parameters and properties go into this
 * frame's collections, and globals go into the owning ExceptionInfo's shared Globals. A second
 * pass then flags disposable ToDispose values. Every ObjectInfo built here gets FrameId as its
 * path. FrameInfoCollection is a typed, view-oriented list of frames.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Reflection;
using System.Security.Permissions;
using System.Globalization;

namespace PRINODOR.ExceptionManagement.Classes 
{
	[Serializable]
	public class FrameInfo
	{
		#region Constructor

		/// <summary>
		/// Fields are assigned before any ObjectInfo is built, because FrameId reads _index. The
		/// collections must exist before packages are copied. CopyPackages must run before
		/// ProcessToDisposePackages so that ToDispose values can be matched against locals that
		/// were already copied.
		/// </summary>
		internal FrameInfo(ExceptionInfo exceptionInfo, int index, Exception exception,
			StringCollection stackTrace, object implementer, MethodBase method,
			VarPackage[] packages)
		{
			_exceptionInfo = exceptionInfo;
			_index         = index;
			_exception     = exception;
			_stackTrace    = stackTrace;
			_method        = method;

			// The implementer is wrapped like any other value, so a null implementer gets the
			// IsNull flag, and Implementer returns the wrapped Value.
			_implementerInfo = new ObjectInfo("Implementer", FrameId, implementer, ObjectFlags.None);
			_locals     = new ObjectInfoCollection();
			_parameters = new ObjectInfoCollection();
			_properties = new ObjectInfoCollection();

			if(packages != null && packages.Length > 0)
			{
				CopyPackages(packages);
				ProcessToDisposePackages(packages);
			}
		}

		#endregion

		#region FrameId

		/// <summary>
		/// Used as the path of every value captured for this frame; for example, index 3 gives
		/// "Frame3".
		/// </summary>
		public string FrameId { get { return "Frame" + _index.ToString(); } }

		#endregion

		#region ExceptionInfo

		internal ExceptionInfo ExceptionInfo {get {return _exceptionInfo;}}
		ExceptionInfo _exceptionInfo;

		#endregion

		#region Exception

		public Exception Exception {get {return _exception;}}
		Exception _exception;

		#endregion

		#region Index

		public int Index {get {return _index;}}
		int _index;

		#endregion

		#region Method property

		public MethodBase Method {get {return _method;}}
		MethodBase _method;

		#endregion

		#region StackTrace

		public StringCollection StackTrace {get {return _stackTrace;}}
		StringCollection _stackTrace;

		#endregion

		#region Implementer properties

		public object Implementer {get {return _implementerInfo.Value;}}

		public ObjectInfo ImplementerInfo {get {return _implementerInfo;}}
		private ObjectInfo _implementerInfo;

		#endregion

		#region Locals

		public ObjectInfoCollection Locals {get {return _locals;}}
		ObjectInfoCollection _locals;

		#endregion

		#region Parameters

		public ObjectInfoCollection Parameters {get {return _parameters;}}
		ObjectInfoCollection _parameters = new ObjectInfoCollection();

		#endregion

		#region Properties

		public ObjectInfoCollection Properties {get {return _properties;}}
		ObjectInfoCollection _properties;

		#endregion

		#region CopyPackages

		/// <summary>
		/// Null packages are skipped, and any type other than the four listed goes on to the next
		/// package. Globals are added to ExceptionInfo.Globals, which is shared by the whole
		/// exception, but each global still carries this frame's FrameId as its path.
		/// </summary>
		private void CopyPackages(VarPackage[] packages)
		{
			foreach(VarPackage package in packages)
			{
				ObjectInfoCollection infos = null;
				if(package == null)
					continue;
				switch(package.PackageType)
				{
					case VarPackageType.Locals:     infos = Locals; break;
					case VarPackageType.Parameters: infos = Parameters; break;
					case VarPackageType.Properties: infos = Properties; break;
					case VarPackageType.Globals:    infos = ExceptionInfo.Globals; break;
					// Other package types, such as ToDispose, are handled
					// separately.
					default: continue;
				}
				object[] vars = package.GetVariables();

				// Get Names array.
				string[] names;
				// A Parameters package without names takes them from the method's reflected
				// parameters. Any other package splits its Names on commas without trimming, so
				// "a, b" yields "a" and " b".
				if(package.PackageType == VarPackageType.Parameters &&
					(package.Names == null || package.Names.Length == 0))
					names = GetParameterNames();
				else
					names = package.Names == null ? null : package.Names.Split(',');

				for(int v=0; v<vars.Length; v++)
				{
					string name;
					// Values beyond the supplied names are named by position; for example, three
					// values with names "x,y" become x, y and Var2.
					if(names != null && v < names.Length)
						name = names[v];
					else
						name = "Var" + v.ToString(CultureInfo.InvariantCulture);
					infos.Add(new ObjectInfo(name, FrameId, vars[v], ObjectFlags.None));
				}
			}
		}

		#endregion

		#region Process ToDispose Packages

		/// <summary>
		/// Null values, primitives and objects that are not IDisposable are ignored. A value
		/// already captured as a local (matched by reference) gets the ToDispose flag. Otherwise it
		/// is added as a new local named after its type, so a FileStream becomes
		/// "FileStream_variable".
		/// </summary>
		private void ProcessToDisposePackages(VarPackage[] packages)
		{
			foreach(VarPackage package in packages)
			{
				if(package == null || package.PackageType != VarPackageType.ToDispose)
					continue;

				object[] vars = package.GetVariables();
				foreach(object value in vars)
				{
					if(value == null)
						continue;
					if(value.GetType().IsPrimitive)
						continue;
					if(!(value is IDisposable))
						continue;

					ObjectInfo info = Locals.FindByValue(value);
					if(info != null)
					{
						info.SetFlag(ObjectFlags.ToDispose);
					}
					else
						Locals.Add(new ObjectInfo(value.GetType().Name + "_variable", FrameId, value, ObjectFlags.ToDispose));
				}
			}
		}

		#endregion

		#region GetParameterNames

		/// <summary>
		/// Returns null rather than an empty array when the method has no parameters, so
		/// CopyPackages falls back to the "Var" names.
		/// </summary>
		private string[] GetParameterNames()
		{
			ParameterInfo[] parameters = _method.GetParameters();
			if(parameters == null || parameters.Length == 0)
				return null;
			
			string[] names = new string[parameters.Length];
			for(int i=0; i<parameters.Length; i++)
				names[i] = parameters[i].Name;

			return names;
		}

		#endregion
	}

	#region FrameInfoCollection

	/// <summary>
	/// Typed wrapper over CollectionBase's List; the indexer casts each stored item back to
	/// FrameInfo.
	/// </summary>
	[Serializable]
	public class FrameInfoCollection : CollectionBase
	{
		#region Constructor

		internal FrameInfoCollection()
		{
			// not exposed via API because you can't change the frame info or the frame
			// collection. User can only view info.
		}

		#endregion

		#region Indexer

		public FrameInfo this [ int index ]  
		{
			get {return (FrameInfo)List[index];}
		}
		#endregion

		#region Add

		public int Add(FrameInfo info) { return List.Add(info); }
		#endregion

		#region Remove

		public void Remove(FrameInfo info) { List.Remove(info); }
		#endregion

		#region Insert

		public void Insert(int index, FrameInfo info) { List.Insert(index, info); }
		#endregion

		#region IndexOf

		public int IndexOf(FrameInfo info) { return List.IndexOf(info); }
		#endregion

		#region Contains

		public bool Contains(FrameInfo info) { return List.Contains(info); }		
		#endregion

		#region CopyTo

		public void CopyTo(FrameInfo[] infoArray, int arrayIndex) { List.CopyTo(infoArray, arrayIndex); }		
		#endregion
	}

	#endregion
}
