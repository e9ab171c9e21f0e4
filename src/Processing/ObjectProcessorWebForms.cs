/*
 * Reports the state of ASP.NET Web Forms pages. AddTypeMembers lists the properties to report for
 * common web and HTML controls. For each page among the new objects, InspectObjects adds the
 * components that are not controls and are held in the page's fields, then builds a nested entry
 * for each reportable child control. DataGrids are handled on their own: the selected row is added
 * and the grid is flagged DoneProcessing, and the control walk stops at grids so their rows are
 * not reported twice. Failures are logged to EmsInternalError and not rethrown.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using PRINODOR.ExceptionManagement;
using PRINODOR.ExceptionManagement.Processing;
using PRINODOR.ExceptionManagement.Classes;
using System.Reflection;
using System.ComponentModel;
using System.Globalization;

#pragma warning disable 1591

namespace PRINODOR.ExceptionManagement.Processing
{
	public class ObjectProcessorWebForms : IObjectProcessor
	{
		/// <summary>
		/// Includes non-public instance fields, so fields that are not public are read as well.
		/// </summary>
		private const BindingFlags DefaultBindingFlags= BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Public;

		public ObjectProcessorWebForms()
		{
		}

		public virtual void BeginProcessing(ExceptionInfo exceptionInfo)
		{
		}

		public virtual void AddTypeMembers(TypeMembersDictionary members)
		{
			// Both argument orders are used: a type followed by its member names, or member names
			// followed by every type they apply to.
			members.Add("Text", typeof(System.Web.UI.WebControls.Label));
			members.Add("Text,NavigateUrl", typeof(System.Web.UI.WebControls.HyperLink));
			members.Add(typeof(System.Web.UI.WebControls.TextBox), "Text");
			members.Add(typeof(System.Web.UI.WebControls.LinkButton), "Text,Command,CommandName,CommandArgument");
			members.Add(typeof(System.Web.UI.WebControls.ListBox), "SelectedItem,SelectedValue,Items");
			members.Add("SelectedIndex,SelectedValue,Items", typeof(System.Web.UI.WebControls.DropDownList), typeof(System.Web.UI.WebControls.CheckBoxList), typeof(System.Web.UI.WebControls.RadioButtonList));
			members.Add(typeof(System.Web.UI.WebControls.CheckBox), "Checked");
			members.Add(typeof(System.Web.UI.WebControls.RadioButton), "Checked");
			members.Add("Value", typeof(System.Web.UI.HtmlControls.HtmlInputFile), typeof(System.Web.UI.HtmlControls.HtmlInputText), typeof(System.Web.UI.HtmlControls.HtmlTextArea), typeof(System.Web.UI.HtmlControls.HtmlInputHidden));
			members.Add("Value,SelectedIndex,Items", typeof(System.Web.UI.HtmlControls.HtmlSelect));
			members.Add("Value,Checked", typeof(System.Web.UI.HtmlControls.HtmlInputRadioButton), typeof(System.Web.UI.HtmlControls.HtmlInputCheckBox));
			members.Add("ControlToValidate,IsValid,Enabled,ErrorMessage", typeof(System.Web.UI.WebControls.RequiredFieldValidator), typeof(System.Web.UI.WebControls.CompareValidator), typeof(System.Web.UI.WebControls.RangeValidator), typeof(System.Web.UI.WebControls.RegularExpressionValidator), typeof(System.Web.UI.WebControls.CustomValidator));
			members.Add(typeof(System.Web.UI.WebControls.ValidationSummary), "ShowSummary,Enabled,Visible");
			members.Add(typeof(System.Web.UI.WebControls.ListItem), "Text,Value,Selected");
		}

		public virtual void InspectObjects(ExceptionInfo exceptionInfo, ObjectInfoCollection newObjects)
		{
			try
			{
					// Pages are walked before grids, and the page walk stops at any grid it finds.
					ObjectInfoCollection pages = newObjects.SelectObjects(typeof (System.Web.UI.Page));
					foreach(ObjectInfo pageInfo in pages)
						ProcessPage(pageInfo);

					ObjectInfoCollection grids = newObjects.SelectObjects(typeof (System.Web.UI.WebControls.DataGrid));
					foreach(ObjectInfo gridInfo in grids)
					{
						System.Web.UI.WebControls.DataGrid grid = gridInfo.Value as System.Web.UI.WebControls.DataGrid;
						// SelectedIndex is -1 when no row is selected, so only a real selection is
						// read from Items; an index kept from before a rebind may be past the rows.
						if(grid.SelectedIndex >= 0 && grid.SelectedIndex < grid.Items.Count)
						{
							System.Web.UI.WebControls.DataGridItem gridItem = grid.Items[grid.SelectedIndex];
							gridInfo.AddProperty("SelectedItem", gridItem);
						}
						// The flag is set whether or not a row was selected.
						gridInfo.SetFlag(ObjectFlags.DoneProcessing);
					}
			}
			catch(Exception e)
			{
				EmsInternalError.Add(e);
			}
		}

		public virtual void FinalizeObjects(ExceptionInfo exceptionInfo, ObjectInfoCollection allObjects)
		{
		}

		#region Object processing

		private void ProcessPage(ObjectInfo pageInfo)
		{
			try
			{
				System.Web.UI.Page page = pageInfo.Value as System.Web.UI.Page;
				if(page == null)
					return;
				string pageClassName = page.GetType().Name;
				if(pageClassName.EndsWith("_aspx"))
					pageClassName = pageClassName.Substring(0, pageClassName.Length - "_aspx".Length);

				// Fields are read from the base class of the page's runtime type; for a compiled
				// .aspx page this base is the code-behind class.
				FieldInfo[] fields = page.GetType().BaseType.GetFields(DefaultBindingFlags);
				foreach(FieldInfo field in fields)
				{
					if(field.Name.StartsWith("__"))
						//skip special ASP.NET fields
						continue;

					object fieldValue = field.GetValue(page);
					// Only components that are not controls are added here, such as data
					// components; controls are reached through the control tree walk below.
					if(fieldValue is System.ComponentModel.Component && !(fieldValue is Control))
						pageInfo.AddProperty(field.Name, fieldValue);
				}
				// The walk starts at the page, so top-level controls become direct children of the
				// page entry.
				ProcessControl(page, pageInfo);
			}
			catch(Exception e)
			{
				EmsInternalError.Add(e);
			}
		}

		private void ProcessControl(Control control, ObjectInfo controlInfo)
		{
			if(control is System.Web.UI.WebControls.DataGrid)
				//Grids are processed independently at a higher level: inspection here results in multiple copies of the grid contents.
				return;
			foreach(Control ctrl in control.Controls)
			{
				if (!ControlMustBeProcessed(ctrl))
					continue;
				// Each kept control is added under its ID, and the recursion nests its children
				// under it, so the report follows the control tree.
				ObjectInfo newInfo = controlInfo.AddProperty(ctrl.ID, ctrl);
				ProcessControl(ctrl, newInfo);
			}
		}

		/// <summary>
		/// Decides whether a control is reported. Pages always pass. Null controls and IDs starting
		/// with "__" are dropped. A container passes if any descendant passes, even when the
		/// container itself would be dropped. Literal controls with no kept children are dropped. A
		/// Label is dropped when its ID begins with its type name, ignoring case: ID "Label1" on a
		/// Label gives "label1", which starts with "label", so it is dropped, while ID "lblTotal"
		/// is kept.
		/// </summary>
		private static bool ControlMustBeProcessed(Control ctrl)
		{
			if(ctrl == null)
				return false;
			if(ctrl is Page)
				return true;
			string controlName = ctrl.ID;
			if(controlName != null && controlName.StartsWith("__"))
				return false;

			// This check comes before the literal and label checks, so a literal or a label with
			// an automatic ID is still kept when it holds reportable children.
			if(ctrl.HasControls())
				foreach(Control child in ctrl.Controls)
					if(ControlMustBeProcessed(child))
						return true;
			if(ctrl is LiteralControl)
				return false;

			if(ctrl is Label && controlName != null)
			{
				Type controlType = ctrl.GetType();
				string lowerControlName = controlName.ToLower(CultureInfo.InvariantCulture);
				string lowerTypeName = controlType.Name.ToLower(CultureInfo.InvariantCulture);
				if(lowerControlName.StartsWith(lowerTypeName))
					return false;
			}
			return true;
		}
		#endregion

	}
}
