/*
 * Serves JSON endpoints that list the fines with a balance owing, the charge-type choices and the
 * user-location choices, plus a POST endpoint that applies payments to fines. Each public action
 * gets a session from GetSession(true) and passes it to a private helper that does the data work.
 * The action then serializes the helper's result as its response. Both the helpers and the actions
 * log exceptions and swallow them. A failure therefore comes back as an empty JSON list, or as an
 * empty string or "False" from Update, rather than as an error.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using MqCenCore;
using MqUtilsNET;
using RecordImporter;

namespace ServiceCensusCore.Controllers
{
    public class InTouchController : Controller
    {
        /// <summary>
        /// Returns the fines as a JSON array. If GetSession throws, the exception is logged and the
        /// initial empty list is serialized.
        /// </summary>
        [Authorize]
        public String Get()
        {
            List<MqCenCore.InTouchRequestResponseEntities.FineResponse> response = new List<InTouchRequestResponseEntities.FineResponse>();

            try
            {
                // Passing true means the session is always built from the service logon info file,
                // never taken from WebSessionProxy.
                MqCensusSessionCore session = GetSession(true);
                response = GetFines(session);
                // GetFines catches its own exceptions, so this call is skipped only when
                // GetSession throws.
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception Ex)
            {
                MqEventLog.LogError(Ex);
            }
            return VNString.JSON_Serialize(response);
        }

        /// <summary>
        /// With true, it opens a new session under the fixed account name, using the session file
        /// named in the service logon info file. With false, it returns the session WebSessionProxy
        /// holds for this request. Every caller in this class passes true.
        /// </summary>
        private MqCensusSessionCore GetSession(bool authorized) 
        {
            if (authorized)
            {
                VNLogonInfoFile logonInfoFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                MqCensusSessionCore session = new MqCensusSessionCore();
                session.OpenTrustedSession("apisvc", logonInfoFile.CenSessionFile, "<TRUSTED_SESSION_SECRET>");
                return session;
            }
            else 
            {
                return WebSessionProxy.Get(Request);
            }
        }

        /// <summary>
        /// Follows the same flow as Get, serializing the charge-type choices instead of fines.
        /// </summary>
        [Authorize]
        public String Items()
        {
            List<MqCenCore.InTouchRequestResponseEntities.FineTypeResponse> response = new List<InTouchRequestResponseEntities.FineTypeResponse>();

            try
            {
                MqCensusSessionCore session = GetSession(true);
                response = GetFineTypes(session);
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception Ex)
            {
                MqEventLog.LogError(Ex);
            }
            return VNString.JSON_Serialize(response);
        }

        /// <summary>
        /// Follows the same flow as Get, serializing the location choices.
        /// </summary>
        [Authorize]
        public String Locations()
        {
            List<MqCenCore.InTouchRequestResponseEntities.LocationResponse> response = new List<InTouchRequestResponseEntities.LocationResponse>();

            try
            {
                MqCensusSessionCore session = GetSession(true);
                response = GetLocations(session);
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception Ex)
            {
                MqEventLog.LogError(Ex);
            }
            return VNString.JSON_Serialize(response);
        }

        /// <summary>
        /// The request is model-bound from the POST body. The reply is UpdateCharges' result as
        /// "True" or "False". A null request throws when its list is read; that exception is logged
        /// and the empty string is returned.
        /// </summary>
        [HttpPost]
        [Authorize]
        public String Update(MqCenCore.InTouchRequestResponseEntities.ChargeUpdatesRequest request)
        {
            String response = "";

            try
            {
                MqCensusSessionCore session = GetSession(true);
                response = UpdateCharges(session, request.chargeUpdates).ToString();
            }
            catch (Exception Ex)
            {
                MqEventLog.LogError(Ex);
            }
            return response;
        }

        /// <summary>
        /// Loads only the transactions with a balance owing and converts the whole collection to
        /// response objects. Any exception leaves the returned list empty.
        /// </summary>
        private List<MqCenCore.InTouchRequestResponseEntities.FineResponse> GetFines(MqCensusSessionCore session)
        {
            List<MqCenCore.InTouchRequestResponseEntities.FineResponse> response = new List<InTouchRequestResponseEntities.FineResponse>();

            try
            {

                MoneyTransactionCollection coll = new MoneyTransactionCollection(session);

                coll.Load_BalanceOwing();

                response = coll.Convert<List<InTouchRequestResponseEntities.FineResponse>>();

            }
            catch (Exception Ex)
            {
                MqEventLog.LogError(Ex);
            }
            return response;
        }

        private List<MqCenCore.InTouchRequestResponseEntities.FineTypeResponse> GetFineTypes(MqCensusSessionCore session)
        {
            List<MqCenCore.InTouchRequestResponseEntities.FineTypeResponse> response = new List<InTouchRequestResponseEntities.FineTypeResponse>();

            try
            {

                VNProject accountProj = session.Projects.Get(VNProject.ProjTemplate.Accounts);

                // Takes the choice list of the Charge_Type field of the Accounts project. Any
                // exception in this lookup is logged and leaves the list empty.
                List<CyneZo.ChoiceValue> fineTypes = accountProj.Fields.GetField(VNAction.DtsFields.Charge_Type).ChoiceValues.GetChoices(0);

                ChoiceListConverter converter = new ChoiceListConverter();

                response = converter.Convert<List<InTouchRequestResponseEntities.FineTypeResponse>>(fineTypes);

            }
            catch (Exception Ex)
            {
                MqEventLog.LogError(Ex);
            }
            return response;
        }

        private List<MqCenCore.InTouchRequestResponseEntities.LocationResponse> GetLocations(MqCensusSessionCore session)
        {
            List<MqCenCore.InTouchRequestResponseEntities.LocationResponse> response = new List<InTouchRequestResponseEntities.LocationResponse>();

            try
            {

                VNProject usersProj = session.Projects.Get(VNProject.ProjTemplate.UserAccounts);

                // Takes the choice list of the Location field of the UserAccounts project,
                // following the same pattern as GetFineTypes.
                List<CyneZo.ChoiceValue> locations = usersProj.Fields.GetField(UserAccount.DtsFields.Location).ChoiceValues.GetChoices(0);

               ChoiceListConverter converter = new ChoiceListConverter();

               response = converter.Convert<List<InTouchRequestResponseEntities.LocationResponse>>(locations);

            }
            catch (Exception Ex)
            {
                MqEventLog.LogError(Ex);
            }
            return response;
        }

        /// <summary>
        /// Returns true only if no update hits an unknown fineId, no ApplyPayment call fails and
        /// nothing throws. An empty list returns true, and a null list throws in foreach and
        /// returns false. A missing fine sets false but the loop continues, so later payments are
        /// still applied. An exception ends the loop, but payments already applied stay in place.
        /// </summary>
        private bool UpdateCharges(MqCensusSessionCore session, List<MqCenCore.InTouchRequestResponseEntities.ChargeUpdateRequest> chargeUpdates)
        {
            bool response = true;

            try
            {

                foreach (InTouchRequestResponseEntities.ChargeUpdateRequest update in chargeUpdates)
                {
                    //retrieve the money transaction

                    MoneyTransactionCollection coll = new MoneyTransactionCollection(session);

                    // A new collection is created and fully loaded for every update in the list.
                    coll.Load();

                    if ( coll.Exists(update.fineId) )
                    {
                        MoneyTransaction fine = coll.Get(update.fineId);
                        if (fine != null)
                        {
                            //crete a payment

                            MoneyTransactionPayment payment = new MoneyTransactionPayment();
                        
                            // If Convert rejects the update, the payment is skipped and the result
                            // is not changed.
                            if ( payment.Convert(update))
                            {
                                if (!fine.ApplyPayment(session.Projects.Get(VNProject.ProjTemplate.Accounts), payment))
                                {
                                    response = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        response = false;
                    }

                }
            }
            catch (Exception Ex)
            {
                MqEventLog.LogError(Ex);
                response = false;
            }
            return response;
        }
    }
}
