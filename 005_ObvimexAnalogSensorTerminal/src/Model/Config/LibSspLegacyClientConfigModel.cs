/*
 * Reads an XML configuration that lists SSP entries, checks every attribute it uses, and turns
 * each SSP into a dictionary holding one ConfigElement per port type (RawData and Control).
 * ReadConfigFile empties the shared state, then fills configDict, ssplist and portlist while it
 * walks SSP and Port elements in document order. After that walk it creates the output
 * directories, relative to the executable's folder. It then rejects a file with no SSP, a repeated
 * SSP name or a port number used more than once anywhere in the file. Config and GetSspList return
 * the live lists, so they show data only after a successful ReadConfigFile call, and any later
 * read or Clear changes them in place.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml.XPath;
using Obvimex.AnalogSensorTerminal.Literals;
using Obvimex.AnalogSensorTerminal.Exception;

namespace Obvimex.AnalogSensorTerminal.Model.Config
{
    /// <summary>
    /// Configuration information
    /// </summary>
    class LibSspLegacyClientConfigModel
    {
        /// <summary>
        /// ConfigElement class.
        /// </summary>
        public class ConfigElement
        {
            /// <summary>
            /// Port No
            /// </summary>
            public int portNo = -1;

            /// <summary>
            /// Sampling Rate
            /// </summary>
            public uint rate = 0;

            /// <summary>
            /// Maximum number of lines(rows)
            /// </summary>
            public uint maxLine = 0;

            /// <summary>
            /// Output directory path
            /// </summary>
            public string dirPath = "";

            /// <summary>
            /// Maximum number of packets.
            /// </summary>
            public uint maxPacket = 0;

            /// <summary>
            /// Binary output directory path
            /// </summary>
            public string binDirPath = "";

            /// <summary>
            /// SSP name
            /// </summary>
            public string sspname = null;
        }

        /// <summary>
        /// Executable file path
        /// </summary>
        private string exeDirPath;

        /// <summary>
        /// Config
        /// </summary>
        public List<Dictionary<DataType, ConfigElement>> Config
        {
            // Returns the internal list itself, not a copy, so a later ReadConfigFile or Clear
            // changes what earlier callers hold.
            get { return configDict; }
        }

        /// <summary>
        /// SSP configuration information
        /// </summary>
        private List<Dictionary<DataType, ConfigElement>> configDict = new List<Dictionary<DataType, ConfigElement>>();

        /// <summary>
        /// SSP name list
        /// </summary>
        private List<string> ssplist = new List<string>();

        /// <summary>
        /// PORT list
        /// </summary>
        private List<int> portlist = new List<int>();

        /// <summary>
        /// Constructor
        /// </summary>
        public LibSspLegacyClientConfigModel()
        {
            // The entry assembly's file location; its directory becomes the base that
            // OutPutDirCheck uses to resolve relative output paths.
            string path = System.Reflection.Assembly.GetEntryAssembly().Location;
            // Stored once at construction, so every later ReadConfigFile call resolves relative
            // paths against the same folder.
            this.exeDirPath = Path.GetDirectoryName(path);
        }

        /// <summary>
        /// Configuration file read.
        /// </summary>
        /// <param Name="configXmlFilePath">Configuration file path</param>
        public void ReadConfigFile(string configXmlFilePath)
        {
            // Clearing first stops a second read from adding to the results of the first one. Any
            // exception later in this method leaves the lists partly filled until the next Clear.
            Clear();
            // File-access and XML-parsing errors from loading the document are thrown directly to
            // the caller; they are not wrapped in AstException.
            XPathDocument doc = new XPathDocument(configXmlFilePath);
            XPathNavigator nav = doc.CreateNavigator();
            // The descendant axis finds the first libSspLegacyClient element at any depth, so the
            // root element can have any name.
            XPathNavigator sspInfo = nav.SelectSingleNode("descendant::libSspLegacyClient");
            string currentName = null;
            var logger = LogManager.GetLogger("LogUser");

            if (sspInfo == null)
            {
                logger.Error(",Invalid Config file : " + configXmlFilePath);
                throw new AstException("Invalid Config file : " + configXmlFilePath);
            }

            // All SSP information
            XPathNodeIterator sspIterator = sspInfo.Select("SSP");
            if(sspIterator == null)
            {
                logger.Error(",Invalid Config file : " + configXmlFilePath);
                throw new AstException("Invalid Config file : " + configXmlFilePath);
            }

            // Each SSP element yields one dictionary, and configDict keeps those dictionaries in
            // the same order as the document.
            while (sspIterator.MoveNext())
            {
                Dictionary<DataType, ConfigElement> dict = new Dictionary<DataType, ConfigElement>();

                XPathNavigator sspName = sspIterator.Current.SelectSingleNode("@Name");
                if (sspName == null)
                {
                    logger.Error(",Name tag doesn't have attribute ");
                    throw new AstExceptionInvalidValue("Name tag doesn't have attribute ");
                }

                // Length counts UTF-16 characters, so a name must have 1 to 64 of them; an empty
                // Name attribute fails here.
                if (sspName.Value.Length > AstConst.SspNameLengthMax || sspName.Value.Length < AstConst.SspNameLengthMin)
                {
                    logger.Error(",The name length is invalid.");
                    throw new AstExceptionInvalidValue("The name length is invalid.");
                }

                // Each UTF-8 byte must lie between 0x21 and 0x7e, the printable ASCII range
                // without the space. For example "SSP_1" passes, while "SSP 1" fails on the space
                // (0x20). Any non-ASCII character fails as well, because all of its UTF-8 bytes
                // are 0x80 or higher.
                byte[] bname = Encoding.UTF8.GetBytes(sspName.Value);
                for(int i=0;i<bname.Length;i++)
                {
                    if(bname[i] < 0x21 || bname[i] > 0x7e)
                    {
                        logger.Error(",The name contains prohibited characters.");
                        throw new AstExceptionInvalidValue("The name contains prohibited characters.");
                    }
                }

                // The name is written into every ConfigElement of this SSP below, so each element
                // records which SSP it belongs to.
                currentName = sspName.Value;
                // The name is stored before the count check, so the 101st SSP raises the error
                // below after it has already been added.
                ssplist.Add(currentName);

                // RegSspMax is 100, so 100 SSP elements pass and a 101st raises an exception.
                if (ssplist.Count > AstConst.RegSspMax)
                {
                    logger.Error(",There are too many SSP informations.");
                    throw new AstException("There are too many SSP informations.");
                }
                // PORT information
                XPathNodeIterator portIterator = sspIterator.Current.Select("Port");
                if (portIterator == null)
                {
                    logger.Error(",Invalid Config file : " + configXmlFilePath);
                    throw new AstException("Invalid Config file : " + configXmlFilePath);
                }

                // PORT information All clear
                dict.Clear();
                // All PORT information all get clear.
                for (DataType i = DataType.RawData; i < DataType.DataTypeDim; i++)
                {
                    // Both port types get an entry before any Port element is read. The dictionary
                    // therefore always holds RawData and Control keys, with portNo -1, rate 0 and
                    // empty paths for any type the file leaves out.
                    dict[i] = new ConfigElement();
                    dict[i].sspname = currentName;
                }

                // Two Port elements of the same Type write to the same entry, so the later one
                // replaces the earlier values. Both numbers still go into portlist, and the
                // duplicate-number check therefore rejects a repeated number.
                while (portIterator.MoveNext())
                {
                    // PORT type determine
                    XPathNavigator porttype = portIterator.Current.SelectSingleNode("@Type");
                    if (porttype == null)
                    {
                        throw new AstExceptionInvalidValue("Port tag doesn't have Type attribute");
                    }

                    string strPortType = porttype.Value;
                    DataType portType = DataType.None;
                    uint defaultRate = 0;
                    // The Type attribute must match the enum member name exactly and in case:
                    // "RawData" or "Control". Any other text, such as "rawdata", ends up in the
                    // exception below.
                    if (strPortType == DataType.RawData.ToString())
                    {
                        portType = DataType.RawData;
                        // Only RawData has a default sampling rate of 48000. A Control port with
                        // no Rate attribute keeps a rate of 0.
                        defaultRate = 48000;
                    }
                    else if (strPortType == DataType.Control.ToString())
                    {
                        portType = DataType.Control;
                    }
                    else
                    {
                        throw new AstExceptionInvalidValue("Invalid port type : " + strPortType);
                    }

                    // PORT No
                    XPathNavigator portNo = portIterator.Current.SelectSingleNode("@No");
                    if (portNo == null)
                    {
                        logger.Error("," + porttype.Value + " port doesn't have No attribute");
                        throw new AstExceptionInvalidValue(porttype.Value + " port doesn't have No attribute");
                    }
                    int number;

                    try
                    {
                        // ValueAsInt throws on text that is not an integer, such as "abc" or
                        // "12.5", or that does not fit in an int. That failure is reported as
                        // AstExceptionInvalidValue, and the 0 to 65535 range is checked separately
                        // below.
                        number = portNo.ValueAsInt;
                    }
                    catch (System.Exception)
                    {
                        logger.Error("," + porttype.Value + " port " + portNo.Name + " is value of illegal (0 to 65535) : " + portNo.Value);
                        throw new AstExceptionInvalidValue(porttype.Value + " port " + portNo.Name + " is value of illegal (0 to 65535) : " + portNo.Value);
                    }

                    // Range check
                    if (AstConst.PortMin > number || AstConst.PortMax < number)
                    {
                        logger.Error("," + porttype.Value + " port " + portNo.Name + " is range of illegal (0 to 65535) : " + portNo.Value);
                        throw new AstExceptionInvalidRange(porttype.Value + " port " + portNo.Name + " is range of illegal (0 to 65535) : " + portNo.Value);
                    }

                    // Port No Add
                    dict[portType].portNo = number;
                    // portlist collects port numbers from all SSPs, so the duplicate check after
                    // the loop runs across the whole file and not just within one SSP.
                    portlist.Add(number);


                    // Sampling Rate
                    XPathNavigator rate = portIterator.Current.SelectSingleNode("@Rate");
                    if (rate == null)
                    {
                        // With no Rate attribute, the rate is the type default chosen above: 48000
                        // for RawData, 0 for Control.
                        dict[portType].rate = defaultRate;
                    }
                    else
                    {
                        try
                        {
                            // The checked cast turns a negative Rate such as "-1" into an
                            // OverflowException, which is reported as an invalid value. "0" is
                            // accepted, because no range is checked for the rate.
                            dict[portType].rate = checked((uint)rate.ValueAsInt);
                        }
                        catch (System.Exception)
                        {
                            logger.Error("," + porttype.Value + " port have invalid " + rate.Name + " : " + rate.Value);
                            throw new AstExceptionInvalidValue(porttype.Value + " port have invalid " + rate.Name + " : " + rate.Value);
                        }
                    }

                    // Text File Output Child tag
                    XPathNodeIterator outputIterator = portIterator.Current.Select("TextFileOutput");
                    // Binary File Output Child tag
                    XPathNodeIterator outputIteratorBin;
                    // Channel Child tag
                    XPathNodeIterator outputIteratorChannel;

                    // TextFileOutput is optional. Without it, maxLine stays 0 and dirPath stays
                    // empty, and OutPutDirCheck then skips the text directory for this port. If it
                    // appears more than once, the last one wins.
                    while (outputIterator.MoveNext())
                    {
                        XPathNavigator maxline = outputIterator.Current.SelectSingleNode("@MaxLine");
                        uint max = 0;

                        if (maxline == null)
                        {
                            logger.Error("," + porttype.Value + " port " + outputIterator.Current.Name + " doesn't have MaxLine attribute");
                            throw new AstExceptionInvalidValue(porttype.Value + " port " + outputIterator.Current.Name + " doesn't have MaxLine attribute");
                        }

                        try
                        {
                            // MinLineRows is compared with >=, so the accepted range is 1 to
                            // 1048576. For example, MaxLine="0" and MaxLine="1048577" both fail
                            // with AstExceptionInvalidRange.
                            max = (uint)maxline.ValueAsInt;
                        }
                        catch (System.Exception)
                        {
                            logger.Error("," + porttype.Value + " port " + outputIterator.Current.Name + " " + maxline.Name + " is value of illegal (1 to 1048576) : " + maxline.Value);
                            throw new AstExceptionInvalidValue(porttype.Value + " port " + outputIterator.Current.Name + " " + maxline.Name + " is value of illegal (1 to 1048576) : " + maxline.Value);
                        }

                        // Range check
                        if (AstConst.MinLineRows >= max || AstConst.MaxLineRows < max)
                        {
                            logger.Error("," + porttype.Value + " port " + outputIterator.Current.Name + " " + maxline.Name + " is range of illegal (1 to 1048576) : " + maxline.Value);
                            throw new AstExceptionInvalidRange(porttype.Value + " port " + outputIterator.Current.Name + " " + maxline.Name + " is range of illegal (1 to 1048576) : " + maxline.Value);
                        }


                        // The value is written only after it passes both the parse and the range
                        // check.
                        dict[portType].maxLine = max;

                        // Output directory path
                        XPathNavigator dirpath = outputIterator.Current.SelectSingleNode("@DirPath");
                        // An empty DirPath counts the same as a missing one, so every
                        // TextFileOutput must name a directory.
                        if (dirpath == null || dirpath.Value == "")
                        {
                            logger.Error("," + porttype.Value + " port " + outputIterator.Current.Name + " doesn't have DirPath attribute");
                            throw new AstExceptionInvalidValue(porttype.Value + " port " + outputIterator.Current.Name + " doesn't have DirPath attribute");
                        }

                        dict[portType].dirPath = dirpath.Value;
                    }

                    // Binary File Output Child tag
                    outputIteratorBin = portIterator.Current.Select("BinFileOutput");
                    // BinFileOutput follows the same rules as TextFileOutput: it is optional, the
                    // last one wins, and MaxPacket plus a non-empty DirPath are required when it
                    // is present.
                    while (outputIteratorBin.MoveNext())
                    {
                        XPathNavigator packet = outputIteratorBin.Current.SelectSingleNode("@MaxPacket");
                        uint maxpac = 0;

                        if (packet == null)
                        {
                            logger.Error("," + porttype.Value + " port " + outputIteratorBin.Current.Name + " doesn't have MaxPacket attribute");
                            throw new AstExceptionInvalidValue(porttype.Value + " port " + outputIteratorBin.Current.Name + " doesn't have MaxPacket attribute");
                        }

                        try
                        {
                            // MinPacketSize is compared with >=, so MaxPacket must be between 1
                            // and 1048576. "0" fails the range check below.
                            maxpac = (uint)packet.ValueAsInt;
                        }
                        catch (System.Exception)
                        {
                            logger.Error("," + porttype.Value + " port " + outputIteratorBin.Current.Name + " " + packet.Name + " is value of illegal (1 to 1048576) : " + packet.Value);
                            throw new AstExceptionInvalidValue(porttype.Value + " port " + outputIteratorBin.Current.Name + " " + packet.Name + " is value of illegal (1 to 1048576) : " + packet.Value);
                        }

                        // Range check
                        if (AstConst.MinPacketSize >= maxpac || AstConst.MaxPacketSize < maxpac)
                        {
                            logger.Error("," + porttype.Value + " port " + outputIteratorBin.Current.Name + " " + packet.Name + " is range of illegal (1 to 1048576) : " + packet.Value);
                            throw new AstExceptionInvalidRange(porttype.Value + " port " + outputIteratorBin.Current.Name + " " + packet.Name + " is range of illegal (1 to 1048576) : " + packet.Value);
                        }


                        dict[portType].maxPacket = maxpac;

                        // Output directory path
                        XPathNavigator dirpath = outputIteratorBin.Current.SelectSingleNode("@DirPath");
                        if (dirpath == null || dirpath.Value == "")
                        {
                            logger.Error("," + porttype.Value + " port " + outputIteratorBin.Current.Name + " doesn't have DirPath attribute");
                            throw new AstExceptionInvalidValue(porttype.Value + " port " + outputIteratorBin.Current.Name + " doesn't have DirPath attribute");
                        }

                        // A non-empty binDirPath is what makes OutPutDirCheck create the binary
                        // output directory for this port.
                        dict[portType].binDirPath = dirpath.Value;
                    }

                    // CHANNEL No, name
                    outputIteratorChannel = portIterator.Current.Select("Channel");
                    while (outputIteratorChannel.MoveNext())
                    {
                        XPathNavigator channelNo = outputIteratorChannel.Current.SelectSingleNode("@No");
                        ushort chNo = 0;

                        if (channelNo == null)
                        {
                            logger.Error("," + porttype.Value + " port child tag " + outputIteratorChannel.Current.Name + " doesn't have No attribute");
                            throw new AstExceptionInvalidValue(porttype.Value + " port child tag " + outputIteratorChannel.Current.Name + " doesn't have No attribute");
                        }

                        try
                        {
                            // Text that cannot be parsed as an integer is reported as
                            // AstExceptionInvalidRange, not InvalidValue as for the other
                            // attributes.
                            chNo = (ushort)channelNo.ValueAsInt;
                        }
                        catch (System.Exception)
                        {
                            logger.Error("," + porttype.Value + " port have invalid Channel No : " + channelNo.Value);
                            throw new AstExceptionInvalidRange(porttype.Value + " port have invalid Channel No : " + channelNo.Value);
                        }
                    }
                }

                // Error at "Control" Port number not found.
                if (dict[DataType.Control].portNo == -1)
                {
                    // Every SSP must define a Control port, which shows up as portNo no longer -1.
                    // A RawData port is optional.
                    logger.Error(",Can't find Control port entry : " + configXmlFilePath);
                    throw new AstExceptionInvalidType("Can't find Control port entry : " + configXmlFilePath);
                }
                // A dictionary is added only after all of its ports pass validation, but an
                // exception on a later SSP leaves the earlier ones in configDict.
                configDict.Add(dict);
            }

            // Output directory existence check
            OutPutDirCheck();

            // This check runs after OutPutDirCheck, so a file with no SSP elements fails here
            // without creating any directory.
            if (ssplist.Count == 0)
            {
                logger.Error(",Invalid Config file : " + configXmlFilePath);
                throw new AstException("Invalid Config file : " + configXmlFilePath);
            }

            // SSP name duplication check
            if (DuplicateCheckString(ssplist) == false)
            {
                // Directories have already been created by this point, so a duplicate name or port
                // number is rejected only after output folders exist on disk.
                logger.Error(",Senspider name is duplicated. ");
                throw new AstExceptionInvalidValue("Senspider name is duplicated. ");
            }

            if (DuplicateCheckInt(portlist) == false)
            {
                logger.Error(",Port number is duplicated. ");
                throw new AstExceptionInvalidValue("Port number is duplicated. ");
            }
            // This line is reached only when every check has passed; the count shown is the number
            // of SSP entries read.
            logger.Info(",XML Read Success. Senspider " + ssplist.Count + " devices.");
        }

        /// <summary>
        /// Returns a list of SSPs registered in the configuration file.
        /// </summary>
        /// <returns>SSP list</returns>
        public List<string> GetSspList()
        {
            // Returns the live internal list, in document order.
            return ssplist;
        }

        /// <summary>
        /// Clear
        /// </summary>
        public void Clear()
        {
            // Empties all three collections together, so no list keeps data from an earlier read.
            this.configDict.Clear();
            this.ssplist.Clear();
            this.portlist.Clear();
        }

        /// <summary>
        /// Directory existence check of output destination
        /// </summary>
        private void OutPutDirCheck()
        {
            // Current working directory save
            var savedCurrentDir = Directory.GetCurrentDirectory();
            // Relative DirPath values are resolved against the executable's folder, not the
            // caller's working directory. The current directory is shared by the whole process, so
            // other code running at the same time sees this change until the finally block
            // restores it.
            Directory.SetCurrentDirectory(this.exeDirPath);
            var logger = LogManager.GetLogger("LogUser");

            try
            {
                // Visits both port-type entries of every SSP, including a RawData entry that the
                // file never defined.
                this.configDict.ForEach(dict =>
                {
                    foreach (var key in dict.Keys)
                    {
                        string texDir = dict[key].dirPath;
                        string binDir = dict[key].binDirPath;
                        string errortext = "Can't access " + key.ToString() + " port";

                        // An empty path means no output of that kind was configured, so nothing is
                        // created.
                        if (texDir != "")
                        {
                            try
                            {
                                // CreateDirectory also creates any missing parent folders and does
                                // nothing if the directory already exists.
                                Directory.CreateDirectory(texDir);
                            }
                            catch (System.Exception)
                            {
                                logger.Error("," + errortext + " TextFileOutput directory " + texDir);
                                // Any I/O or permission failure is reported as an AstException
                                // that names the port type and the path. Directories created
                                // before the failure remain on disk.
                                throw new AstException(errortext + " TextFileOutput directory " + texDir);
                            }
                        }

                        if (binDir != "")
                        {
                            try
                            {
                                Directory.CreateDirectory(binDir);
                            }
                            catch (System.Exception)
                            {
                                logger.Error("," + errortext + " BinFileOutput directory " + binDir);
                                throw new AstException(errortext + " BinFileOutput directory " + binDir);
                            }
                        }
                    }
                });
            }
            finally
            {
                // Restore the current working directory
                Directory.SetCurrentDirectory(savedCurrentDir);
            }
        }

        /// <summary>
        /// Duplicate check.
        /// </summary>
        /// <param Name="list">List to check</param>
        /// <returns></returns>
        public bool DuplicateCheckString(List<string> list)
        {
            // Starts as true, so an empty list counts as having no duplicates.
            bool ret = true;
            var set = new HashSet<string>();

            foreach (var item in list)
            {
                // HashSet.Add returns false for a value already present. For ["a","b","a"] it
                // fails on the third item and the method returns false. The default string
                // comparer is ordinal and case-sensitive, so "SSP" and "ssp" count as different
                // names.
                if (set.Add(item) == false)
                {
                    ret = false;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Duplicate check.
        /// </summary>
        /// <param Name="list">List to check</param>
        /// <returns></returns>
        public static bool DuplicateCheckInt(List<int> list)
        {
            // Same approach as DuplicateCheckString: for [5000, 5001, 5000] the second 5000 makes
            // Add return false, and the method returns false.
            bool ret = true;
            var set = new HashSet<int>();

            foreach (var item in list)
            {
                if (set.Add(item) == false)
                {
                    ret = false;
                    break;
                }
            }

            return ret;
        }
    }
}
