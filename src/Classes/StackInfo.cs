using System;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Specialized;
using System.Xml.Serialization;
using PRINODOR.ExceptionManagement.Classes;

namespace PRINODOR.ExceptionManagement.Classes
{
	/// <summary>
	/// Stack of the current thread as method-name strings, trimmed to application frames, used to
	/// decide whether a rethrow can be caught by a caller.
	/// </summary>
	[Serializable]
	internal class StackInfo
	{
		private const string STR_AT = "at ";
		private const string STR_SERVER_STACK_TRACE = "Server stack trace: ";
		private const string STR_EMS_FRAME = "at PRINODOR.ExceptionManagement.";
		private const string STR_EMS_HANDLE_EXC_1 = "PRINODOR.ExceptionManagement.Ems.HandleException";
		private const string STR_EMS_HANDLE_EXC_2 = "PRINODOR.ExceptionManagement.ExceptionServices.HandleException";


		#region Constructor

		internal StackInfo(ExceptionHandlingSettings settings)
		{
			BuildStackInfo(settings);
		}
		#endregion

		#region Frames

		internal StringCollection Frames {get {return _frames;}}
		StringCollection _frames;

		#endregion

		#region CanRethrow

		internal bool CanRethrow(Exception exception, ExceptionHandlingSettings settings)
		{
			try
			{
				// When EMS executes a Rethrow type function, it checks to see if the rethrown
				// exception's stack trace is a sub-set of the current frame. It removes the first
				// n frames until there is nothing left in the rethrown exception's stack trace.
				// The assumption is that a rethrow response can only happen in methods called by
				// the current method.
				if(!settings.HasStackWalkInfo)
					return true;
				// get the stack trace from the exception
				string origStack = exception.StackTrace;
				if(origStack == null)
					return false;
				// The last line of an exception stack trace is the frame nearest the catch point;
				// with no newline j is -1 and the whole text is used.
				int j = origStack.LastIndexOf("\n");	// find last crlf.
				string topFrame = origStack.Substring(j+1).Trim();	// get start of top frame
				if(topFrame == null || topFrame.Length == 0)
					return false;
				topFrame = RemovePrefixAndFileInfo(topFrame);
				int i = Frames.IndexOf(topFrame);
				if(i < 0)
				{
					// nothing was found. Maybe we were called from an async delegate.
					// try walking from a higher level
					BuildStackInfo(settings);
					i = Frames.IndexOf(topFrame);
					if(i < 0)
						return false;
				}
				// if this is the first method of the stack, then we cant rethrow. The user is
				// probably coding a general exception handler.
				if(topFrame != Frames[Frames.Count-1])
					return true;
				if(i == Frames.Count-1)
					return false; // the only frame in this stack is the frame we are currently in
				BuildStackInfo(settings);	// find the caller of previous frame.
				// if there was only one caller above us then we cant rethrow.
				return Frames.Count > 1;
			}
			catch(Exception ex)
			{
				EmsInternalError.Add(ex);
				return false;
			}
		}

		#endregion

		#region BuildStackInfo

		private void BuildStackInfo(ExceptionHandlingSettings settings)
		{
			try
			{
				// We start the stack at 2 to skip over two calls.
				StackTrace trace = new StackTrace(2);
				// build a string.....
				string trc = trace.ToString();
				_frames = ParseStack(trc, true);
				RemoveHandleExceptionFrames(Frames);
				FilterSafeFrames(Frames, settings);
			}
			catch(Exception exception)
			{
				EmsInternalError.Add(exception, "Failed to build the stack trace");
			}
		}
		#endregion

		#region RemovePrefixAndFileInfo

		private static string RemovePrefixAndFileInfo(string frame)
		{
			if(frame.StartsWith(STR_AT))
				frame = frame.Substring(STR_AT.Length);
			// Remove file info which can change depending on the source of the call
			int j = frame.IndexOf("(");
			if(j >= 0)
				frame = frame.Substring(0, j);
			return frame;
		}
		#endregion

		#region ParseStack

		private static StringCollection ParseStack(string stack, bool removeAtPrefix)
		{
			StringCollection frames = new StringCollection();
			stack = stack.Replace("\r\n", "\n");
			string[] frameStrings = stack.Split(('\n'));
			foreach(string frameString in frameStrings)
			{
				string frame = frameString.Trim();
				if(frame.Length == 0)
					continue;
				if(frame == STR_SERVER_STACK_TRACE)
					continue;
				frame = RemovePrefixAndFileInfo(frame);
				frames.Add(frame);
			}
			return frames;
		}
		#endregion

		#region FilterSafeFrames

		private static void FilterSafeFrames(StringCollection frames, ExceptionHandlingSettings settings)
		{
			// Keeps frames up to the first non-application frame; everything from there up is
			// removed.
			int lastSafeFrame = frames.Count;
			for(int i=0; i<frames.Count; i++)
			{
				string frame = frames[i];
				if(settings.IsAppFrame(frame))		// all known safe frames are here for now.
					continue;
				lastSafeFrame = i;
				break;
			}
			// Remove other frames. We dont have to go all the way to the top!
			while(frames.Count-1 >= lastSafeFrame)
				frames.RemoveAt(frames.Count-1);

			// remove getter/setter frames. Given time we could do this in the previous loop....
			for(int i=frames.Count-1; i>=0; i--)
			{
				string frame = frames[i];
				if(IsGetterSetter(frame))
					frames.RemoveAt(i);
			}
		}

