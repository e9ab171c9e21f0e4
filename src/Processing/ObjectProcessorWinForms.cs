/*
 * Reports the state of Windows Forms forms. AddTypeMembers lists the properties to report per
 * control type. For each form among the new objects, ProcessForm adds the form's fields that are
 * not controls and collects its ErrorProvider fields. It then starts ProcessControl, which walks
 * the named controls recursively, records data-binding sources and adds any error-provider message
 * set on each control. The ErrorProvider table is shared state: it is reset at the start of each
 * form, so ProcessControl sees only the providers of the form being walked. Failures are logged to
 * EmsInternalError.
 */
using System;
using System.Windows.Forms;
using PRINODOR.ExceptionManagement;
using PRINODOR.ExceptionManagement.Processing;
using PRINODOR.ExceptionManagement.Classes;
using System.Reflection;


#pragma warning disable 1591

namespace PRINODOR.ExceptionManagement.Processing
{
	public class ObjectProcessorWinForms : IObjectProcessor
	{
		#region Private fields

		/// <summary>
		/// Includes non-public instance fields, so private control and component fields of a form
		/// are read too.
		/// </summary>
		private const BindingFlags DefaultBindingFlags= BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Public;

		/// <summary>
		/// ErrorProvider fields of the form being processed, keyed by field name with one leading
		/// underscore removed; null until the first provider is found.
		/// </summary>
		System.Collections.Hashtable _errorProviders = null;
		#endregion

		#region Public methods

		public ObjectProcessorWinForms()
		{
		}

		public virtual void BeginProcessing(ExceptionInfo exceptionInfo)
		{
		}

		public virtual void AddTypeMembers(TypeMembersDictionary members)
		{
			members.Add(typeof(System.Windows.Forms.Button), "Text;Enabled");
			members.Add(typeof(System.Windows.Forms.CheckBox), "Text;CheckState");
			members.Add(typeof(System.Windows.Forms.RadioButton), "Text,Checked");
			members.Add(typeof(System.Windows.Forms.ComboBox), "Text;SelectedIndex;SelectedItem;SelectedText;SelectedValue");
			members.Add(typeof(System.Windows.Forms.CheckedListBox), "Text;CheckedItems;SelectedItems;SelectedIndex");
			members.Add(typeof(System.Windows.Forms.ListBox), "Text;SelectedItems;SelectedIndex");
			members.Add(typeof(System.Windows.Forms.ListView), "CheckedItems;SelectedItems");
			members.Add(typeof(System.Windows.Forms.ListViewItem), "Text;Index,Checked,Selected");
			members.Add(typeof(System.Windows.Forms.TreeView), "Nodes.Count;SelectedNode");
			members.Add(typeof(System.Windows.Forms.TreeNode), "Text;FullPath;Index;Checked;IsExpanded");
			members.Add("Value;Minimum;Maximum", typeof(System.Windows.Forms.HScrollBar), typeof(System.Windows.Forms.VScrollBar), typeof(System.Windows.Forms.TrackBar), typeof(System.Windows.Forms.ProgressBar));
			members.Add(typeof(System.Windows.Forms.TabControl), "SelectedTab.Text");
			members.Add("Text", typeof(System.Windows.Forms.TextBox), typeof(System.Windows.Forms.RichTextBox), typeof(System.Windows.Forms.DomainUpDown), typeof(System.Windows.Forms.NumericUpDown), typeof(System.Windows.Forms.DateTimePicker), typeof(System.Windows.Forms.GroupBox), typeof(System.Windows.Forms.TabPage), typeof(System.Windows.Forms.Label));
			members.Add(typeof(System.Windows.Forms.ErrorProvider), "DataSource;DataMember");
		}

		public virtual void InspectObjects(ExceptionInfo exceptionInfo, ObjectInfoCollection newObjects)
		{
			try
			{
				ObjectInfoCollection forms = newObjects.SelectObjects(typeof(System.Windows.Forms.Form));
				foreach(ObjectInfo formInfo in forms)
					ProcessForm(formInfo);
			}
			catch(Exception e)
			{
				EmsInternalError.Add(e);
			}
		}

		public virtual void FinalizeObjects(ExceptionInfo exceptionInfo, ObjectInfoCollection allObjects)
		{
		}

		#endregion

		#region Object processing

