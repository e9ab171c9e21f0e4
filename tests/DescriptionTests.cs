/*
 * Checks how the report describes values of many kinds passed as locals. These include exceptions
 * with inner and child exceptions, arrays, lists, dictionaries, structs, types, streams, times,
 * GUIDs, iterators, data rows with errors, XML nodes and text, ADO.NET commands, and objects that
 * describe themselves through IAutoProcess. Describe throws inside PublishFailure and gives all
 * values to AsLocals under the letter names, so each value can be found by its letter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Xml;
using PRINODOR.ExceptionManagement;
using PRINODOR.ExceptionManagement.Classes;
using PRINODOR.ExceptionManagement.Processing;
using Xunit;

namespace ExceptionManagementTests
{
	public class DescriptionTests
	{
		public struct Point { public int X; public int Y; }

		public class Shipment : IAutoProcess
		{
			public string Inspected, Finalized;
			/// <summary>
			/// Of the two added properties, SelectObjects(typeof(string)) returns only Carrier, not
			/// the null Insurer, and that name is recorded for the test.
			/// </summary>
			public void InspectSelf(ObjectInfo objectInfo)
			{
				objectInfo.AddProperty("Insurer", null);
				objectInfo.AddProperty("Carrier", "Posten");
				Inspected = objectInfo.Properties.SelectObjects(typeof(string))[0].Name;
			}
			/// <summary>
			/// Runs after InspectSelf, and the marker lets the test confirm that it was called.
			/// </summary>
			public void FinalizeSelf(ObjectInfo objectInfo) { Finalized = "yes"; }
		}

		static IEnumerable<string> Inks() { yield return "ink"; }

		static string Describe(params object[] values)
		{
			return TestHost.PublishFailure(() =>
			{
				try
				{
					throw new InvalidOperationException("Described");
				}
				catch (Exception ex)
				{
					// Names are matched to values by position, so in BasicTypesAreDescribed j is
					// the DateTime, k the TimeSpan and l the Guid.
					throw Ems.HandleException(ex, Ems.AsLocals("a,b,c,d,e,f,g,h,i,j,k,l,m", values));
				}
			});
		}

		[Fact]
		public void BasicTypesAreDescribed()
		{
			ApplicationException outer = new ApplicationException("Import failed", new IOException("inner trouble"));
			ValidationException parent = new ValidationException("Order invalid");
			parent.ChildExceptions.Add(new ValidationException("Qty too big"));
			NameValueCollection headers = new NameValueCollection { { "Accept", "text/xml" } };
			MemoryStream stream = new MemoryStream();
			string text = Describe(parent, outer, new[] { 4, 5 }, new List<string> { "pen" }, new Hashtable { { "key", "value" } },
				headers, new Point { X = 1, Y = 2 }, typeof(Environment), stream,
				new DateTime(2026, 3, 1, 14, 30, 0), TimeSpan.FromMinutes(90), new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"), Inks());
			Assert.Contains("Qty too big", text);
			Assert.Contains("inner trouble", text);
			Assert.Contains("Values = {4, 5}", text.Replace("\n", " "));
			Assert.Contains("#0=\"pen\"", text);
			Assert.Contains("#0=\"ink\"", text);
			Assert.Contains("key=\"value\"", text);
			Assert.Contains("Accept=\"text/xml\"", text);
			Assert.Contains("X=1; Y=2;", text);
			// k shows 90 minutes as 01:30:00 and l shows the Guid, which confirms that names
			// follow value order.
			Assert.Contains("14:30:00}; k=01:30:00; l=0f8fad5b-d9cb-469f-a165-70867728950e;", text);
			Assert.Contains("Static Properties", text);
			// Describing the stream calls its Close method, so the stream cannot be read
			// afterwards.
			Assert.Contains("Attempt to call [Close] succeeded.", text);
			Assert.False(stream.CanRead);
		}

		[Fact]
		public void DataXmlAdoMembersAndSelfDescribingObjects()
		{
			DataTable table = new DataTable("Orders");
			table.Columns.Add("Qty", typeof(int));
			DataRow row = table.Rows.Add(500);
			// With false, these calls set the row error and column error listed in the report. The
			// buffer is then cleared so those calls add nothing beyond the errors stored on the
			// row.
			Ems.ValidateRow(false, row, "Qty {0} too big", 500);
			Ems.ValidateColumn(false, row, "Qty", "Must be below {0}", 100);
			Ems.BufferedExceptions.Clear();
			XmlDocument document = new XmlDocument();
			document.LoadXml("<x:orders xmlns:x='urn:o'><x:order id='1'/><x:order id='2'/></x:orders>");
			XmlNode second = document.DocumentElement.ChildNodes[1];
			string xmlText = "<orders><order id=\"1\"><item>pen</item></order><order id=\"2\"/></orders>";
			System.Data.Odbc.OdbcCommand command = new System.Data.Odbc.OdbcCommand("SELECT 1", new System.Data.Odbc.OdbcConnection("DSN=orders"));
			command.Parameters.AddWithValue("qty", 5);
			Shipment shipment = new Shipment();
			XmlTextReader malformed = new XmlTextReader(new StringReader("<a><b></a>"));
			// The reader is positioned on input that is not well formed, and the remaining asserts
			// show that describing it does not stop the rest of the report.
			malformed.Read();

			string text = Describe(malformed, table, second, xmlText, command, shipment);
			Assert.Contains("RowError: Qty 500 too big", text);
			Assert.Contains("Column [Qty] Error: Must be below 100", text);
			Assert.Contains("Column Values: RowVersion=Current; Qty=500;", text);
			Assert.Contains("Name=\"x:order\"", text);
			// An XmlNode is shown with its qualified name, its position path, where the second
			// order is [2], and its outer XML including the namespace declaration.
			Assert.Contains("Path=\"/x:orders/x:order[2]\"", text);
			Assert.Contains("<x:order id=\"2\" xmlns:x=\"urn:o\" />", text);
			// A string holding XML is shown with indentation.
			Assert.Contains("  <order id=\"1\">", text);
			Assert.Contains("CommandText=\"SELECT 1\"", text);
			// The command's connection is described as well, even though it was never opened.
			Assert.Contains("Connection (OdbcConnection): State=Closed; ConnectionString=\"DSN=orders\";", text);
			Assert.Contains("ParameterName=\"qty\"", text);
			Assert.Contains("Carrier=\"Posten\"", text);
			Assert.Equal("Carrier", shipment.Inspected);
			Assert.Equal("yes", shipment.Finalized);
		}
	}
}
