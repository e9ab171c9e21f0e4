/*
 * Shows ValidationException messages on a Windows Forms control tree through an ErrorProvider,
 * finding each target control by name, name suffix or Tag. It also clears such errors across the
 * tree. The first matched control that can take focus receives it.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using PRINODOR.ExceptionManagement.Classes;

namespace PRINODOR.ExceptionManagement
{
	public sealed class WindowsFormsHelper
	{
		#region Errors distribution

		/// <summary>
		/// Unlike the web helper, every child ValidationException is distributed, whether or not it
		/// is already Published.
		/// </summary>
		public static void DistributeErrors(ValidationException exception, Control form, ErrorProvider provider, MatchMode match, bool clearOld)
		{
			if (clearOld) ClearErrors(form, provider);

			bool setFocus = true;

			if (!exception.HasChildExceptions) DistributeError(exception, form, provider, match, ref setFocus);
			else
				foreach (Exception e in exception.ChildExceptions)
				{
					if (e is ValidationException)
						DistributeError((ValidationException) e, form, provider, match, ref setFocus);
				}

		}

		public static void ClearErrors(Control form, ErrorProvider provider)
		{
			// Clears the error recursively on every control in the tree, including the form
			// itself. A copy is walked, as SetError may add icon controls to the collection.
			provider.SetError(form, "");

			foreach (Control control in new System.Collections.ArrayList(form.Controls))
				ClearErrors(control, provider);
		}

		#endregion Errors distribution

		#region Other methods

		internal static void ShowMessageBox(string message, string caption)
		{
			MessageBox.Show(message, caption);
		}
		#endregion Other methods

		#region Private stuff

		private static bool DistributeError(ValidationException exception, Control form, ErrorProvider provider, MatchMode match, ref bool setFocus)
		{
			string name = exception.ControlId;

			Control destControl = FindMatchingControl(form, name, match);

			if (destControl != null)
			{
				provider.SetError(destControl, exception.Message);
				// Focus returns true on success, which clears setFocus, so no later control takes
				// the focus.
				if (setFocus && destControl.CanFocus) setFocus = !destControl.Focus();
				exception.Published = true;
				return true;
			}

			return false;

		}

		private static Control FindMatchingControl(Control parent, string criteria, MatchMode match)
		{
			if (criteria == null || criteria.Length == 0) return null;

			// Trimmed and lowercased once here; recursive calls repeat this on a value that is
			// already normalized.
			criteria = criteria.Trim().ToLower(CultureInfo.InvariantCulture);

			// Perform search top down, so containers will get focus

			if (Matches(parent, criteria, match)) return parent;

			// Returns the first match found, so matches in later branches are never reached.
			foreach (Control control in parent.Controls)
			{
				Control matchingControl = FindMatchingControl(control, criteria, match);

				if (matchingControl != null) return matchingControl;
			}

			return null;
		}

		private static bool Matches(Control control, string criteria, MatchMode match)
		{
			switch (match)
			{
				case MatchMode.Name:
					return control.Name.ToLower(CultureInfo.InvariantCulture) == criteria;

				// Same three-character rule as the web helper: the name txtCity matches the
				// criteria city.
				case MatchMode.BaseName:
					return control.Name.ToLower(CultureInfo.InvariantCulture).EndsWith(criteria)
						   && (control.Name.Length - criteria.Length <= 3);

				// Compares the Tag's string form, lowercased, with the criteria; a null Tag never
				// matches.
				case MatchMode.Tag:
					return (control.Tag != null) && (control.Tag.ToString().ToLower(CultureInfo.InvariantCulture) == criteria);
			}

			return false;
		}
		#endregion Private stuff

		#region Constructor

		private WindowsFormsHelper() { }

		#endregion Constructor

	}
}