		private void ProcessForm(ObjectInfo formInfo)
		{
			try
			{
				// Cleared first, so providers from an earlier form are never checked against this
				// form's controls.
				_errorProviders = null;
				if (formInfo.Value == null)
					return;
				// Entries marked as a copy of another object are skipped, so a form is walked only
				// from its own entry.
				if(formInfo.IsCopyOf != null)
					return;
				System.Windows.Forms.Form form = formInfo.Value as System.Windows.Forms.Form;
				if(form == null)
					return;

				FieldInfo[] fields = form.GetType().GetFields(DefaultBindingFlags);
				foreach(FieldInfo field in fields)
				{
					object value = field.GetValue(form);
					string fieldName = field.Name;
					// One leading underscore is dropped, so field "_okButton" is reported as
					// "okButton".
					if(fieldName.StartsWith("_"))
						fieldName = fieldName.Substring(1);
					// An ErrorProvider is not a Control, so it is stored in the table and also
					// added as a form property below.
					if(value is System.Windows.Forms.ErrorProvider)
						ErrorProviders.Add(fieldName, value);
					if(value is System.Windows.Forms.Control)
						//all controls are further processed separately
						continue;
					// Every field that is not a control is added, including fields whose value is
					// null.
					formInfo.AddProperty(fieldName, value);
				}
				// The form is both the root, which receives binding sources, and the first control
				// to walk.
				ProcessControl(formInfo, formInfo);
			}
			catch(Exception e)
			{
				EmsInternalError.Add(e);
			}
		}

		private void ProcessControl(ObjectInfo formInfo, ObjectInfo controlInfo)
		{
			try
			{
				Control control = controlInfo.Value as Control;
				if(control == null)
					return;
				// Each binding's DataSource is added to the form root once, under a generated
				// name: a DataTable added when the root has 3 properties becomes
				// "Internal:DataTable3". Each bound control then gets its own entry naming the
				// bound property.
				foreach(System.Windows.Forms.Binding binding in control.DataBindings)
				{
					object value = binding.DataSource;
					if(value == null)
						continue;

					//Data bindings are added to the root properties instead of being appended to controlInfo
					if(formInfo.Properties.FindByValue(value) == null)
						formInfo.AddProperty(
							"Internal:" + value.GetType().Name + formInfo.Properties.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
							value);
					controlInfo.AddProperty("[Item bound to '" + binding.PropertyName + "' property]", value);
				}
				// Children are added under their Name; ControlMustBeProcessed has already dropped
				// controls with an empty name.
				foreach(Control child in control.Controls)
				{
					if (!ControlMustBeProcessed(child))
						continue;
					ObjectInfo childInfo = controlInfo.AddProperty(child.Name, child);
					ProcessControl(formInfo, childInfo);
				}
				// The field is tested rather than the property, so no empty table is created for a
				// form without providers.
				if(_errorProviders != null)
				{
					foreach(System.Collections.DictionaryEntry entry in ErrorProviders)
					{
						System.Windows.Forms.ErrorProvider ep = entry.Value as System.Windows.Forms.ErrorProvider;
						// GetError returns an empty string for a control with no error set, so
						// only real messages become comments.
						string error = ep.GetError(control);
						if(error != null && error.Length > 0)
							controlInfo.AddComment("Error on " + entry.Key.ToString() + ": " + error);
					}
				}
			}
			catch(Exception e)
			{
				EmsInternalError.Add(e);
			}
		}

		#endregion

		#region Private helper methods

		/// <summary>
		/// Creates the table the first time it is used after each reset.
		/// </summary>
		System.Collections.Hashtable ErrorProviders
		{
			get
			{
				if(_errorProviders == null)
					_errorProviders = new System.Collections.Hashtable();
				return _errorProviders;
			}
		}
		#endregion

		/// <summary>
		/// Controls with no name are dropped, even when they contain others. Containers, controls
		/// with data bindings and controls with a non-null DataSource are kept. Only the exact
		/// Label and Button types are then dropped, since the type is compared for equality and
		/// subclasses pass. Every other control is kept.
		/// </summary>
		private static bool ControlMustBeProcessed(Control control)
		{
			if(control == null)
				return false;
			if(control.Name == null || control.Name.Length == 0)
				return false;
			if(control.Controls.Count > 0)
				return true;
			if(control.DataBindings.Count > 0)
				return true;
			// DataSource is read by name, so any control type that has such a property counts.
			object ds = ExceptionUtility.GetPropertySafe(control, "DataSource");
			if(ds != null)
				return true;
			if(control.GetType() == typeof(Label) || control.GetType() == typeof(System.Windows.Forms.Button))
				return false;
			return true;
		}
	}
}
