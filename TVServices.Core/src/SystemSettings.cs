/*
 * Loads the program's settings.xml once per process into one shared XmlDocument, finding its
 * folder through a registry value, and also records the folder that holds this assembly. Reads go
 * through GetSetting, which caches each xpath's string result on first lookup, while GetSettings,
 * GetSettingNode and GetDocument hand out the live document and skip the cache. SetSetting changes
 * existing nodes and the cache, and nothing reaches disk until Save rewrites the whole file.
 * GetCountryName maps the user's Windows nation id to an English name through a table built on its
 * first call.
 */
using System;
using System.Xml;
using System.Reflection;
using System.Collections;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace TVServices.Core
{
  public class SystemSettings
  {
    const int	LOCALE_SENGCOUNTRY = 0x1002;
    /// <summary>
    /// Passed to GetUserGeoID so that it returns a nation-level geographic id rather than one for a
    /// region or city.
    /// </summary>
    const int	GEOCLASS_NATION = 16;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetLocaleInfo(int Locale, int LCType, [In, MarshalAs(UnmanagedType.LPWStr)]string lpLCData, int cchData);
    /// <summary>
    /// Win32 call that returns the current user's geographic id for the given class; GetCountryName
    /// uses it to look up countryCodes.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetUserGeoID(int GeoClass);
    
    /// <summary>
    /// Stays null until the first GetCountryName call fills it. Keys are boxed ints, so lookups
    /// must also use int keys.
    /// </summary>
    private Hashtable countryCodes;

    /// <summary>
    /// Private, so the static singleton field is the only instance. Instance field initializers run
    /// before this body, so settingsDocument already exists when Load is called below.
    /// </summary>
    private SystemSettings()
    {
      // Opens the key read-only. The second path below is where Windows redirects HKLM\Software
      // keys written by 32-bit programs on 64-bit Windows.
      RegistryKey hardwareKey = Registry.LocalMachine.OpenSubKey("Software\\Norrinix\\WinTV7", false);
      if (hardwareKey == null)
        hardwareKey = Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\Norrinix\\WinTv7", false);
      // The fixed default is used only when the key exists but has no DataDirectory value. If
      // neither key opened, hardwareKey is null here and this call throws. A value that is not a
      // string makes the cast throw.
      _dataDirectory = (string)hardwareKey.GetValue("DataDirectory", @"C:\Users\Public\WinTV\");
      // Ensures a trailing separator so that plain concatenation builds file paths, e.g. "D:\Data"
      // becomes "D:\Data\" and Save writes "D:\Data\settings.xml".
      if (!_dataDirectory.EndsWith("\\"))
        _dataDirectory += "\\";
      // The key is needed only for the one value, so it is closed before the settings file is
      // read.
      hardwareKey.Close();
      // Throws if the file is missing or is not well-formed XML. Since the constructor runs from
      // the static initializer, callers see that as a TypeInitializationException on first use of
      // the class.
      settingsDocument.Load(_dataDirectory + "settings.xml");

      // Full path of the module file of this assembly; everything from the last directory
      // separator onward is cut off to leave its folder.
      _installDirectory = Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
      // For example "C:\App\bin\Core.dll" becomes "C:\App\bin". If the name held no separator,
      // LastIndexOf would return -1 and Substring would throw.
      _installDirectory = _installDirectory.Substring(0, _installDirectory.LastIndexOf(System.IO.Path.DirectorySeparatorChar));
      // The cut above always drops the final separator, so this puts it back, giving
      // "C:\App\bin\".
      if (!_installDirectory.EndsWith("\\")) _installDirectory += "\\";
    }
    #region fields
    /// <summary>
    /// The single in-memory copy of settings.xml. Every reader and writer shares it, and it reaches
    /// disk only through Save.
    /// </summary>
    private XmlDocument settingsDocument = new XmlDocument();
    /// <summary>
    /// Maps the exact xpath text to the string GetSetting returned. Two different xpaths that
    /// select the same node are cached separately.
    /// </summary>
    private Hashtable settingsCache = new Hashtable();
    /// <summary>
    /// Built during type initialization, so the registry and settings.xml are read before any
    /// member of this class can be used.
    /// </summary>
    private static SystemSettings singleton = new SystemSettings();
    private string _installDirectory = "";
    private string _dataDirectory = "";
    
    #endregion

    #region singleton
    public static SystemSettings GetInstance()
    {
      // Always returns the same instance, so the document and cache are shared by all callers in
      // the process.
      return singleton;
    }
    #endregion
    #region methods
    #region xml read/write

    /// <summary>
    /// Retrieves a property value as string.
    /// </summary>
    /// <param name="xpath">The name of the setting</param>
    /// <returns>value of setting (empty string if setting doesnt exists)</returns>
    public string GetSetting(string xpath)
    {
      // A missing node yields "", and that "" is cached for this xpath just like a real value.
      return GetSetting(xpath, "");
    }

    public XmlNodeList GetSettings(string xpath)
    {
      // Reads the document directly, bypassing settingsCache. Nodes changed through these results
      // do not update strings already cached by GetSetting.
      return settingsDocument.SelectNodes(xpath);
    }

    public XmlNode GetSettingNode(string xpath)
    {
      // Returns the first match in document order, or null. Editing this node does not refresh any
      // cached value for its xpath.
      return settingsDocument.SelectSingleNode(xpath);
    }

    public string GetDataDirectory()
    {
      return _dataDirectory;
    }
    
    public string GetInstallDirectory()
    {
      return _installDirectory;
    }

    /// <summary>
    /// Returns the live document, not a copy. Changes made through it are written by Save but are
    /// not seen by GetSetting for xpaths it has already cached.
    /// </summary>
    public XmlDocument GetDocument()
    {
      return settingsDocument;
    }

    /// <summary>
    /// Retrieves a property value in as a string.
    /// </summary>
    /// <param name="xpath">The name of the setting</param>
    /// <param name="defaultValue">The default value of the setting (if it doesnt exist yet)</param>
    /// <returns>value of setting</returns>
    public string GetSetting(string xpath, string defaultValue)
    {
      // Check whether value is not in cache...
      if (settingsCache.Contains(xpath))
        // ... then return cached value
        return (string)settingsCache[xpath];

      // ... else retrieve it from the xml file...
      string value = defaultValue;
      // Runs only on the first request for this xpath. An invalid xpath throws XPathException
      // here, and nothing is cached.
      XmlNode node = settingsDocument.SelectSingleNode(xpath);
      // InnerText joins the text of all descendants, so an element with child elements returns
      // their texts run together.
      if (node != null)
        value = node.InnerText;
      // ... and cache it for later request
      settingsCache[xpath] = value;
      return value;
    }

    /// <summary>
    /// Save a property in as a string.
    /// </summary>
    /// <param name="xpath">The name of the setting</param>
    /// <param name="value">The new value of the setting (only cached if the node doesnt exist in the xml file)</param>
    public void SetSetting(string xpath, string value)
    {
      // overwrite value in xml file, this value
      XmlNode node = settingsDocument.SelectSingleNode(xpath);
      // No node is created when the xpath matches nothing, and only the first match is changed
      // when it matches several.
      if (node != null)
        node.InnerText = value;

      // The cache is updated even when no node matched. That value lives only in memory for this
      // process and is not written by Save.
      settingsCache[xpath] = value;
    }

    /// <summary>
    /// Will actually write everything to the configuration file
    /// </summary>
    public void Save()
    {
      // Overwrites the file the constructor loaded with the whole document, including edits made
      // through GetDocument or returned nodes.
      settingsDocument.Save(_dataDirectory + "settings.xml");
    }
    #endregion
    #region utils
    public string GetCountryName()
    {
      // Read on every call, so a change to the user's location is picked up, while the name table
      // itself is built only once.
      int geo = GetUserGeoID(GEOCLASS_NATION);
      
      // Fills the table only on first use. Because there is one instance, this runs once per
      // process. Ids have gaps, e.g. 13 has no entry.
      if (this.countryCodes == null)
      {
        this.countryCodes = new Hashtable();
        countryCodes[2] = "Antigua and Barbuda";
        countryCodes[3] = "Afghanistan";
        countryCodes[4] = "Algeria";
        countryCodes[5] = "Azerbaijan";
        countryCodes[6] = "Albania";
        countryCodes[7] = "Armenia";
        countryCodes[8] = "Andorra";
        countryCodes[9] = "Angola";
        countryCodes[10] = "American Samoa";
        countryCodes[11] = "Argentina";
        countryCodes[12] = "Australia";
        countryCodes[14] = "Austria";
        countryCodes[17] = "Bahrain";
        countryCodes[18] = "Barbados";
        countryCodes[19] = "Botswana";
        countryCodes[20] = "Bermuda";
        countryCodes[21] = "Belgium";
        countryCodes[22] = "Bahamas, The";
        countryCodes[23] = "Bangladesh";
        countryCodes[24] = "Belize";
        countryCodes[25] = "Bosnia and Herzegovina";
        countryCodes[26] = "Bolivia";
        countryCodes[27] = "Myanmar";
        countryCodes[28] = "Benin";
        countryCodes[29] = "Belarus";
        countryCodes[30] = "Solomon Islands";
        countryCodes[32] = "Brazil";
        countryCodes[34] = "Bhutan";
        countryCodes[35] = "Bulgaria";
        countryCodes[37] = "Brunei";
        countryCodes[38] = "Burundi";
        countryCodes[39] = "Canada";
        countryCodes[40] = "Cambodia";
        countryCodes[41] = "Chad";
        countryCodes[42] = "Sri Lanka";
        countryCodes[43] = "Congo";
        countryCodes[44] = "Congo (DRC)";
        countryCodes[45] = "China";
        countryCodes[46] = "Chile";
        countryCodes[49] = "Cameroon";
        countryCodes[50] = "Comoros";
        countryCodes[51] = "Colombia";
        countryCodes[54] = "Costa Rica";
        countryCodes[55] = "Central African Republic";
        countryCodes[56] = "Cuba";
        countryCodes[57] = "Cape Verde";
        countryCodes[59] = "Cyprus";
        countryCodes[61] = "Denmark";
        countryCodes[62] = "Djibouti";
        countryCodes[63] = "Dominica";
        countryCodes[65] = "Dominican Republic";
        countryCodes[66] = "Ecuador";
        countryCodes[67] = "Egypt";
        countryCodes[68] = "Ireland";
        countryCodes[69] = "Equatorial Guinea";
        countryCodes[70] = "Estonia";
        countryCodes[71] = "Eritrea";
        countryCodes[72] = "El Salvador";
        countryCodes[73] = "Ethiopia";
        countryCodes[75] = "Czech Republic";
        countryCodes[77] = "Finland";
        countryCodes[78] = "Fiji Islands";
        countryCodes[80] = "Micronesia";
        countryCodes[81] = "Faroe Islands";
        countryCodes[84] = "France";
        countryCodes[86] = "Gambia, The";
        countryCodes[87] = "Gabon";
        countryCodes[88] = "Georgia";
        countryCodes[89] = "Ghana";
        countryCodes[90] = "Gibraltar";
        countryCodes[91] = "Grenada";
        countryCodes[93] = "Greenland";
        countryCodes[94] = "Germany";
        countryCodes[98] = "Greece";
        countryCodes[99] = "Guatemala";
        countryCodes[100] = "Guinea";
        countryCodes[101] = "Guyana";
        countryCodes[103] = "Haiti";
        countryCodes[104] = "Hong Kong SAR";
        countryCodes[106] = "Honduras";
        countryCodes[108] = "Croatia";
        countryCodes[109] = "Hungary";
        countryCodes[110] = "Iceland";
        countryCodes[111] = "Indonesia";
        countryCodes[113] = "India";
        countryCodes[114] = "British Indian Ocean Territory";
        countryCodes[116] = "Iran";
        countryCodes[117] = "Israel";
        countryCodes[118] = "Italy";
        countryCodes[119] = "Côte d'Ivoire";
        countryCodes[121] = "Iraq";
        countryCodes[122] = "Japan";
        countryCodes[124] = "Jamaica";
        countryCodes[125] = "Jan Mayen";
        countryCodes[126] = "Jordan";
        countryCodes[127] = "Johnston Atoll";
        countryCodes[129] = "Kenya";
        countryCodes[130] = "Kyrgyzstan";
        countryCodes[131] = "North Korea";
        countryCodes[133] = "Kiribati";
        countryCodes[134] = "Korea";
        countryCodes[136] = "Kuwait";
        countryCodes[137] = "Kazakhstan";
        countryCodes[138] = "Laos";
        countryCodes[139] = "Lebanon";
        countryCodes[140] = "Latvia";
        countryCodes[141] = "Lithuania";
        countryCodes[142] = "Liberia";
        countryCodes[143] = "Slovakia";
        countryCodes[145] = "Liechtenstein";
        countryCodes[146] = "Lesotho";
        countryCodes[147] = "Luxembourg";
        countryCodes[148] = "Libya";
        countryCodes[149] = "Madagascar";
        countryCodes[151] = "Macao SAR";
        countryCodes[152] = "Moldova";
        countryCodes[154] = "Mongolia";
        countryCodes[156] = "Malawi";
        countryCodes[157] = "Mali";
        countryCodes[158] = "Monaco";
        countryCodes[159] = "Morocco";
        countryCodes[160] = "Mauritius";
        countryCodes[162] = "Mauritania";
        countryCodes[163] = "Malta";
        countryCodes[164] = "Oman";
        countryCodes[165] = "Maldives";
        countryCodes[166] = "Mexico";
        countryCodes[167] = "Malaysia";
        countryCodes[168] = "Mozambique";
        countryCodes[173] = "Niger";
        countryCodes[174] = "Vanuatu";
        countryCodes[175] = "Nigeria";
        countryCodes[176] = "Netherlands";
        countryCodes[177] = "Norway";
        countryCodes[178] = "Nepal";
        countryCodes[180] = "Nauru";
        countryCodes[181] = "Suriname";
        countryCodes[182] = "Nicaragua";
        countryCodes[183] = "New Zealand";
        countryCodes[184] = "Palestinian Authority";
        countryCodes[185] = "Paraguay";
        countryCodes[187] = "Peru";
        countryCodes[190] = "Pakistan";
        countryCodes[191] = "Poland";
        countryCodes[192] = "Panama";
        countryCodes[193] = "Portugal";
        countryCodes[194] = "Papua New Guinea";
        countryCodes[195] = "Palau";
        countryCodes[196] = "Guinea-Bissau";
        countryCodes[197] = "Qatar";
        countryCodes[198] = "Reunion";
        countryCodes[199] = "Marshall Islands";
        countryCodes[200] = "Romania";
        countryCodes[201] = "Philippines";
        countryCodes[202] = "Puerto Rico";
        countryCodes[203] = "Russia";
        countryCodes[204] = "Rwanda";
        countryCodes[205] = "Saudi Arabia";
        countryCodes[206] = "St. Pierre and Miquelon";
        countryCodes[207] = "St. Kitts and Nevis";
        countryCodes[208] = "Seychelles";
        countryCodes[209] = "South Africa";
        countryCodes[210] = "Senegal";
        countryCodes[212] = "Slovenia";
        countryCodes[213] = "Sierra Leone";
        countryCodes[214] = "San Marino";
        countryCodes[215] = "Singapore";
        countryCodes[216] = "Somalia";
        countryCodes[217] = "Spain";
        countryCodes[218] = "St. Lucia";
        countryCodes[219] = "Sudan";
        countryCodes[220] = "Svalbard";
        countryCodes[221] = "Sweden";
        countryCodes[222] = "Syria";
        countryCodes[223] = "Switzerland";
        countryCodes[224] = "United Arab Emirates";
        countryCodes[225] = "Trinidad and Tobago";
        countryCodes[227] = "Thailand";
        countryCodes[228] = "Tajikistan";
        countryCodes[231] = "Tonga";
        countryCodes[232] = "Togo";
        countryCodes[233] = "São Tomé and Príncipe";
        countryCodes[234] = "Tunisia";
        countryCodes[235] = "Turkey";
        countryCodes[236] = "Tuvalu";
        countryCodes[237] = "Taiwan";
        countryCodes[238] = "Turkmenistan";
        countryCodes[239] = "Tanzania";
        countryCodes[240] = "Uganda";
        countryCodes[241] = "Ukraine";
        countryCodes[242] = "United Kingdom";
        countryCodes[244] = "United States";
        countryCodes[245] = "Burkina Faso";
        countryCodes[246] = "Uruguay";
        countryCodes[247] = "Uzbekistan";
        countryCodes[248] = "St. Vincent and the Grenadines";
        countryCodes[249] = "Venezuela";
        countryCodes[251] = "Vietnam";
        countryCodes[252] = "Virgin Islands";
        countryCodes[253] = "Vatican City";
        countryCodes[254] = "Namibia";
        countryCodes[258] = "Wake Island";
        countryCodes[259] = "Samoa";
        countryCodes[260] = "Swaziland";
        countryCodes[261] = "Yemen";
        countryCodes[263] = "Zambia";
        countryCodes[264] = "Zimbabwe";
        countryCodes[269] = "Serbia";
        countryCodes[300] = "Anguilla";
        countryCodes[301] = "Antarctica";
        countryCodes[302] = "Aruba";
        countryCodes[303] = "Ascension Island";
        countryCodes[304] = "Ashmore and Cartier Islands";
        countryCodes[305] = "Baker Island";
        countryCodes[306] = "Bouvet Island";
        countryCodes[307] = "Cayman Islands";
        countryCodes[308] = "Channel Islands";
        countryCodes[309] = "Christmas Island";
        countryCodes[310] = "Clipperton Island";
        countryCodes[311] = "Cocos (Keeling) Islands";
        countryCodes[312] = "Cook Islands";
        countryCodes[313] = "Coral Sea Islands";
        countryCodes[314] = "Diego Garcia";
        countryCodes[315] = "Falkland Islands (Islas Malvinas)";
        countryCodes[317] = "French Guiana";
        countryCodes[318] = "French Polynesia";
        countryCodes[319] = "French Southern and Antarctic Lands";
        countryCodes[321] = "Guadeloupe";
        countryCodes[322] = "Guam";
        countryCodes[323] = "Guantanamo Bay";
        countryCodes[324] = "Guernsey";
        countryCodes[325] = "Heard Island and McDonald Islands";
        countryCodes[326] = "Howland Island";
        countryCodes[327] = "Jarvis Island";
        countryCodes[328] = "Jersey";
        countryCodes[329] = "Kingman Reef";
        countryCodes[330] = "Martinique";
        countryCodes[331] = "Mayotte";
        countryCodes[332] = "Montserrat";
        countryCodes[333] = "Netherlands Antilles";
        countryCodes[334] = "New Caledonia";
        countryCodes[335] = "Niue";
        countryCodes[336] = "Norfolk Island";
        countryCodes[337] = "Northern Mariana Islands";
        countryCodes[338] = "Palmyra Atoll";
        countryCodes[339] = "Pitcairn Islands";
        countryCodes[340] = "Rota Island";
        countryCodes[341] = "Saipan";
        countryCodes[342] = "South Georgia and the South Sandwich Islands";
        countryCodes[343] = "St. Helena";
        countryCodes[346] = "Tinian Island";
        countryCodes[347] = "Tokelau";
        countryCodes[348] = "Tristan da Cunha";
        countryCodes[349] = "Turks and Caicos Islands";
        countryCodes[351] = "Virgin Islands, British";
        countryCodes[352] = "Wallis and Futuna";
        countryCodes[15126] = "Isle of Man";
        countryCodes[19618] = "Macedonia, FYROM";
        countryCodes[21242] = "Midway Islands";
        countryCodes[7299303] = "Timor-Leste";
      }

      // geo is an int, which matches the boxed int keys. For example 94 returns "Germany", while
      // 13, or any id the table lacks, including a failure result from GetUserGeoID, returns
      // "other".
      if (this.countryCodes.ContainsKey(geo))
        return (string)this.countryCodes[geo];
      else
        return "other";
    }

    #endregion
    #endregion

  }
}
