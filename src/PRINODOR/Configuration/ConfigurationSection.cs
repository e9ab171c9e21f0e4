/*
 * Wraps one XML element, reads typed settings from its attributes and child nodes, and builds
 * objects it describes. Instances come from the application config system, a file, an XML string
 * or an existing element, and load failures surface as ConfigurationException. Typed getters fall
 * back to an empty string, zero, false or DateTime.MinValue instead of throwing. CreateObject
 * resolves a type from the Type and Assembly attributes, instantiates it, copies matching
 * attributes onto its properties through Apply, then hands the section to objects implementing
 * IConfigurable.
 */
using System;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Text;
using System.Configuration;
using System.Globalization;

using PRINODOR.ExceptionManagement;

namespace PRINODOR.Configuration
{
	public class ConfigurationSection
	{
        internal const string AttributeAssembly = "Assembly";
        internal const string AttributeType = "Type";
        //constructor made internal to prevent from being instantiated by code outside the EMS assembly
        
        internal ConfigurationSection(XmlElement sectionElement)
		{
			_sectionElement = sectionElement;
		}

        public static ConfigurationSection CreateFromConfig(string sectionName)
        {
            // GetConfig returns whatever the registered handler built, so a missing section, or
            // one built by a handler of another type, gives null and this exception.
            ConfigurationSection section = ConfigurationSettings.GetConfig(sectionName) as ConfigurationSection; 
            if(section == null) throw new ConfigurationException("Failed to load application configuration section [" + sectionName + "]");
            else return section;
        }
       
        public static ConfigurationSection CreateFromFile(string filePath, string sectionXPath)
        {
            try
            {
                if (!File.Exists(filePath)) throw new ApplicationException("File not found.");
                XmlDocument doc = new XmlDocument();
                // A null resolver keeps Load from fetching external DTDs or entities the file
                // refers to.
                doc.XmlResolver = null;
                doc.Load(filePath);
                // With no XPath the first child element of the root is taken, e.g. a root holding
                // a single settings element yields that element.
                if (sectionXPath == null || sectionXPath.Length == 0) sectionXPath = "*";
                XmlElement xmlSection = doc.DocumentElement.SelectSingleNode(sectionXPath) as XmlElement;
                if (xmlSection == null) throw new ConfigurationException("Failed to locate the configuration section [" + sectionXPath + "] in file " + filePath);
                return new ConfigurationSection(xmlSection);
            }
            catch (Exception e)
            {
                // Every failure in the block, including the ConfigurationException thrown just
                // above, is rewrapped here with the file path, keeping only the original message
                // text.
                throw new ConfigurationException("Failed to load Configuration section from file " + filePath + "; Error: " + e.Message);
            }
        }
		
		public static ConfigurationSection CreateFromXmlElement(XmlElement sectionElement)
		{
			try
			{
				if(sectionElement == null) throw new ApplicationException("sectionElement parameter cannot be null");
				return new ConfigurationSection(sectionElement);
			}
			catch(Exception e)
			{
				throw new ConfigurationException("Failed to create ConfigurationSection from section Xml element. Error: " + e.Message);
			}
		}

