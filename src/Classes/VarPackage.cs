/*
 * Pairs a comma- or semicolon-separated name list with an array of values;
 * ObjectReferenceCollection.AddPackage matches names to values by position and flags each
 * reference ToDispose when the package type is ToDispose.
 */
using System;

namespace PRINODOR.ExceptionManagement.Classes {
	/// <summary>
	/// VarPackage holds a group of named variables
	/// </summary>
	public class VarPackage {
		string _names;
		object[] _variables;
		VarPackageType _packageType;

		internal VarPackage(string names, object[] variables, VarPackageType packageType) {
			_names = names;
			_variables = variables;
			_packageType = packageType;
		}

		public string Names {
			get {
				return _names;
			}
			set {
				_names = value;
			}
		}

		public object[] GetVariables() {
			// Returns the stored array itself, so changes to it show in the package.
			return _variables;
		}

		public VarPackageType PackageType {
			get {
				return _packageType;
			}
		}

		public int VariableCount {
			get {
				// A package built with a null array reports zero variables, so GetNames asks for
				// no names.
				if (_variables == null) return 0;
				return _variables.Length;
			}
		}

		public object GetVariable(int index) {
			return _variables[index];
		}

		public string[] GetNames() {
			return ExceptionUtility.SplitList(Names, VariableCount);
		}

	}

	#region Enums

	/// <summary>
	/// Values are bit flags combined with |; ObjectReference.SetFlag clears one by subtraction only
	/// after checking it is set.
	/// </summary>
	[Flags]
	public enum ObjectFlags
	{
		None = 0,
		IsNull = 1,
		IsPrimitive = 2,		// int, string, double, etc...
		ToDispose = 4,
		DoneProcessing = 8,
		IsLoopVariable = 16,
		Group = 32
	}

	public enum VarPackageType
	{
		Locals,
		Parameters,
		Globals,
		Properties,
		AdditionalInfo,
		ToDispose
	}

	#endregion
}
