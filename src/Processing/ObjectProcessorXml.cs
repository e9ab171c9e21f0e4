/*
 * Makes XML objects readable in a report. For each XmlNode, InspectObjects adds its name, path,
 * value, parent, owner document and truncated markup. It also reads the outer XML of each
 * XmlReader, adds the current node of each IHasXmlNode, and indents strings that look like XML.
 * FinalizeObjects runs over all objects at the end: it closes readers, flushes and closes writers,
 * and formats any XML-looking strings that are not yet formatted. IsLikelyXml and FormatXml test
 * and indent plain text without parsing it.
 */
using System;
using PRINODOR.ExceptionManagement;
using PRINODOR.ExceptionManagement.Processing;
using PRINODOR.ExceptionManagement.Classes;
using System.Xml;
using System.Xml.XPath;
using System.Text;
using System.IO;
using System.ComponentModel;
using System.Globalization;

#pragma warning disable 1591

namespace PRINODOR.ExceptionManagement.Processing
{
	public class ObjectProcessorXml : IObjectProcessor
	{
		/// <summary>
		/// Character limit passed to TruncateText for node markup and XML strings; 10000 unless
		/// set.
		/// </summary>
		private int _maxXmlSize = 10000;

		public ObjectProcessorXml()
		{
		}

		public int MaxXmlSize
		{
			get{return _maxXmlSize;}
			set{_maxXmlSize = value;}
		}

		public virtual void BeginProcessing(ExceptionInfo exceptionInfo)
		{
		}

		public virtual void AddTypeMembers(TypeMembersDictionary members)
		{
			members.Add(typeof(System.Xml.XmlReader), "Depth,ReadState,CanResolveEntity,Encoding,QuoteChar,EOF,LineNumber,LinePosition");
			members.Add(typeof(System.Xml.XmlTextWriter), "WriteState,Indentation,Formatting");
			members.Add(typeof(System.Xml.XPath.XPathExpression), "Expression,ReturnType");
			members.Add(typeof(System.Xml.XPath.XPathNavigator), "Prefix,Name,Name,NodeType,Value,BaseURI");
		}

		public virtual void InspectObjects(ExceptionInfo exceptionInfo, ObjectInfoCollection newObjects)
		{
			// Nodes are handled first and flagged DoneProcessing before the other objects are
			// read.
			ProcessXmlNodes(newObjects);

			ObjectInfoCollection xmlReaders = newObjects.SelectObjects(typeof(System.Xml.XmlReader));
			foreach(ObjectInfo xrInfo in xmlReaders)
			{
				XmlReader xr = xrInfo.Value as XmlReader;
				// ReadOuterXml advances the reader, so after this the reader is past the current
				// node. A reader on malformed content throws, which ends only its own entry.
				try { xrInfo.AddProperty("XML", xr.ReadOuterXml()); }
				catch (Exception e) { EmsInternalError.Add(e, "object=" + xrInfo.Name); }
			}

			// Objects that expose an underlying XmlNode get that node added, so the node shows up
			// as an object of its own.
			ObjectInfoCollection nodes = newObjects.SelectObjects(typeof(System.Xml.IHasXmlNode));
			foreach(ObjectInfo nodeInfo in nodes)
			{
				System.Xml.IHasXmlNode hasNode = nodeInfo.Value as System.Xml.IHasXmlNode;
				nodeInfo.AddProperty("CurrentXmlNode", hasNode.GetNode());
			}

			ObjectInfoCollection texts = newObjects.SelectObjects(typeof(string));
			foreach(ObjectInfo infoText in texts)
			{
				string text = infoText.Value as string;
				if(IsLikelyXml(text))
				{
					// The text is truncated to MaxXmlSize before formatting. The leading line
					// break puts the block on its own line and tells FinalizeObjects it is already
					// formatted.
					text = EmsTextWriter.TruncateText(text, MaxXmlSize);
					infoText.Value = Environment.NewLine + FormatXml(text);
				}
			}
		}

		public virtual void FinalizeObjects(ExceptionInfo exceptionInfo, ObjectInfoCollection allObjects)
		{
			try
			{
				ObjectInfoCollection xmlReaders = allObjects.SelectObjects(typeof(System.Xml.XmlReader));
				// Methods are called by name through the entry, once the report no longer needs
				// the object.
				foreach(ObjectInfo xrInfo in xmlReaders)
					xrInfo.ExecuteMethod("Close");

				ObjectInfoCollection xmlWriters = allObjects.SelectObjects(typeof(System.Xml.XmlWriter));
				foreach(ObjectInfo xwInfo in xmlWriters)
				{
					// Flush comes before Close so buffered output is written out.
					xwInfo.ExecuteMethod("Flush");
					xwInfo.ExecuteMethod("Close");
				}

				ObjectInfoCollection texts = allObjects.SelectObjects(typeof(string));
				foreach(ObjectInfo infoText in texts)
				{
					string text = infoText.Value as string;

					if(text == null)
						continue;

					// A text that InspectObjects formatted starts with a line break and is not
					// formatted again.
					if(IsLikelyXml(text))
						infoText.ValueString = text.StartsWith(Environment.NewLine) ? text : FormatXml(text);
				}
			}
			catch(Exception e)
			{
				EmsInternalError.Add(e);
			}
		}

		#region Xml nodes processing

