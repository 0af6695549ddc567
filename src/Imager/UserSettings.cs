using System;
using System.IO;
using System.Xml;

namespace Valvinex.Imager
{
	/// <summary>
	/// Settings kept between runs in one XML file per user. Every setter saves at once and every
	/// read goes to the file, so any instance sees what another one saved.
	/// </summary>
	public class UserSettings
	{
		private static readonly object fileLock = new object();

		/// <summary>
		/// The settings file, under the user's application data folder
		/// </summary>
		public static string FileName
		{
			get
			{
				return Path.Combine(Path.Combine(Environment.GetFolderPath(
					Environment.SpecialFolder.ApplicationData), "Valvinex"), "UserSettings.xml");
			}
		}

		/// <summary>
		/// Folder for the dark frames
		/// </summary>
		public string DarkDir
		{
			get { return GetValue("DarkDir") ?? Path.Combine(homeDir, "Valvinex Darks"); }
			set { SetValue("DarkDir", value); }
		}

		/// <summary>
		/// Folder for the saved images
		/// </summary>
		public string ImageDir
		{
			get { return GetValue("ImageDir") ?? Path.Combine(homeDir, "Valvinex Images"); }
			set { SetValue("ImageDir", value); }
		}

		/// <summary>
		/// Last exposure time in seconds, 1 when never set
		/// </summary>
		public double Exposure
		{
			get { return double.Parse(GetValue("Exposure") ?? "1"); }
			set { SetValue("Exposure", value.ToString("R")); }
		}

		/// <summary>
		/// Serial port number of the telescope, 1 when never set
		/// </summary>
		public int Com
		{
			get { return int.Parse(GetValue("Com") ?? "1"); }
			set { SetValue("Com", value.ToString()); }
		}

		/// <summary>
		/// Telescope focal length in mm, 0 when never set
		/// </summary>
		public int FocalLeng
		{
			get { return int.Parse(GetValue("FocalLeng") ?? "0"); }
			set { SetValue("FocalLeng", value.ToString()); }
		}

		private static string homeDir
		{
			get { return Environment.GetFolderPath(Environment.SpecialFolder.Personal); }
		}

		/// <summary>
		/// Returns the value saved under the key, or null when it was never set
		/// </summary>
		public string GetValue(string key)
		{
			lock (fileLock)
			{
				XmlElement setting = find(load(), key);
				return setting == null ? null : setting.GetAttribute("value");
			}
		}

		/// <summary>
		/// Saves the value under the key
		/// </summary>
		public void SetValue(string key, string value)
		{
			lock (fileLock)
			{
				XmlDocument doc = load();
				XmlElement setting = find(doc, key);
				if (setting == null)
				{
					setting = doc.CreateElement("Setting");
					setting.SetAttribute("key", key);
					doc.DocumentElement.AppendChild(setting);
				}
				setting.SetAttribute("value", value);
				Directory.CreateDirectory(Path.GetDirectoryName(FileName));
				doc.Save(FileName);
			}
		}

		private static XmlDocument load()
		{
			XmlDocument doc = new XmlDocument();
			if (File.Exists(FileName))
				doc.Load(FileName);
			else
				doc.AppendChild(doc.CreateElement("UserSettings"));
			return doc;
		}

		private static XmlElement find(XmlDocument doc, string key)
		{
			foreach (XmlElement setting in doc.DocumentElement.GetElementsByTagName("Setting"))
			{
				if (setting.GetAttribute("key") == key)
					return setting;
			}
			return null;
		}
	}
}