        public static ConfigurationSection CreateFromXml(string xml)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                return new ConfigurationSection(doc.DocumentElement);
            }
            catch (Exception e)
            {
                throw new ConfigurationException("Failed to load Configuration section from Xml string; Error: " + e.Message);
            }
        }

        #region public methods and properties
        public XmlElement SectionElement
		{
			get{return _sectionElement;}
		}

		public string GetValue(string attribute)
		{
			// XmlElement.GetAttribute returns an empty string, not null, for a missing attribute.
			return _sectionElement.GetAttribute(attribute);
		}

		public string GetChildText(string childPath)
		{
			XmlNode node = _sectionElement.SelectSingleNode(childPath);
			// A missing node yields an empty string instead of null.
			if(node == null || node.InnerText == null) return "";
			else return node.InnerText;
		}

		public bool IsValueEqual(string attribute, string value, bool defaultValue)
		{
			if(value == null) return false;
			string attValue = this.GetValue(attribute);
			// A missing attribute yields defaultValue; a present one is compared
			// case-insensitively in the invariant culture, so "Yes" matches "YES".
			if(attValue == null || !_sectionElement.HasAttribute(attribute)) return defaultValue;
			if(value == null) return false;
			return attValue.ToUpper(Culture) == value.ToUpper(Culture);
		}

		public string GetString(string attribute)
		{	
			string value = _sectionElement.GetAttribute(attribute);
			return value == null ? "" : value;
		}

		public int GetInt(string attribute)
		{
			try
			{
				string value = GetString(attribute);
				// An empty or missing attribute gives 0, and unparsable text gives 0 through the
				// catch; e.g. "42" gives 42, "abc" gives 0.
				if(value == null || value.Length == 0) return 0;
				else return Convert.ToInt32(value, Culture);
			}
			catch
			{
				return 0;
			}
		}

		public double GetDouble(string attribute)
		{
			try
			{
				// XmlConvert uses XML Schema number format, so "1.5" parses, while "1,5" or empty
				// text throws and gives 0.
				return XmlConvert.ToDouble(GetString(attribute));
			}
			catch
			{
				return 0;
			}
		}

		public bool GetBool(string attribute)
		{
			try
			{
				// Lower-casing lets "True" pass XmlConvert, which accepts "true", "false", "1" and
				// "0"; anything else, a missing attribute included, gives false.
				return XmlConvert.ToBoolean(this.GetString(attribute).ToLower());
			}
			catch
			{
				return false;
			}
		}

		public DateTime GetDateTime(string attribute)
		{
			try			
			{
				string value = this.GetString(attribute);
				if(value == null || value.Length == 0) return DateTime.MinValue;
				// Empty and unparsable values both give DateTime.MinValue.
				return XmlConvert.ToDateTime(value);
			}
			catch
			{
				return DateTime.MinValue;
			}
		}

		public ConfigurationSectionCollection GetSubSections()
		{
			return GetSubSections("*");
		}

		public ConfigurationSectionCollection GetSubSections(string xpath)
		{
			try
			{
				ConfigurationSectionCollection list = new ConfigurationSectionCollection();
				XmlNodeList nodes = _sectionElement.SelectNodes(xpath);
				XmlElement element;
				foreach(XmlNode node in nodes)
				{
					element = node as XmlElement;
					if(element == null) continue; //ignore comments
					list.Add(new ConfigurationSection(element));
				}
				return list;
			}
			catch(Exception e)
			{
                // The failure and the XPath go to Ems.HandleException, then the original exception
                // is rethrown with its stack intact.
                Ems.HandleException(this, e, Ems.AsParams(xpath));
				throw;
			}
		}

		public ConfigurationSection FindSubSection(string xpath)
		{
			try
			{
				XmlNode node = _sectionElement.SelectSingleNode(xpath);
				// Returns null both when nothing matches and when the match is not an element,
				// such as an attribute or text node.
				if(node == null) return null;
				XmlElement element = node as XmlElement;
				if(element == null) return null;
				return new ConfigurationSection(element);
			}
			catch(Exception e)
			{
                Ems.HandleException(this, e, Ems.AsParams(xpath));
				throw;
			}
		}
		
		public void Apply(object configurableObject)
		{
			if(configurableObject == null) throw new  ConfigurationException("Apply method: input object cannot be null.");
			Type objectType = configurableObject.GetType();
			PropertyInfo pi;
			object valueObject;
            Type t;
			// Attributes with no matching property are skipped, so Type and Assembly attributes
			// are ignored unless the object has properties of those names.
			foreach(XmlAttribute xmlAtt in SectionElement.Attributes)
			{
				pi = ExceptionUtility.FindProperty(objectType, xmlAtt.Name);
				if(pi == null) continue;
				valueObject = null; //default value
				string entityDescr = "Attribute/Property=" + xmlAtt.Name + "; value=" + xmlAtt.Value + "; TargetType=" + pi.PropertyType.Name 
					+ "(in ConfigurationSection.Apply)";
				try
				{
					t = pi.PropertyType;
					// Enums parse by member name ignoring case; other types go through
					// Convert.ChangeType with the invariant culture, so numbers need a dot as
					// decimal separator.
					if(t.IsEnum) valueObject = Enum.Parse(t, xmlAtt.Value, true);
					else valueObject = Convert.ChangeType(xmlAtt.Value, pi.PropertyType, System.Globalization.CultureInfo.InvariantCulture); 
				}
				catch(Exception e)
				{
					// Conversion and assignment failures are reported separately, each naming the
					// attribute, its value and the target type.
					throw new ConfigurationException("Apply method failed to convert attribute value to target type: " + entityDescr + "; " + e.Message);
				}
				try
				{
					pi.SetValue(configurableObject, valueObject, null);
				}
				catch(Exception e)
				{
					throw new ConfigurationException("Apply method failed to set property value: " + entityDescr + " Error: " + e.Message);
				}
			
			}
		
		}

		public object CreateObject()
		{
			return CreateObject(null, null);
		}
		
		public object CreateObject(object owner)
		{
			return CreateObject(owner, null);
		}
		
		public object CreateObject(object owner, string lookupPath)
		{
			try
			{
				string assemblyName = "";
				string typeName = this.GetString(AttributeType);
				if(typeName.Length == 0) throw new ConfigurationException("Missing attribute " + AttributeType + "  in config section " + SectionElement.Name);
				//add support for assembly name in the Type string to allow for multiple objects of the same type within one config section
				int i = typeName.IndexOf(",");  //asemblyname should follow comma
				if(i >= 0)
				{
					// Everything after the first comma is the assembly, e.g. "Ns.Cls, MyAsm" gives
					// type "Ns.Cls" and assembly "MyAsm".
					assemblyName = typeName.Substring(i+1).Trim();
					typeName = typeName.Substring(0, i).Trim();
				}
				else assemblyName = this.GetString(AttributeAssembly);
				
				// E.g. Type="Ns.Cls" with no comma and no Assembly attribute fails here.
				if(assemblyName.Length == 0) throw new ConfigurationException("Assembly name not found in config section " + SectionElement.Name);

				//create object
				object targetObject = CreateInstance(assemblyName, typeName, lookupPath);
				// Apply runs before Configure, so an IConfigurable object already has its
				// attribute values set when it receives the owner and this section.
				this.Apply(targetObject);
                if (targetObject is IConfigurable) ((IConfigurable)targetObject).Configure(owner, this);
				return targetObject;
			}
			catch(Exception e)
			{
                Ems.HandleException(this, e, Ems.AsParams(owner));
				throw;
			}
		}
        #endregion

		#region private static methods
        private static object CreateInstance(string assemblyName, string typeName, string lookupPath)
		{
			try
			{
                // The name EMS is replaced by the full name of the assembly that contains this
                // class.
                if (assemblyName == "EMS") assemblyName = typeof(ConfigurationSection).Assembly.FullName;
                try
                {
                    return AppDomain.CurrentDomain.CreateInstanceAndUnwrap(assemblyName, typeName);
                }
                catch (FileNotFoundException ex)
                {
                    // Without a lookup path the load failure propagates; otherwise the reported
                    // file name plus ".dll" is tried under lookupPath, e.g. lookupPath "plugins"
                    // and file name "MyAsm" gives MyAsm.dll inside plugins.
                    if (lookupPath == null || lookupPath.Trim().Length == 0) throw;
                    string lookupFileName = Path.Combine(lookupPath, ex.FileName) + ".dll";
                    return Activator.CreateInstanceFrom(lookupFileName, typeName);
                }
			}
			catch(Exception e)
			{
				// Any failure, the fallback load included, is wrapped with the assembly and type
				// names and the original as inner exception.
				throw new ConfigurationException("Failed to create object from configuration file: Assembly=[" + assemblyName
					+ "] Type=[" + typeName + "]", e);
			}
		}

		/// <summary>
		/// The invariant culture keeps number parsing and case comparison independent of the
		/// machine's locale.
		/// </summary>
		private static CultureInfo Culture
		{
			get{return CultureInfo.InvariantCulture;}
		}
		#endregion

		#region private variables
		private XmlElement _sectionElement = null;
		#endregion
	}
}
