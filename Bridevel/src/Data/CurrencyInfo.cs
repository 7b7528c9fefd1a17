using System;
using System.Collections;
using System.Globalization;
using System.Threading;

namespace Bridevel.Data
{
  /// <summary>Class to retrieve information about a currency. </summary>
  [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
  public sealed class CurrencyInfo
  {
    private string currencyCode;
    private string languageCode;
    private string description;
    private NumberFormatInfo formatInfo;

    /// <summary>
    /// Shared across threads and instances, keyed by "CODE/culture-name", for example "EUR/de-DE".
    /// </summary>
    private static Hashtable numberFormatInfoCache = new Hashtable();

    // We create the CrossRef array containing the mapping from currency to Culture information. 
    // Currency codes are not culture specific (they have the same meaning in the UI Culture).

    // Source: http://www.oanda.com/site/services.html
    private class CrossRef
    {
      public string ISOCurrencyCode;
      public string [] ISOLanguageCodes;

      public CrossRef(string isoCurrencyCode, string isoLanguageCodes)
      {
        ISOCurrencyCode = isoCurrencyCode;
        // Culture names are comma separated. The first entry is the default culture that
        // LookupCulture falls back on.
        ISOLanguageCodes = isoLanguageCodes.Split(new char[] {','});
      }
    }

    /// <summary>
    /// Currency codes are matched case-insensitively by scanning the array in order, so the first
    /// entry for a code wins.
    /// </summary>
    private static CrossRef[] crossRefArray = new CrossRef[] {
      new CrossRef("AED", "ar-AE"),
		  new CrossRef("AFN", "ps-AF,prs-AF"),
      new CrossRef("ALL", "sq-AL"),
		  new CrossRef("AMD", "hy-AM"),
		  new CrossRef("ANG", "nl-NL,fy-NL"),
		  new CrossRef("AOA", "pt-PT"),
		  new CrossRef("ARS", "es-AR"),
		  new CrossRef("AUD", "en-AU"),
		  new CrossRef("AWG", "nl-NL"),
		  new CrossRef("AZM", "az-Cyrl-AZ,az-Latn-AZ"),
		  new CrossRef("AZN", "az-Cyrl-AZ,az-Latn-AZ"),
		  new CrossRef("BAM", "bs-Cyrl-BA,bs-Latn-BA,hr-BA,sr-Cyrl-BA,sr-Latn-BA"),
		  new CrossRef("BDT", "bn-BD"),
		  new CrossRef("BGL", "bg-BG"),
		  new CrossRef("BGN", "bg-BG"),
		  new CrossRef("BHD", "ar-BH"),
		  new CrossRef("BND", "ms-BN"),
		  new CrossRef("BOB", "es-BO"),
		  new CrossRef("BRL", "pt-BR"),
		  new CrossRef("BYB", "be-BY"),
		  new CrossRef("BYR", "be-BY"),
		  new CrossRef("BZD", "en-BZ"),
		  new CrossRef("CAD", "en-CA,fr-CA"),
		  new CrossRef("CHF", "de-CH,fr-CH,it-CH,de-LI"),
		  new CrossRef("CLP", "es-CL"),
		  new CrossRef("CNY", "zh-CN"),
		  new CrossRef("COP", "es-CO"),
		  new CrossRef("CRC", "es-CR"),
		  new CrossRef("CZK", "cs-CZ"),
		  new CrossRef("DKK", "da-DK,fo-FO"),
		  new CrossRef("DOP", "es-DO"),
		  new CrossRef("DZD", "ar-DZ"),
		  new CrossRef("EEK", "et-EE"),
		  new CrossRef("EGP", "ar-EG"),
		  new CrossRef("ETB", "am-ET"),
		  new CrossRef("EUR", "de-DE,de-AT,nl-BE,fr-BE,es-ES,ca-ES,eu-ES,gl-ES,fi-FI,sv-FI," +
                    "fr-FR,el-GR,en-IE,it-IT,de-LU,fr-LU,fr-MC,nl-NL,pt-PT,sl-SI,sk-SK"),
		  new CrossRef("GBP", "en-GB"),
		  new CrossRef("GEL", "ka-GE"),
		  new CrossRef("GTQ", "es-GT"),
		  new CrossRef("HKD", "zh-HK"),
		  new CrossRef("HNL", "es-HN"),
		  new CrossRef("HRK", "hr-HR"),
		  new CrossRef("HUF", "hu-HU"),
		  new CrossRef("IDR", "id-ID"),
		  new CrossRef("ILS", "he-IL"),
		  new CrossRef("INR", "gu-IN,hi-IN,kn-IN,kok-IN,mr-IN,pa-IN,sa-IN,ta-IN,te-IN"),
		  new CrossRef("IQD", "ar-IQ"),
		  new CrossRef("IRR", "fa-IR"),
		  new CrossRef("ISK", "is-IS"),
		  new CrossRef("JMD", "en-JM"),
		  new CrossRef("JOD", "ar-JO"),
		  new CrossRef("JPY", "ja-JP"),
		  new CrossRef("KES", "sw-KE"),
		  new CrossRef("KGS", "ky-KG"),
		  new CrossRef("KHR", "km-KH"),
		  new CrossRef("KRW", "ko-KR"),
		  new CrossRef("KWD", "ar-KW"),
		  new CrossRef("KZT", "kk-KZ"),
		  new CrossRef("LAK", "lo-LA"),
		  new CrossRef("LBP", "ar-LB"),
		  new CrossRef("LKR", "si-LK"),
		  new CrossRef("LTL", "lt-LT"),
		  new CrossRef("LVL", "lv-LV"),
		  new CrossRef("LYD", "ar-LY"),
		  new CrossRef("MAD", "ar-MA"),
		  new CrossRef("MKD", "mk-MK"),
		  new CrossRef("MNT", "mn-MN"),
		  new CrossRef("MOP", "zh-MO"),
		  new CrossRef("MVR", "dv-MV"),
		  new CrossRef("MXN", "es-MX"),
		  new CrossRef("MYR", "ms-MY"),
		  new CrossRef("NIO", "es-NI"),
		  new CrossRef("NOK", "nb-NO,nn-NO"),
		  new CrossRef("NPR", "ne-NP"),
		  new CrossRef("NZD", "en-NZ"),
		  new CrossRef("OMR", "ar-OM"),
		  new CrossRef("PAB", "es-PA"),
		  new CrossRef("PEN", "es-PE"),
		  new CrossRef("PHP", "en-PH"),
		  new CrossRef("PKR", "ur-PK"),
		  new CrossRef("PLN", "pl-PL"),
		  new CrossRef("PYG", "es-PY"),
		  new CrossRef("QAR", "ar-QA"),
		  new CrossRef("ROL", "ro-RO"),
		  new CrossRef("RON", "ro-RO"),
		  new CrossRef("RSD", "sr-Cyrl-CS,sr-Latn-CS"),
		  new CrossRef("RUR", "ru-RU,tt-RU"),
		  new CrossRef("RUB", "ru-RU,tt-RU"),
		  new CrossRef("RWF", "rw-RW"),
		  new CrossRef("SAR", "ar-SA"),
		  new CrossRef("SEK", "sv-SE"),
		  new CrossRef("SGD", "zh-SG"),
		  new CrossRef("SIT", "sl-SI"),
		  new CrossRef("SKK", "sk-SK"),
		  new CrossRef("SYP", "ar-SY,syr-SY"),
		  new CrossRef("THB", "th-TH"),
		  new CrossRef("TJS", "tg-Cyrl-TJ"),
		  new CrossRef("TMT", "tk-TM"),
		  new CrossRef("TND", "ar-TN"),
		  new CrossRef("TRL", "tr-TR"),
		  new CrossRef("TRY", "tr-TR"),
		  new CrossRef("TTD", "en-TT"),
		  new CrossRef("TWD", "zh-TW"),
		  new CrossRef("UAH", "uk-UA"),
		  new CrossRef("USD", "en-US,en-CB,es-EC,es-PR,es-SV"),
		  new CrossRef("UYU", "es-UY"),
		  new CrossRef("UZS", "uz-Cyrl-UZ,uz-Latn-UZ"),
		  new CrossRef("VEB", "es-VE"),
		  new CrossRef("VEF", "es-VE"),
		  new CrossRef("VND", "vi-VN"),
		  new CrossRef("XOF", "wo-SN"),
		  new CrossRef("YER", "ar-YE"),
		  new CrossRef("YUN", "sr-Cyrl-CS,sr-Latn-CS"),
		  new CrossRef("ZAR", "af-ZA,en-ZA"),
		  new CrossRef("ZWD", "en-ZW"),
      new CrossRef("ZWL", "en-ZW")
      };

    /// <summary>Constructor as described below.</summary>
    /// <param name="currencyCode">Three letter currency code to specify the currency.</param>
    public CurrencyInfo(string currencyCode) : this(currencyCode, Thread.CurrentThread.CurrentUICulture)
    {
    }

    /// <summary>Constructor as described below.</summary>
    /// <param name="currencyCode">Three letter currency code to specify the currency.</param>
    /// <param name="uiCultureInfo">Current UI Culture information to initialize columns.</param>
    public CurrencyInfo(string currencyCode, CultureInfo uiCultureInfo)
    {
      this.currencyCode = currencyCode;

      // Returns null only when the code is not in crossRefArray.
      CultureInfo cultureInfo = LookupCulture(currencyCode, uiCultureInfo);

      if (cultureInfo == null)
        throw new DataManagerException("CurrencyInvalid", currencyCode);

      languageCode = cultureInfo.Name;
      // For example "EUR, Deutsch (Deutschland)" when the culture resolves to de-DE.
      description = this.currencyCode + ", " + cultureInfo.NativeName;
      formatInfo = cultureInfo.NumberFormat;
    }


    /// <summary>Gets the NumberFormatInfo object for a currency code for a given culture.</summary>
    /// <param name="currencyCode">Three letter currency code to specify the currency.</param>
    /// <param name="uiCultureInfo">Culture information to get culture.</param>
    /// <returns>Returns the NumberFormatInfo object</returns>
    public static NumberFormatInfo GetFormatInfo(string currencyCode, CultureInfo uiCultureInfo)
    {
      // Try to find the NumberFormatInfo in the NumberFormatInfo cache 
      string cacheName = currencyCode.ToUpper() + "/" +
        (uiCultureInfo == null ? Thread.CurrentThread.CurrentUICulture.Name : uiCultureInfo.Name);

      // Cache key upper-cases the code, so "eur" and "EUR" share one entry. A null culture is
      // keyed by the current UI culture, which matches what LookupCulture substitutes.
      NumberFormatInfo numberFormatInfoClone = (NumberFormatInfo)numberFormatInfoCache[cacheName];

      if (numberFormatInfoClone == null)
      {
        // The NumberFormatInfo wasn't found in the cache. Collect the informaiton from the 
        // Culture information passed and store a clone of the NumberFormatInfo object in the 
        // cache before returning the requested result to the user.

        CultureInfo cultureInfo = LookupCulture(currencyCode, uiCultureInfo);

        // If the culture information is know, we return it back to the user 
        if (cultureInfo != null)
        {
          numberFormatInfoClone = (NumberFormatInfo)cultureInfo.NumberFormat.Clone();
          // Writes are serialized and replace any entry another thread stored after the lookup above;
          // unknown codes are never cached, so they are looked up again on every call.
          lock (numberFormatInfoCache.SyncRoot)
            numberFormatInfoCache[cacheName] = numberFormatInfoClone;
        }
      }

      // A clone is returned so callers can modify their copy without altering the cached instance.
      return numberFormatInfoClone == null ? null : (NumberFormatInfo)numberFormatInfoClone.Clone();
    }

    /// <summary>Gets the NumberFormatInfo object for a currency code for a given culture.</summary>
    /// <param name="currencyCode">Three letter currency code to specify the currency.</param>
    /// <returns>Returns the NumberFormatInfo object</returns>
    public static NumberFormatInfo GetFormatInfo(string currencyCode)
    {
      return GetFormatInfo(currencyCode, Thread.CurrentThread.CurrentUICulture);
    }

    /// <summary>Gets the NumberFormatInfo for this instance.</summary>
    /// <param name="uiCultureInfo">Culture information to get culture.</param>
    /// <returns>Returns the NumberFormatInfo object.</returns>
    public NumberFormatInfo GetFormatInfo(CultureInfo uiCultureInfo)
    {
      return GetFormatInfo(currencyCode, uiCultureInfo);
    }

    /// <summary>Gets the NumberFormatInfo for this instance.</summary>
    /// <returns>Returns the NumberFormatInfo object.</returns>
    public NumberFormatInfo GetFormatInfo()
    {
      return GetFormatInfo(currencyCode);
    }

    /// <summary>Formats a number for a currency code.</summary>
    /// <param name="currencyCode">Three letter currency code to specify the currency.</param>
    /// <param name="format">Formatting string to apply.</param>
    /// <param name="value">Number to format.</param>
    /// <returns>Returns a string with the formatted number.</returns>
    public static string FormatNumber(string currencyCode, string format, object value)
    {
      NumberFormatInfo numberFormatInfo = GetFormatInfo(currencyCode);

      if (numberFormatInfo != null && value is IFormattable)
        try
        {
          return ((IFormattable)value).ToString(format, numberFormatInfo);
        }
        catch
        {
        }

      // Returns an empty string for an unknown code, a value that is not IFormattable, or an
      // invalid format string.
      return "";
    }

    /// <summary>Formats a number.</summary>
    /// <param name="format">Formatting string to apply.</param>
    /// <param name="value">Number to format.</param>
    /// <returns>Returns a string with the formatted number.</returns>
    public string FormatNumber(string format, object value)
    {
      if (formatInfo != null && value is IFormattable)
        try
        {
        return ((IFormattable)value).ToString(format, formatInfo);
        }
        catch
        {
        }

      return "";
    }

    /// <summary>Gets the 'scale' for a currency for a given culture.</summary>
    /// <param name="currencyCode">Three letter currency code to specify the currency.</param>
    /// <param name="uiCultureInfo">Culture information that identifies the language to use.</param>
    /// <returns>Returns the number of digits in a number associated with this instance.</returns>
    public static int GetScale(string currencyCode, CultureInfo uiCultureInfo)
    {
      // An unknown currency gives a scale of 0.
      return GetFormatInfo(currencyCode, uiCultureInfo) == null ? 0 : GetFormatInfo(currencyCode, uiCultureInfo).CurrencyDecimalDigits;
    }

    /// <summary>Gets the 'scale' for this instance for the current culture.</summary>
    /// <param name="currencyCode">Three letter currency code to specify the currency.</param>
    /// <returns>Returns the number of digits in a number associated with this instance.</returns>
    public static int GetScale(string currencyCode)
    {
      return GetScale(currencyCode, Thread.CurrentThread.CurrentUICulture);
    }

    /// <summary>Gets a list of currency codes that are supported by this module.</summary>
    /// <returns>Returns an array of currency codes.</returns>
    public static string[] GetSupportedCurrencies()
    {
      ArrayList currencyCodeList = new ArrayList();
      foreach (CrossRef crossRef in crossRefArray)
        currencyCodeList.Add(crossRef.ISOCurrencyCode);

      // Order follows crossRefArray, so superseded codes such as ROL and RON both appear.
      return (string[])currencyCodeList.ToArray(typeof(string));
    }

    /// <summary>Gets a list of culture codes that are supported for a currency by this module.</summary>
    /// <param name="currencyCode">Three letter currency code to specify the currency.</param>
    /// <returns>Returns an array of culture codes.</returns>
    public static string[] GetSupportedCultures(string currencyCode)
    {
      ArrayList cultureCodeList = new ArrayList();
      foreach (CrossRef crossRef in crossRefArray)
        if (string.Compare(crossRef.ISOCurrencyCode, currencyCode, true) == 0)
          for (int i = 0; i < crossRef.ISOLanguageCodes.Length; i++)
          {
            string isoLanguageCode = crossRef.ISOLanguageCodes[i];
            cultureCodeList.Add(isoLanguageCode);
          }

      return (string[])cultureCodeList.ToArray(typeof(string));
    }

    /// <summary>Checks whether a currency code is supported for this instance.</summary>
    /// <param name="currencyCode">Three letter currency code to specify the currency.</param>
    /// <returns>Returns if the currency code is supported. Returns a bool.</returns>
    public static bool IsValidCurrencyCode(string currencyCode)
    {
      foreach (CrossRef crossRef in crossRefArray)
        if ( string.Compare(crossRef.ISOCurrencyCode, currencyCode, true) == 0)
          return true;

      return false;
    }

    /// <summary>Gets the English name for a currency code.</summary>
    /// <param name="currencyCode">Three letter currency code to specify the currency.</param>
    /// <returns>Returns the name of the currency code.</returns>
    public static string GetCurrencyCodeName(string currencyCode)
    {
      foreach (CrossRef crossRef in crossRefArray)
        if (string.Compare(crossRef.ISOCurrencyCode, currencyCode, true) == 0)
          return new RegionInfo(new CultureInfo(crossRef.ISOLanguageCodes[0], false).LCID).CurrencyEnglishName;

      return null;
    }


    /// <summary>Text description of this instance.</summary>
    public string Description
    {
      get
      {
        return description;
      }
    }

    /// <summary>Gets the currency code for this instance.</summary>
    public string CurrencyCode
    {
      get
      {
        return currencyCode;
      }
    }

    /// <summary>Gets the culture name related to the currency code.</summary>
    public string LanguageCode
    {
      get
      {
        return languageCode;
      }
    }

    /// <summary> Returns the 'scale' for this instance.</summary>
    public int Scale
    {
      get
      {
        // Throws NullReferenceException only if formatInfo were never set; the constructor throws
        // before that can happen.
        return formatInfo.CurrencyDecimalDigits;
      }
    }

    /// <summary>Try to find the related culture for the currency code.</summary>
    /// <param name="currencyCode">Three letter currency code to specify the currency</param>
    /// <param name="cultureInfo">Culture information to initialize colum description for the culture.</param>
    /// <returns>Returns the culture information for the given currency code.</returns>
    private static CultureInfo LookupCulture(string currencyCode, CultureInfo cultureInfo)
    {
      // A null culture falls back to the current UI culture, the same one the cache key uses.
      if (cultureInfo == null)
        cultureInfo = Thread.CurrentThread.CurrentUICulture;

      // lookup the language ID and initialize the language information.
      CultureInfo returnCultureInfo = null;

      foreach (CrossRef crossRef in crossRefArray)
      {
        if (string.Compare(crossRef.ISOCurrencyCode, currencyCode, true) == 0)
        {
          // Search for a culture name match in the list of supported cultures
          int index;
          for (index = 0; index < crossRef.ISOLanguageCodes.Length; index++)
            if (string.Compare(crossRef.ISOLanguageCodes[index], cultureInfo.Name) == 0)
            {
              // The requested culture already uses this currency, so its own number format is kept
              // unchanged.
              returnCultureInfo = (CultureInfo)cultureInfo.Clone();
              break;
            }

          // The culture was found in the list of supported cultures, so we
          // have the NumberFormat to use for the full string
          if (returnCultureInfo != null)
            break;

          // If we didn't find it in the supported cultures list, use the
          // first default Culture returned in the list of supported cultures
          // Override the Currency Symbol that we have, because some cultures may use the 
          // same currency symbol for different ISO currency codes
          CultureInfo defaultCultureInfo = new CultureInfo(crossRef.ISOLanguageCodes[0]);

          // Otherwise the requested culture's layout is kept, but the symbol and decimal digits
          // are taken from the currency's default culture. The clone isolates these edits from the
          // caller's culture.
          returnCultureInfo = (CultureInfo)cultureInfo.Clone();

          // If the Currency Symbol of the default culture and user selected culture are the same
          // use the ISO Currency Symbol for the culture, else use the Currency Symbol of the default culture
          if (defaultCultureInfo.NumberFormat.CurrencySymbol == cultureInfo.NumberFormat.CurrencySymbol) 
          {
            RegionInfo temporaryRegionInfo = new RegionInfo(defaultCultureInfo.LCID);
            // When both cultures share a symbol, the ISO code is shown instead to keep different
            // currencies distinct. For example, a "$" culture showing AUD would display "AUD".
            returnCultureInfo.NumberFormat.CurrencySymbol = temporaryRegionInfo.ISOCurrencySymbol;
          }
          else
          {
            returnCultureInfo.NumberFormat.CurrencySymbol = defaultCultureInfo.NumberFormat.CurrencySymbol;
          }


          // Decimal digits come from the currency's own culture; JPY from ja-JP gives 0 whatever
          // the requested culture uses.
          returnCultureInfo.NumberFormat.CurrencyDecimalDigits = defaultCultureInfo.NumberFormat.CurrencyDecimalDigits;
          returnCultureInfo.NumberFormat.NumberDecimalDigits = defaultCultureInfo.NumberFormat.NumberDecimalDigits;
          
          break;
        }
      }

      return returnCultureInfo;
    }
  }
}
