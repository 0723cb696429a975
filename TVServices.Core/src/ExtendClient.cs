/*
 * Fetches the channel list of a remote server over HTTP and turns each listed channel into a
 * Channel whose Provider is a stream address on that server. The server address comes from a
 * settings entry named after the suite or, without one, from the suite name itself, and every
 * request carries the same static sid value. Server names are kept in one lazily created static
 * list that callers fill and read through GetServers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Xml;
using System.Security.Cryptography;

namespace TVServices.Core
{
    public class ExtendClient
    {
        private static List<String> servers;
        private static String sid = "0000";

        private static String GetMD5(String sourceData)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] retVal = md5.ComputeHash(System.Text.Encoding.ASCII.GetBytes(sourceData));
            return BitConverter.ToString(retVal).Replace("-", "");
        }

        public static String GetSID()
        {
            return sid;
        }

        /// <summary>
        /// Creates the list on first call and returns that same instance afterwards, so changes
        /// made by one caller are seen by all.
        /// </summary>
        public static List<String> GetServers()
        {
            if(servers == null)
            {
                servers = new List<String>();
            }
            return servers;
        }

        /// <summary>
        /// Returns whatever channels were built before any error, so a network failure, a reply
        /// without stat ok or a malformed entry can each give an empty or shortened list; errors
        /// are only logged.
        /// </summary>
        public static List<Channel> GetAllChannels(ChannelSuite channelSuite)
        {
            List<Channel> channels = new List<Channel>();

            try
            {
                XmlNode sourceNode = SystemSettings.GetInstance().GetSettingNode("/Settings/RemoteTVSources/Source[@name=\"" + channelSuite.Name + "\"]");
                String url = null;
                if (sourceNode != null)
                {
                    url = sourceNode.Attributes["url"].InnerText;
                }
                if (sourceNode == null)
                {
                    url = "http://" + channelSuite.Name.Replace("[", "").Replace("]", "");
                }
                if (url != null)
                {
                    String channelListUri = url + "/service/services?method=channel.list&sid=" + sid;
                    WebClient client = new WebClient();
                    client.Encoding = UTF8Encoding.UTF8;

                    String chanResponse = client.DownloadString(channelListUri);
                    XmlDocument channels_xml = new XmlDocument();
                    channels_xml.LoadXml(chanResponse);
                    // Only a root rsp element whose stat attribute is ok is read; any other reply
                    // gives no channels.
                    if (channels_xml.SelectSingleNode("/rsp[@stat=\"ok\"]") != null)
                    {
                        XmlNodeList channelNodes = channels_xml.SelectNodes("/rsp/channels/*");
                        foreach (XmlNode channelNode in channelNodes)
                        {
                            String id = channelNode.SelectSingleNode("id").InnerText;
                            String name = channelNode.SelectSingleNode("name").InnerText;
                            String number = channelNode.SelectSingleNode("number").InnerText;
                            int type = int.Parse(channelNode.SelectSingleNode("type").InnerText);

                            Channel channel = new Channel();
                            // Remote ids are shifted by 100000, so remote id 7 becomes channel
                            // 100007.
                            channel.ID = 100000 + int.Parse(id);
                            channel.PreferredName = name;
                            channel.PreferredNumber = int.Parse(number);
                            channel.ServiceType = type;
                            channel.Enabled = true;
                            channel.SourceType = "Extend";
                            // The scheme is written in upper case, and the stream uses the NATIVE
                            // profile with the same sid.
                            channel.Provider = url.Replace("http://", "HTTP://") + "/service/services?method=channel.stream&profile=NATIVE&channel_id=" + id + "&sid=" + sid;
                            channels.Add(channel);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unable to query remote extend server:\n" + e.ToString());
            }
            return channels;

        }
    }
}
