/*
 * Loads a channel lineup, rewrites an XMLTV guide to match it, saves the guide and writes a
 * provider config file. The lineup dictionary, keyed by channel id, is filled first and drives
 * every later step. The display-name pass sets each channel's Found flag and groups channels by
 * provider. The later steps depend on that: one adds guide entries for unfound channels, and the
 * config writer lists the provider groups.
 */
using System.Collections.Generic;
using System.IO;
using System.Data;
using System;
using System.Xml;

// Parse SD Lineup XML File
// Parse XMLTV
// Add data missing on XMLTV with correct channel definitions
namespace OrbGuider
{
    class Program
    {
        Dictionary<string, Channel> channelLineUp;
        /// <summary>
        /// Provider suffix (as it appears, including the trailing ":-") mapped to channels keyed by
        /// virtual number.
        /// </summary>
        Dictionary<string, Dictionary<int, Channel>> channelProviders;
        private XmlDocument xmlTV;

        private Program()
        {
            channelLineUp = new Dictionary<string, Channel>();
            channelProviders = new Dictionary<string, Dictionary<int, Channel>>();
        }
        static int Main(string[] args)
        {
            try
            {
                // Any other argument count prints usage. Any exception below, such as a bad file
                // or a duplicate channel id, is printed and also returns -1.
                if (args.Length == 3)
                {
                    return new Program().Main(args[0], args[1], args[2]);
                }
                else
                {
                    System.Console.Out.WriteLine("Usage: >OrbGuider.exe QuickGuideLineUpFile InputXMTVFile OutputXMTVFile");
                    return -1;
                }
            }
            catch (Exception e)
            {
                System.Console.Out.WriteLine(e.ToString());
                return -1;
            }
        }

        private void LoadLineup(string lineUpXmlFile)
        {
            // Read Lineup file
            DataSet xmlLineUp = new DataSet("Lineup");
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            readerSettings.DtdProcessing = DtdProcessing.Ignore;
            readerSettings.XmlResolver = null;
            using (XmlReader reader = XmlReader.Create(lineUpXmlFile, readerSettings))
            {
                xmlLineUp.ReadXml(reader, XmlReadMode.Auto);
            }
            // Each row of the "channel" table becomes one Channel. A repeated channelID makes Add
            // throw, and a non-numeric virtualchannel makes Parse throw.
            DataTable channels = xmlLineUp.Tables["channel"];
            foreach (DataRow row in channels.Rows)
            {
                string id = row["channelID"].ToString();
                string name = row["name"].ToString();
                int virtualNumber = int.Parse(row["virtualchannel"].ToString());
                int offset = 0;
                // A missing offset column, an empty value or non-numeric text all fall back to an
                // offset of 0.
                try
                {
                    offset = int.Parse(row["offset"].ToString());
                }
                catch
                {
                    offset = 0;
                }
                Channel channel = new Channel(id, name, virtualNumber, offset);
                channelLineUp.Add(id, channel);
            }
        }

        private void FixChannelsIds()
        {
            // Fix channels
            XmlNodeList channels = xmlTV.SelectNodes("/tv/channel");
            foreach (XmlNode channel in channels)
            {
                string id = channel.Attributes["id"].Value;
                // Guide channels absent from the lineup are left untouched.
                if (!channelLineUp.ContainsKey(id))
                    continue;

                string virtualNumber = channelLineUp[id].VirtualNumber.ToString();
                channelLineUp[id].Found = true;

                XmlNodeList displayNameNodes = channel.SelectNodes("display-name");
                foreach (XmlNode displayName in displayNameNodes)
                {
                    string innerText = displayName.InnerText;
                    // A name ending in ":-" carries a provider after its last space. For example,
                    // "News One X:-" gives provider "X:-" and original name "News One". The first
                    // channel stored under a given provider and virtual number wins, and later
                    // ones are ignored.
                    if (innerText.EndsWith(":-"))
                    {
                        int lastSpace = innerText.LastIndexOf(' ');
                        if (lastSpace != -1)
                        {
                            string provider = innerText.Substring(lastSpace+1);
                            string originalDisplayName = innerText.Substring(0, lastSpace);
                            if (!channelProviders.ContainsKey(provider))
                            {
                               channelProviders.Add(provider, new Dictionary<int, Channel>());
                            }
                            Dictionary<int, Channel> providerChannels = channelProviders[provider];
                            if (!providerChannels.ContainsKey(channelLineUp[id].VirtualNumber))
                            {
                                channelLineUp[id].OriginalDisplayName = originalDisplayName;
                                providerChannels.Add(channelLineUp[id].VirtualNumber, channelLineUp[id]);
                            }
                        }
                    }
                    // The first word, or the whole text if there is no space, is treated as the
                    // old channel number. Every occurrence of it in the name is replaced. With
                    // virtual number 12, "5 ABC" becomes "12 ABC".
                    int firstSpace = innerText.IndexOf(' ');
                    if (firstSpace != -1)
                    {
                        innerText = innerText.Substring(0, firstSpace);
                    }
                    displayName.InnerText = displayName.InnerText.Replace(innerText, virtualNumber);
                }
            }
        }

