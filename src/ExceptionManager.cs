/*
 * Declares five public enumerations of named options; no member has an explicit value, so each
 * takes its C# default, counting up from zero in declaration order, e.g. FailAction.Throw is 0 and
 * Buffer is 1.
 */
using System;
using System.Web;
using System.Security.Cryptography;
using System.Windows.Forms;

using PRINODOR.ExceptionManagement.Processing;
using PRINODOR.ExceptionManagement.Classes;


namespace PRINODOR.ExceptionManagement
	{
	public enum ApplicationType
		{
		WindowsForms,
		WebForms,
		WebService,
		WindowsService,
		Console,
		PlugIn,
		NotSpecified
		}

	public enum MatchMode
	{
		Name,
		BaseName,
		Tag
	}


	public enum HandleAction
		{
		Rethrow,
		Publish,
		Buffer,
		AddWarning,
		WebMethod,
		HandleOnly
		}

	/// <summary>
	/// Determines action to take upon inadequate state of Exception Management System.
	/// </summary>
	public enum FailAction
	{
		Throw,
		Buffer
	}


	public enum SoapExceptionWrapMode
		{
		NoWrap,
		ApplicationException,
		RemoteServerException
		}
}