		private void ProcessXmlNodes(ObjectInfoCollection objects)
		{
			ObjectInfoCollection nodeInfos = objects.SelectObjects(typeof(System.Xml.XmlNode));
			foreach(ObjectInfo nodeInfo in nodeInfos)
			{
				XmlNode node = nodeInfo.Value as XmlNode;
				// XmlNode.Name already holds the prefix, as in "x:order".
				nodeInfo.AddProperty("Name", node.Name);

				// For example, the second "item" element under root "order" gets the path
				// "/order/item[2]".
				nodeInfo.AddProperty("Path", GetNodePath(node));

				nodeInfo.AddProperty("Value", node.Value);

				if(node.ParentNode != null)
					nodeInfo.AddProperty("Parent", node.ParentNode.Name);

				if(node.Name != node.Name)
					nodeInfo.AddProperty("Name", node.Name);

				if(node.IsReadOnly)
					nodeInfo.AddProperty("ReadOnly", true);

				if(node.BaseURI != null && node.BaseURI.Length > 0)
					nodeInfo.AddProperty("BaseURI", node.BaseURI);

				nodeInfo.AddProperty("Document", node.OwnerDocument);
				nodeInfo.AddProperty("XML", EmsTextWriter.TruncateText(node.OuterXml, MaxXmlSize));
				// An XmlDataDocument also gets its DataSet added.
				if(node is System.Xml.XmlDataDocument)
					nodeInfo.AddProperty("DataSet", (node as System.Xml.XmlDataDocument).DataSet);
				nodeInfo.SetFlag(ObjectFlags.DoneProcessing);
			}
		}
		#endregion

		#region Formatting

		/// <summary>
		/// Text counts as XML only if it has at least 60 characters, contains both '&lt;' and
		/// '&gt;', has a closing "&lt;/" or self-closing "/&gt;" tag, and, once line breaks become
		/// spaces and it is trimmed, starts with '&lt;' and ends with '&gt;'.
		/// "&lt;a&gt;x&lt;/a&gt;" fails on length, and a long text that ends with '.' fails on the
		/// last test.
		/// </summary>
		public static bool IsLikelyXml(string text)
		{
			if(text == null || text.Length < 60)
				return false;
			if(text.IndexOf("<") < 0 || text.IndexOf(">") < 0)
				return false;
			if(text.IndexOf("</") == -1 && text.IndexOf("/>") == -1)
				return false;
			string trimText = text.Replace(Environment.NewLine, " ").Trim();

			if(trimText.StartsWith("<") && trimText.EndsWith(">"))
				return true;

			return false;
		}

		/// <summary>
		/// Indents by splitting on '&lt;'. Each tag starts a new line with 2 spaces per level. A
		/// tag without "/&gt;" raises the level for later tags, and a closing tag lowers it, never
		/// below 0. A closing tag that comes right after an opening tag stays on the same line.
		/// "&lt;a&gt;&lt;b&gt;x&lt;/b&gt;&lt;/a&gt;" gives parts "", "a&gt;", "b&gt;x", "/b&gt;",
		/// "/a&gt;" and becomes "&lt;a&gt;", then "  &lt;b&gt;x&lt;/b&gt;" on a new line, then
		/// "&lt;/a&gt;" on a new line.
		/// </summary>
		public static string FormatXml(string xml)
		{
			string text = xml;
			int indent = 0;
			int newIndent = 0;
			bool wrapped = false;
			bool oldWrapped = false;
			bool closingNode = false;
			try
			{
				xml = xml.Trim();
				string[] parts = xml.Split(new char[]{'<'});
				// parts[0] is any text before the first '<'; it is left as is and rejoined at the
				// front.
				for(int i = 1; i < parts.Length; i++)
				{
					indent = newIndent;
					oldWrapped = wrapped;
					wrapped = false;
					closingNode = false;

					string part = parts[i];
					if(part.StartsWith("/"))
					{
						indent--;
						if(indent < 0)
							indent = 0;
						newIndent = indent;
						closingNode = true;
					}
					else if(part.IndexOf("/>") < 0)
					{
						wrapped = true;
						newIndent = indent + 1;
					}
					if(closingNode && oldWrapped)
						//just close the previous tag on the same line
						parts[i] = "<" + parts[i];
					else
					{
						string spaces = new string(' ', indent * 2);
						parts[i] = (i == 1 ? "" : Environment.NewLine) + spaces + "<" + parts[i];
					}
				}
				text = string.Join("", parts);
			}
			catch
			{
			}
			return text;
		}

		#endregion

		#region Nodes

		/// <summary>
		/// Builds an XPath-like path by walking up from the node. Attributes get "@" and climb
		/// through OwnerElement, because they have no parent node. Other nodes get "[n]" only when
		/// n is above 1. The document node has no owner and yields "/", so its children start with
		/// "/".
		/// </summary>
		private static string GetNodePath(XmlNode node)
		{
			XmlNode owner;
			string path = node.Name;
			if(node is System.Xml.XmlAttribute)
			{
				path = "@" + path;
				owner = (node as System.Xml.XmlAttribute).OwnerElement;
			}
			else
			{
				owner = node.ParentNode;
				int siblingIndex = GetNodeSiblingIndex(node);
				if(siblingIndex > 1)
					path = path + "[" + siblingIndex.ToString(CultureInfo.InvariantCulture) + "]";
			}
			if(owner == null)
				return "/";

			string ownerPath = GetNodePath(owner);
			if(ownerPath == "/")
				return "/" + path;
			return ownerPath + "/" + path;
		}

		/// <summary>
		/// Gives a 1-based position among earlier siblings with the same name: for siblings item,
		/// note, item, the last item gives 2.
		/// </summary>
		private static int GetNodeSiblingIndex(XmlNode node)
		{
			int index = 1;
			XmlNode curNode = node;
			while(curNode.PreviousSibling != null)
			{
				curNode = curNode.PreviousSibling;
				if(curNode.Name == node.Name)
					index++;
			}
			return index;
		}
		#endregion
	}
}
