/*
 * Holds the updater's settings (device address, manifest path, telnet port and search address)
 * with built-in defaults, and saves or loads them as XML through XmlSerializer in an .ini-named
 * file beside the executable. Saving and loading report any failure as false rather than throwing.
 */
using System.IO;
using System.Xml.Serialization;
using System.Reflection;

namespace BigPad2_LANUpdater
{
    /// <summary>
    /// XmlSerializer builds the loaded copy through the parameterless constructor, so any element
    /// missing from the file keeps its default.
    /// </summary>
    public class mySetting
    {
        public string ipaddress { get; set; }
        public string manifestPath { get; set; }
        public string settingfilename { get; set; }
        public ushort telnetPort { get; set; }
        public string searchAddress { get; set; }
        public mySetting()
        {
            ipaddress = "192.168.150.2";
            manifestPath = "manifest.txt";
            // The executable's folder plus the fixed file name.
            settingfilename = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\BigPad2_LANUpdater.ini";
            telnetPort = 10008;
            searchAddress = "255.255.255.255";
        }
        public bool saveToFile()
        {
            bool retvalue = true;
            XmlSerializer sioXml = new XmlSerializer(typeof(mySetting));
            try
            {
                // FileMode.Create replaces any existing file, and every public property,
                // settingfilename included, is written.
                using (FileStream fs = new FileStream(settingfilename, FileMode.Create))
                {
                    sioXml.Serialize(fs, this);
                }
            }
            catch
            {
                retvalue = false;
            }
            return retvalue;
        }
        public bool loadFromFile()
        {
            bool retvalue = true;
            XmlSerializer sioXml = new XmlSerializer(typeof(mySetting));
            try
            {
                if (File.Exists(settingfilename))
                {
                    using (FileStream fs = new FileStream(settingfilename, FileMode.Open))
                    {
                        // Only the address, manifest path, port and search address are copied.
                        // settingfilename keeps the value computed in the constructor.
                        mySetting temp = (mySetting)sioXml.Deserialize(fs);
                        ipaddress = temp.ipaddress;
                        manifestPath = temp.manifestPath;
                        telnetPort = temp.telnetPort;
                        searchAddress = temp.searchAddress;
                    }
                }
                else
                {
                    // With no settings file, the defaults set in the constructor stay in place.
                    retvalue = false;
                }
            }
            catch
            {
                retvalue = false;
            }

            return retvalue;
        }
    }
}
