using System;
using System.Configuration;
using System.Collections;

namespace PRINODOR.Configuration
{
	/// <summary>
    /// Collection of configuration sections.
	/// </summary>
	public class ConfigurationSectionCollection : CollectionBase
	{
		/// <summary>
		/// Initializes a new instance of ConfigurationSectionCollection
		/// </summary>
		internal ConfigurationSectionCollection()
		{
		}

		/// <summary>
		/// Gets a ConfigurationSection.
		/// </summary>
		public ConfigurationSection this[int index]  // Indexer declaration
		{
            // The cast assumes only ConfigurationSection items were added, which the typed Add and
            // Insert ensure.
            get { return (ConfigurationSection)base.List[index]; }
		}		
		
		/// <summary>
		/// Adds a ConfigurationSection to this collection.
		/// </summary>
		public void Add(ConfigurationSection section)
		{
			List.Add(section);
		}	

		/// <summary>
		/// Removes a ConfigurationSection from this collection.
		/// </summary>
		public void Remove(ConfigurationSection section)
		{
			List.Remove(section);
		}

		/// <summary>
		/// Inserts a ConfigurationSection into this collection.
		/// </summary>
		public void Insert(int index, ConfigurationSection section)
		{
			List.Insert(index, section);
		}

		/// <summary>
		/// Gets the index of an object inside this collection.
		/// </summary>
		public int IndexOf(ConfigurationSection section)
		{
			return List.IndexOf(section);
		}		
		
		/// <summary>
		/// Checks if the collection contains a specific ConfigurationSection.
		/// </summary>
		public bool Contains(ConfigurationSection section)
		{
			return List.Contains(section);
		}

		/// <summary>
		/// Copies this collection to an array
		/// </summary>
		public void CopyTo(ConfigurationSection[] array, int arrayIndex)
		{
			List.CopyTo(array, arrayIndex);
		}
	}
}