		internal static bool IsGetterSetter(string frame)
		{
			int j = frame.LastIndexOf(".get_");
			int k = frame.LastIndexOf(".set_");
			int dot = frame.LastIndexOf(".");		// if last dot is in front of the get/set
			// Requires the accessor prefix after the last dot, so "Ns.get_Value" matches but
			// "Ns.get_X.Run" does not.
			bool isGetOrSet = (j > 0 && j == dot) || (k > 0 && k == dot);
			return isGetOrSet;
		}
		#endregion

		#region RemoveHandleExceptionFrames

		private static void RemoveHandleExceptionFrames(StringCollection frames)
		{
			int handlingExceptionIndex = -1;
			// remove everything from handle exception down.
			for(int i=0; i<frames.Count-1; i++)
			{
				string frame = frames[i];
				if(IsEmsHandleExceptionFrame(frame))
					handlingExceptionIndex = i;
			}
			// Don't remove any frames if HandleException is the only thing there
			if(handlingExceptionIndex == -1) return;
			// The last matching frame and everything below it are removed.
			for(int i=handlingExceptionIndex; i>= 0; i--)
				frames.RemoveAt(i);
		}
		#endregion

		#region GetFirstNonEmsCaller

		internal static MethodBase GetFirstNonEmsCaller()
		{
			StackTrace stack = new StackTrace(2);
			Assembly emsAssembly = typeof(Ems).Assembly;
			for(int i=0; i<stack.FrameCount; i++)
			{
				MethodBase method = stack.GetFrame(i).GetMethod();
				Assembly frameAssembly = method.DeclaringType.Assembly;
				if(frameAssembly != emsAssembly)
					return method;
			}
			return null;
		}
		#endregion

		#region GetFirstNonEmsCallerFullName

		internal static string GetFirstNonEmsCallerFullName(bool addTypeName)
		{
			MethodBase method = GetFirstNonEmsCaller();
			string ret = "";
			// Throws if GetFirstNonEmsCaller found only library frames and returned null.
			if(addTypeName)
				ret = method.DeclaringType.FullName + ".";
			ret += method.Name;
			return ret;
		}
		#endregion

		#region GetHandleExceptionCaller

		internal static MethodBase GetHandleExceptionCaller()
		{
			// Starts one level higher than GetFirstNonEmsCaller to skip one more library call.
			StackTrace stack = new StackTrace(3);
			Assembly emsAssembly = typeof(Ems).Assembly;
			bool foundHandleException = false;
			for(int i=0; i<stack.FrameCount; i++)
			{
				MethodBase method = stack.GetFrame(i).GetMethod();
				Assembly frameAssembly = method.DeclaringType.Assembly;
				if(frameAssembly != emsAssembly)
					return method;
				if(method.Name.IndexOf("HandleException") > -1)		// way over simplified.
					foundHandleException = true;
				else if(foundHandleException)
					return method;
			}
			return null;
		}
		#endregion

		#region IsEmsFrame

		internal static bool IsEmsFrame(string frame)
		{
			return frame.StartsWith(STR_EMS_FRAME);
		}
		#endregion

		#region IsEmsHandleExceptionFrame

		internal static bool IsEmsHandleExceptionFrame(string frame)
		{
			return frame.IndexOf(STR_EMS_HANDLE_EXC_1) > -1 ||
				frame.IndexOf(STR_EMS_HANDLE_EXC_2) > -1;
		}
		#endregion

		#region SpecialSplit

		internal static StringCollection SpecialSplit(string value)
		{
			// Splits on CR and LF separately; the empty strings between them are discarded below.
			string[] sa = value.Split(Environment.NewLine.ToCharArray());
			StringCollection strc = new StringCollection();
			if(sa == null || sa.Length == 0)
				return strc;
			for(int i=0; i<sa.Length; i++)
			{
				string frame = sa[i];
				if(frame != null && frame.Trim().Length > 0)
					strc.Add(frame);
			}
			return strc;
		}
		#endregion

		#region GetStackTrace

		internal static StringCollection GetStackTrace(bool useCurrent, Exception exception)
		{
			StringCollection collection = new StringCollection();
			bool includingItemsInBetween = false;	// when including items from HandleException to the caller method.
			string stackTrace;
			if(useCurrent)
			{
				StackTrace trace = new StackTrace(2);
				stackTrace = trace.ToString();
			}
			else
			{
				if(exception == null || exception.StackTrace == null)
					return collection;
				stackTrace = exception.StackTrace;
			}
			StringCollection rawFrames = SpecialSplit(stackTrace);
			foreach(string rawFrame in rawFrames)
			{
				if(rawFrame == null || rawFrame.Length == 0)
					continue;
				string frame = rawFrame.Trim();
				if(frame.Length == 0) // remove blank lines.
					continue;
				if(frame.StartsWith(STR_SERVER_STACK_TRACE)) // remove "Server stack trace:" line
					continue;
				// The HandleException frame and the caller right after it are dropped; other
				// library frames are skipped always.
				if(IsEmsHandleExceptionFrame(frame))
					includingItemsInBetween = true;
				else if (IsEmsFrame(frame))
					continue;
				else if(includingItemsInBetween)
					includingItemsInBetween = false;
				else
					collection.Add(frame);
			}
			return collection;
		}
		#endregion


	}

}
