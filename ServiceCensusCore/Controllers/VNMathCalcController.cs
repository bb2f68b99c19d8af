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
				decimal result = 0;
				decimal result2 = 0;
				var sVal = MqCenUtils.IfNull(Request.QueryString.Get("V1"));
				var sVal2 = MqCenUtils.IfNull(Request.QueryString.Get("V2"));
				var thisCultureStr = MqCenUtils.IfNull(Request.QueryString.Get("L"));
				MqEventLog.LogInformation("APlusB_Curr: val1=" + sVal + "; val2=" + sVal2 + "; locale=" + thisCultureStr,MqEventLog.EventLogLevel.Detail_02,"APlusB_Curr");
				CultureInfo cultureLoc = new CultureInfo(thisCultureStr);
				MqEventLog.LogInformation("APlusB_Curr: cultureLoc=" + cultureLoc.DisplayName,MqEventLog.EventLogLevel.Detail_02,"APlusB_Curr");
				if (sVal != "")
				{
					result = decimal.Parse(sVal, NumberStyles.Currency, cultureLoc);
				}
				if (sVal2 != "")
				{
					result2 = decimal.Parse(sVal2, NumberStyles.Currency, cultureLoc);
				}
				decimal result3 = result + result2;
				MqEventLog.LogInformation("APlusB_Curr returning " + result3.ToString(cultureLoc),MqEventLog.EventLogLevel.Detail_02,"APlusB_Curr");
				return result3.ToString(cultureLoc);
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
				decimal result = 0;
				int intVal = MqCenUtils.IfNullL(Request.QueryString.Get("Q"));
				var sVal = MqCenUtils.IfNull(Request.QueryString.Get("V"));
				var thisCultureStr = MqCenUtils.IfNull(Request.QueryString.Get("L"));
				MqEventLog.LogInformation("ATimesB_Curr: qty=" + intVal + "; val=" + sVal + "; locale=" + thisCultureStr,MqEventLog.EventLogLevel.Detail_02,"ATimesB_Curr");
				CultureInfo cultureLoc = new CultureInfo(thisCultureStr);
				MqEventLog.LogInformation("ATimesB_Curr: cultureLoc=" + cultureLoc.DisplayName,MqEventLog.EventLogLevel.Detail_02,"ATimesB_Curr");
				if (sVal != "")
				{
					result = decimal.Parse(sVal, NumberStyles.Currency, cultureLoc);
				}
				decimal result2 = intVal * result;
				MqEventLog.LogInformation("ATimesB_Curr returning " + result2.ToString(cultureLoc),MqEventLog.EventLogLevel.Detail_02,"ATimesB_Curr");
				return result2.ToString(cultureLoc);
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
				return "0";
			}
		}
	}
}
