/*
 * Checks that exception-management settings and their processor, builder and publisher objects are
 * built from configuration sections. Also checks that a section reads typed values, finds
 * subsections by path, and creates or configures objects. Sections come from the application
 * configuration, a temp file, an XML string or an existing element. Faulty configuration either
 * throws ConfigurationException or is recorded in EmsInternalError, while the usable entries still
 * load.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using PRINODOR.Configuration;
using PRINODOR.ExceptionManagement;
using PRINODOR.ExceptionManagement.Classes;
using PRINODOR.ExceptionManagement.Processing;
using Xunit;
using ConfigurationSection = PRINODOR.Configuration.ConfigurationSection;

namespace ExceptionManagementTests
{
	public class ConfigurationTests
	{
		[Fact]
		public void SettingsAndObjectsComeFromTheApplicationConfiguration()
		{
			TestHost.Start(null);
			// Publishers are cleared before Load, so the count of two checked below reflects only
			// what the ems section adds.
			Ems.Settings.ReportPublishers.Clear();
			Ems.Settings.Load("ems", true);

			Assert.True(Ems.Settings.DebugBuild);
			Assert.Equal("Orders", Ems.Settings.UserMessageCaption);
			Assert.Single(Ems.Settings.ObjectProcessors);
			Assert.IsType<ObjectProcessorBasicTypes>(Ems.Settings.ObjectProcessors[0]);
			ReportBuilderText builder = Assert.IsType<ReportBuilderText>(Assert.Single(Ems.Settings.ReportBuilders));
			Assert.Equal(120, builder.AutoWrapWidth);
			Assert.Equal(2, Ems.Settings.ReportPublishers.Count);
			CapturePublisher publisher = Assert.IsType<CapturePublisher>(Ems.Settings.ReportPublishers[0]);
			Assert.Equal("Orders", Assert.IsType<ReportPublisherTrace>(Ems.Settings.ReportPublishers[1]).Category);
			Assert.Empty(EmsInternalError.Errors);

			// The trace publisher writes through System.Diagnostics.Trace, so a listener on a
			// StringWriter captures its output. The finally removes the listener so later tests do
			// not write into it.
			StringWriter trace = new StringWriter();
			TextWriterTraceListener listener = new TextWriterTraceListener(trace);
			Trace.Listeners.Add(listener);
			try
			{
				Ems.HandleException(new InvalidOperationException("Stock is empty"), HandleAction.Publish);
			}
			finally
			{
				Trace.Listeners.Remove(listener);
			}
			// One HandleException call reaches both publishers: the capture publisher keeps the
			// text, and the trace publisher writes it prefixed by its Category.
			Assert.StartsWith("Stock is empty", publisher.LastText);
			Assert.Contains("Orders: ", trace.ToString());
			Assert.Contains("Stock is empty", trace.ToString());
		}

		[Fact]
		public void SectionsFromFileStringAndElement()
		{
			string path = Path.GetTempFileName();
			File.WriteAllText(path, "<root><other/><ems Retries='3' Rate='1.5' Active='TRUE' Since='2024-01-02T03:04:05'>"
				+ "<Publishers><File Type='PRINODOR.ExceptionManagement.Processing.ReportPublisherFile' Assembly='EMS' FileName='a.log'/><!-- none --><Trace/></Publishers></ems></root>");
			ConfigurationSection section = ConfigurationSection.CreateFromFile(path, "ems");
			File.Delete(path);
			Assert.Equal(3, section.GetInt("Retries"));
			Assert.Equal(1.5, section.GetDouble("Rate"));
			Assert.True(section.GetBool("Active"));
			Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), section.GetDateTime("Since"));
			// A missing attribute reads as 0 instead of throwing.
			Assert.Equal(0, section.GetInt("Missing"));
			// As the asserts show, "TRUE" matches "true" here, and a missing key returns the last
			// argument, which is true in the next line.
			Assert.True(section.IsValueEqual("Active", "true", false));
			Assert.True(section.IsValueEqual("Missing", "x", true));

			// The * path matches both child elements of Publishers, and the XML comment between
			// them is not counted.
			Assert.Equal(2, section.GetSubSections("Publishers/*").Count);
			ConfigurationSection file = section.FindSubSection("Publishers/File");
			// CreateObject loads the type named by the Type and Assembly attributes and sets
			// FileName from the attribute with the same name.
			Assert.Equal("a.log", Assert.IsType<ReportPublisherFile>(file.CreateObject()).FileName);
			Assert.Null(section.FindSubSection("Publishers/Mail"));

			ConfigurationSection fromXml = ConfigurationSection.CreateFromXml("<p Category='Sales'/>");
			ReportPublisherTrace trace = new ReportPublisherTrace();
			fromXml.Apply(trace);
			Assert.Equal("Sales", trace.Category);
			Assert.Equal("File", ConfigurationSection.CreateFromXmlElement(file.SectionElement).SectionElement.Name);

			// After Size is set from the attribute, Configure receives the owner passed to
			// CreateObject, so Seen becomes "owner:4".
			Configured configured = (Configured)ConfigurationSection.CreateFromXml(
				"<c Type='ExceptionManagementTests.ConfigurationTests+Configured, PRINODOR.ExceptionManagement.Tests' Size='4'/>").CreateObject("owner");
			Assert.Equal("owner:4", configured.Seen);
		}

		/// <summary>
		/// Takes Size from configuration and records in Configure the owner and the Size it saw.
		/// </summary>
		public class Configured : IConfigurable
		{
			public int Size { get; set; }
			public string Seen;
			public void Configure(object owner, ConfigurationSection section) { Seen = owner + ":" + Size; }
		}

		[Fact]
		public void BadConfigurationIsReported()
		{
			TestHost.Start(null);
			// Loading a section that does not exist, with false, throws.
			Assert.Throws<ConfigurationException>(() => Ems.Settings.Load("noSuchSection", false));

			// The broken section keeps its one valid trace publisher and records the unknown type
			// name as an internal error.
			Ems.Settings.Load("emsBroken", true);
			Assert.IsType<ReportPublisherTrace>(Assert.Single(Ems.Settings.ReportPublishers));
			Assert.Contains("No.Such.Publisher", EmsInternalError.Errors.ToString());

			// A value that cannot convert to the property's type throws ConfigurationException,
			// and so does a file path that does not exist.
			Assert.Throws<ConfigurationException>(() => ConfigurationSection.CreateFromXml("<c Size='four'/>").Apply(new Configured()));
			Assert.Throws<ConfigurationException>(() => ConfigurationSection.CreateFromFile("/no/such/file.xml", "ems"));
		}
	}
}