        private void AddChannelsWithNoGuideData()
        {
            // Add channels with no data
            foreach (var channel in channelLineUp.Values)
            {

                // Each new element is prepended under /tv, so these entries end up ahead of
                // existing channels, in reverse iteration order. Each entry gets two display
                // names: the bare number and "number name".
                if (!channel.Found)
                {
                    XmlNode channelElement = xmlTV.CreateElement("channel");
                    XmlAttribute idAttribute = xmlTV.CreateAttribute("id");
                    idAttribute.Value = channel.Id;
                    channelElement.Attributes.Append(idAttribute);
                    XmlNode displayName = xmlTV.CreateElement("display-name");
                    displayName.InnerText = channel.VirtualNumber.ToString();
                    channelElement.AppendChild(displayName);
                    displayName = xmlTV.CreateElement("display-name");
                    displayName.InnerText = channel.VirtualNumber.ToString() + " " + channel.Name;
                    channelElement.AppendChild(displayName);
                    xmlTV.SelectSingleNode("/tv").PrependChild(channelElement);
                }
            }
        }

        private void FixLineupSchedule()
        {
            // Add offset
            foreach (var id in channelLineUp.Keys)
            {
                Channel channel = channelLineUp[id];
                // Only channels with a nonzero offset have their programmes shifted. Both start
                // and stop move by the same number of hours.
                if (channel.Offset != 0)
                {
                    XmlNodeList programNodes = xmlTV.SelectNodes(string.Format("/tv/programme[@channel='{0}']", id));
                    foreach (XmlNode program in programNodes)
                    {
                        DateTime dt = CreateFromString(program.Attributes["start"].Value);
                        // AddHours rolls across day boundaries: an hour of 23 with offset 2
                        // becomes hour 01 of the next day. Negative offsets move times earlier.
                        dt = dt.AddHours(channel.Offset);
                        program.Attributes["start"].Value = DateTimeToString(dt);
                        dt = CreateFromString(program.Attributes["stop"].Value);
                        dt = dt.AddHours(channel.Offset);
                        program.Attributes["stop"].Value = DateTimeToString(dt);
                    }
                }
            }

        }

        private void WriteConfigFile()
        {
            // The file is created in the current working directory and overwrites any existing
            // file.
            using (TextWriter writer = File.CreateText(Path.Combine(Directory.GetCurrentDirectory(), "orbguider.config")))
            {
                // Each provider gets its own block of fixed header lines and its lineup name,
                // followed by its channels.
                foreach (string provider in channelProviders.Keys)
                {
                    writer.WriteLine("username: guide_user");
                    writer.WriteLine("password: <password>");
                    writer.WriteLine("timezone: UTC");
                    writer.WriteLine(string.Format("lineup:   {0}", provider));
                    Dictionary<int, Channel> channels = channelProviders[provider];
                    // Channels are written in ascending virtual-number order. Only numbers 0
                    // through 999 are scanned, so channels outside that range are omitted.
                    for (int i = 0; i < 1000; i++)
                    {
                        if (channels.ContainsKey(i))
                        {
                            Channel channel = channels[i];
                            writer.WriteLine(string.Format("channel: {0}    //  {1}", channel.OriginalDisplayName, i));
                        }
                    }
                }
            }
        }

        private string DateTimeToString(DateTime dateTime)
        {
            // " UTC" is copied literally. Whatever zone suffix the input had is replaced by this
            // text.
            return dateTime.ToString("yyyyMMddHHmmss UTC");
        }

        private DateTime CreateFromString(string stringDate)
        {
            // Only the first 14 characters (yyyyMMddHHmmss) are read. Anything after them, such as
            // a zone offset, is ignored, and the result is labelled UTC.
            int year = int.Parse(stringDate.Substring(0, 4));
            int month = int.Parse(stringDate.Substring(4, 2));
            int day = int.Parse(stringDate.Substring(6, 2));
            int hour = int.Parse(stringDate.Substring(8, 2));
            int minute = int.Parse(stringDate.Substring(10, 2));
            int second = int.Parse(stringDate.Substring(12, 2));
            return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc);
        }

        private int Main(string lineUpXmlFile, string xmlTVFile, string outputXMLTVFile)
        {
            // The lineup must be loaded before the guide is processed, because every later step
            // looks channels up in it.
            LoadLineup(lineUpXmlFile);
            
            xmlTV = new XmlDocument();
            xmlTV.XmlResolver = null;
            xmlTV.Load(xmlTVFile);

            // This must run before AddChannelsWithNoGuideData, which relies on the Found flags,
            // and before WriteConfigFile, which relies on the provider groups.
            FixChannelsIds();

            AddChannelsWithNoGuideData();

            FixLineupSchedule();

            // The guide is saved before the config file is written. A failure while writing the
            // config still leaves the output guide in place, and the exception is reported with
            // -1.
            xmlTV.Save(outputXMLTVFile);

            WriteConfigFile();

            return 0;
        }
    }
}
