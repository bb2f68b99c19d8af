/*
 * Runs the actions of one business rule against one record on request, and serves the default
 * view. TestActionsOnRecord always answers with the content "1", whether the input was null, the
 * project was not found, or an exception was logged.
 */
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using ServiceCensusCore;
using ServiceCensusCore.RequestEntities;
using System;
using System.Web;
using System.Web.Mvc;

namespace ServiceCensusCore.Controllers
{
    public class RulesActionsController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }

        [HttpGet]
        public ActionResult TestActionsOnRecord(BusinessRuleDtsRecord ruleOnDtsRecord)
        {
            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                if (ruleOnDtsRecord != null)
                {
                    // The project comes from the rule's ProjectID, and a null project is skipped
                    // without a log entry.
                    VNProject proj = session.Projects.Get(ruleOnDtsRecord.BusinessRule.ProjectID);
                    if (proj != null)
                    {
                        // Only the rule id is set on the new MqRule before ExecuteActions runs
                        // with the record id.
                        MqRule rule = new MqRule(proj.Session, proj);
                        rule.ID = ruleOnDtsRecord.BusinessRule.RuleID;
                        // Execute rule actions
                        rule.ExecuteActions(ruleOnDtsRecord.DtsRecordID);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return Content("1");
        }
    }
}
