/*
 * Adds or multiplies currency amounts sent as locale-formatted query strings and returns the
 * answer formatted in the same locale. APlusB_Curr sums V1 and V2; ATimesB_Curr multiplies the
 * integer quantity Q by the amount V. Both parse with NumberStyles.Currency under the culture
 * named in L and treat an empty amount as zero. They return "0" when anything throws, such as an
 * unknown culture name or text that cannot be parsed.
 */
using System;
using System.Globalization;
using System.Web.Mvc;
using MqCenCore;
using MqUtilsNET;

namespace ServiceCensusCore.Controllers
{
	public class VNMathCalcController : Controller
	{
		[AllowAnonymous]
		public string APlusB_Curr()
		{
			try
			{
				decimal value1 = 0;
				decimal value2 = 0;
				var sVal = MqCenUtils.IfNull(Request.QueryString.Get("V1"));
				var sVal2 = MqCenUtils.IfNull(Request.QueryString.Get("V2"));
				var thisCultureStr = MqCenUtils.IfNull(Request.QueryString.Get("L"));
				MqEventLog.LogInformation("APlusB_Curr: val1=" + sVal + "; val2=" + sVal2 + "; locale=" + thisCultureStr,MqEventLog.EventLogLevel.Detail_02,"APlusB_Curr");
				CultureInfo cultureLoc = new CultureInfo(thisCultureStr);
				MqEventLog.LogInformation("APlusB_Curr: cultureLoc=" + cultureLoc.DisplayName,MqEventLog.EventLogLevel.Detail_02,"APlusB_Curr");
				if (sVal != "")
				{
					// NumberStyles.Currency accepts the culture's currency symbol, group
					// separators and parentheses for negatives. For example, "$1,234.50" under
					// en-US parses to 1234.50.
					value1 = decimal.Parse(sVal, NumberStyles.Currency, cultureLoc);
				}
				if (sVal2 != "")
				{
					value2 = decimal.Parse(sVal2, NumberStyles.Currency, cultureLoc);
				}
				decimal sum = value1 + value2;
				MqEventLog.LogInformation("APlusB_Curr returning " + sum.ToString(cultureLoc),MqEventLog.EventLogLevel.Detail_02,"APlusB_Curr");
				// The culture's general format adds no currency symbol. For example, 1234.50 + 10
				// under en-US returns "1244.50".
				return sum.ToString(cultureLoc);
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
				return "0";
			}
		}

		[AllowAnonymous]
		public string ATimesB_Curr()
		{
			try
			{
				decimal value = 0;
				// A non-numeric Q is handled by IfNullL, not by decimal parsing, so only V is read
				// with currency rules.
				int intVal = MqCenUtils.IfNullL(Request.QueryString.Get("Q"));
				var sVal = MqCenUtils.IfNull(Request.QueryString.Get("V"));
				var thisCultureStr = MqCenUtils.IfNull(Request.QueryString.Get("L"));
				MqEventLog.LogInformation("ATimesB_Curr: qty=" + intVal + "; val=" + sVal + "; locale=" + thisCultureStr,MqEventLog.EventLogLevel.Detail_02,"ATimesB_Curr");
				CultureInfo cultureLoc = new CultureInfo(thisCultureStr);
				MqEventLog.LogInformation("ATimesB_Curr: cultureLoc=" + cultureLoc.DisplayName,MqEventLog.EventLogLevel.Detail_02,"ATimesB_Curr");
				if (sVal != "")
				{
					value = decimal.Parse(sVal, NumberStyles.Currency, cultureLoc);
				}
				// Example: Q=3 and V="2.50" give 7.50, formatted with the culture's decimal
				// separator.
				decimal product = intVal * value;
				MqEventLog.LogInformation("ATimesB_Curr returning " + product.ToString(cultureLoc),MqEventLog.EventLogLevel.Detail_02,"ATimesB_Curr");
				return product.ToString(cultureLoc);
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
				return "0";
			}
		}
	}
}
