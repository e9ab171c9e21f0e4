/*
 * Holds the typed containers used by exception processing: a dictionary of finished reports keyed
 * by format name, and ordered lists of object processors, report builders and report publishers.
 * The three lists follow one pattern over CollectionBase, with typed add, insert, remove and
 * lookup, plus a search by type that returns the first member assignable to it. Only the processor
 * list does more: it passes each new processor the shared type-member dictionary so the processor
 * can register the members it wants reported.
 */
using System;
using System.Collections;
using System.Reflection;
using PRINODOR.ExceptionManagement.Classes;

namespace PRINODOR.ExceptionManagement.Processing
{
	#region ReportDictionaries

	[Serializable()]
	public class ExceptionReportDictionary : DictionaryBase
	{
		public const string ReportFormatText = "Text";
		public const string ReportFormatExceptionMessage = "ExceptionMessage";
		public const string ReportFormatUserMessage = "UserMessage";

		public const string WebSessionExceptionReportsDataKey = "EMS_EXCEPTION_REPORTS";

		internal ExceptionReportDictionary() { }

		/// <summary>
		/// The dictionary is backed by a Hashtable, so reading a format that was never set returns
		/// null, and setting an existing format replaces its report.
		/// </summary>
		public string this[string reportFormat]
		{
			get { return (string)Dictionary[reportFormat]; }
			set { Dictionary[reportFormat] = value; }
		}

		public ICollection GetFormats()
		{
			return Dictionary.Keys;
		}
	}

	#endregion

	#region ObjectProcessorCollection

	public class ObjectProcessorCollection : CollectionBase
	{
		/// <summary>
		/// Passed in at construction; every processor that is added or inserted writes its member
		/// lists into it.
		/// </summary>
		private TypeMembersDictionary _typeMembers;

		internal ObjectProcessorCollection(TypeMembersDictionary typeMembers)
		{
			_typeMembers = typeMembers;
		}

		public IObjectProcessor this[int index]
		{
			get { return List[index] as IObjectProcessor; }
		}

		public void Add(IObjectProcessor processor)
		{
			List.Add(processor);
			// The processor registers its member lists as soon as it is added, here or through
			// Insert.
			processor.AddTypeMembers(_typeMembers);
		}

		/// <summary>
		/// Returns the first processor in list order that is an instance of the type, including
		/// subclasses and implementations of an interface type, or null when none matches.
		/// </summary>
		public object Find(Type type)
		{
			foreach (object o in this)
			{
				if (type.IsInstanceOfType(o))
					return o;
			}
			return null;
		}

		/// <summary>
		/// Removes only the first match, so if two processors share a type the second one stays.
		/// Member lists the removed processor registered remain in the type-member dictionary.
		/// </summary>
		public void Remove(Type type)
		{
			object o = Find(type);
			if (o != null)
				List.Remove(o);
		}

		public void Remove(IObjectProcessor processor)
		{
			List.Remove(processor);
		}

		/// <summary>
		/// Like Add, this registers the processor's member lists; the index changes only its
		/// position in the list, not what it registers.
		/// </summary>
		public void Insert(int index, IObjectProcessor processor)
		{
			List.Insert(index, processor);
			processor.AddTypeMembers(_typeMembers);
		}

		public int IndexOf(IObjectProcessor processor)
		{
			return List.IndexOf(processor);
		}

		public bool Contains(IObjectProcessor processor)
		{
			return List.Contains(processor);
		}

		public void CopyTo(IObjectProcessor[] array, int arrayIndex)
		{
			List.CopyTo(array, arrayIndex);
		}
	}

	#endregion

	#region ReportBuilderCollection

	/// <summary>
	/// Unlike processors, builders and publishers register nothing when they are added.
	/// </summary>
	public class ReportBuilderCollection : CollectionBase
	{
		internal ReportBuilderCollection()
		{
		}

		public IReportBuilder this[int index]
		{
			get { return List[index] as IReportBuilder; }
		}

		public void Add(IReportBuilder builder)
		{
			List.Add(builder);
		}

		public object Find(Type type)
		{
			foreach (object o in this)
			{
				if (type.IsInstanceOfType(o))
					return o;
			}
			return null;
		}

		public void Remove(Type type)
		{
			object o = Find(type);
			if (o != null)
				List.Remove(o);
		}

		public void Remove(IReportBuilder builder)
		{
			List.Remove(builder);
		}

		public void Insert(int index, IReportBuilder builder)
		{
			List.Insert(index, builder);
		}

		public int IndexOf(IReportBuilder builder)
		{
			return List.IndexOf(builder);
		}

		public bool Contains(IReportBuilder builder)
		{
			return List.Contains(builder);
		}

		public void CopyTo(IReportBuilder[] array, int arrayIndex)
		{
			List.CopyTo(array, arrayIndex);
		}
	}
	#endregion

	#region ReportPublisherCollection

	public class ReportPublisherCollection : CollectionBase
	{
		internal ReportPublisherCollection()
		{
		}

		public IReportPublisher this[int index]
		{
			get { return List[index] as IReportPublisher; }
		}

		public void Add(IReportPublisher publisher)
		{
			List.Add(publisher);
		}

		public object Find(Type type)
		{
			foreach (object o in this)
			{
				if (type.IsInstanceOfType(o))
					return o;
			}
			return null;
		}

		public void Remove(Type type)
		{
			object o = Find(type);
			if (o != null)
				List.Remove(o);
		}

		public void Remove(IReportPublisher publisher)
		{
			List.Remove(publisher);
		}

		public void Insert(int index, IReportPublisher publisher)
		{
			List.Insert(index, publisher);
		}

		public int IndexOf(IReportPublisher publisher)
		{
			return List.IndexOf(publisher);
		}

		public bool Contains(IReportPublisher publisher)
		{
			return List.Contains(publisher);
		}

		public void CopyTo(IReportPublisher[] array, int arrayIndex)
		{
			List.CopyTo(array, arrayIndex);
		}
	}
	#endregion
}
