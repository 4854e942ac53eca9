/*
 * Stores a flat string dictionary in an XML file as a section element holding add elements with
 * key and value attributes, and compares two such dictionaries. Load parses the file and passes
 * the document to GetConfig, which finds the section element and builds the dictionary with the
 * configuration section handler. A missing file, unreadable XML or missing section yields null
 * instead of an exception. Save writes the same layout that Load reads.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace ParametersControl
{
	public static class DictionaryFactory
	{
		public static IDictionary Load(string fileName
			, string sectionName)
		{
			if (!File.Exists(fileName))
			{
				return null;
			}
			XmlTextReader xmlReader;
			try
			{
				xmlReader = new XmlTextReader(fileName);
				// Setting the resolver to null stops external DTDs and entities from being fetched
				// while parsing.
				xmlReader.XmlResolver = null;
			}
			catch (Exception)
			{
				return null;
			}
			XmlDocument dicoFile = new XmlDocument();
			dicoFile.XmlResolver = null;
			try
			{
				dicoFile.Load(xmlReader);
			}
			catch (Exception)
			{
				dicoFile = null;
			}
			xmlReader.Close();

			return GetConfig(sectionName, dicoFile);
		}

		public static void Save(IDictionary dico
			, string filename
			, string sectionName)
		{
			XmlTextWriter textWriter = null;
			try
			{
				textWriter = new XmlTextWriter(filename, System.Text.Encoding.UTF8);
				textWriter.Formatting = Formatting.Indented;
				textWriter.WriteStartDocument(true);
				textWriter.WriteStartElement(sectionName); // <TestSection>;

				foreach (string key in dico.Keys)
				{
					textWriter.WriteStartElement("add"); // <add>
					textWriter.WriteAttributeString("key", key); // key="dazdaz">
					textWriter.WriteAttributeString("value", (string)dico[key]); // value="dzadazd">
					textWriter.WriteEndElement();
				}
				textWriter.WriteEndElement();
				textWriter.WriteEndDocument();
				textWriter.Flush();
				textWriter.Close();
			}
			catch (Exception exp)
			{
				throw new Exception("Save Error - " + exp.Message);
			}
			finally
			{
				if (textWriter != null)
				{
					textWriter.Close();
				}
			}
		}

		public static bool Compare(IDictionary origin
			, IDictionary target)
		{
			// Two nulls count as equal; a null against a dictionary does not.
			if (target == null || origin == null)
			{
				return (target == origin);
			}

			if (target.Count != origin.Count)
			{
				return false;
			}

			try
			{
				// With equal counts, a matching value for every origin key decides equality; a
				// non-string value fails the cast and lands in the catch as false.
				foreach (string key in origin.Keys)
				{
					if ((string)origin[key] != (string)target[key])
					{
						return false;
					}
				}

				return true;
			}
			catch (Exception)
			{
				// Error when browsing the structurse
				return false;
			}
		}

		static private IDictionary GetConfig(string elementName, XmlDocument dicoFile)
		{
			if (dicoFile == null)
			{
				return null;
			}

			XmlNodeList nodes;
			try
			{
				nodes = dicoFile.GetElementsByTagName(elementName);

				foreach (XmlNode node in nodes)
				{
					// The first element whose local name equals the section name is used, and
					// later matches are ignored.
					if (node.LocalName == elementName)
					{
						System.Configuration.DictionarySectionHandler sectionHandler = new System.Configuration.DictionarySectionHandler();
						return sectionHandler.Create(null, null, node) as IDictionary;
					}
				}
			}
			catch (Exception)
			{
				return null;
			}

			return null;
		} // End GetConfig
	} // End class DictionaryFactory
} // End ParametersControl
