namespace GSuiteAPI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Google.Apis.Util.Store;
    using MqCenCore;
    using MqUtilsNET;
    using Newtonsoft.Json;



    /// <summary>
    /// This DataStore is responsible for storing sensitive information in a centralized location,
    /// and retrieving it to be used throughout the application.
    /// </summary>
    public class GSuiteDataStore : IDataStore
    {
        private int _integrationRecID = 0;

        /// <summary>
        /// The first store makes the process-wide credential list; the stores share it, each one
        /// keeping its entries under keys that start with its integration ID. The list is used
        /// under lock (typeof(SessionGsuite)).
        /// </summary>
        public GSuiteDataStore(int integrationRecID, string token)
        {
            MqEventLog.LogInformation("GSuiteDataStore.GSuiteDataStore being created.");
            lock (typeof(SessionGsuite))
            {
                if (SessionGsuite.Credentials == null)
                    SessionGsuite.Credentials = new List<Item>();
            }
            _integrationRecID = integrationRecID;
        }


		// The following methods fix metadata issue where, after deleting the token from the google.com security portal
		// google would be unable to re-authorize the application because these methods for some reason were not being honored
        /// <summary>
        ///  Asynchronously clears all values in the data store.
        /// </summary>
        public async Task ClearAsync()
        {
            MqEventLog.LogInformation("GSuiteDataStore.ClearAsync: ");
            await Task.Run(() =>
            {
                // Empties the shared cache for every integration. Only memory is cleared; the
                // database copy stays, so the next GetAsync for a key without "oauth_" reloads it.
                lock (typeof(SessionGsuite))
                {
                    SessionGsuite.Credentials = null;
                    SessionGsuite.Credentials = new List<Item>();
                }
            });
        }

        /// <summary>
        /// Asynchronously deletes the given key
        /// </summary>
        /// <param name="key"></param>
        public async Task DeleteAsync<T>(string key)
        {
            MqEventLog.LogInformation("GSuiteDataStore.DeleteAsync: " + key);
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Key MUST have a value");
            }
            await Task.Run(() =>
            {
                // When no entry matches, item is null and Remove returns false without throwing,
                // so deleting an unknown key is a no-op. The database copy of a token is blanked
                // too, so that GetAsync does not load it again.
                lock (typeof(SessionGsuite))
                {
                    Item item = SessionGsuite.Credentials.Where(y => y.Key == _integrationRecID + ":" + key).FirstOrDefault();
                    SessionGsuite.Credentials.Remove(item);
                }
                if (!key.Contains("oauth_"))
                {
                    SaveTokenToDB("");
                }
            });
        }


        /// <summary>
        /// Retrieves the token from the session cache if it exists, otherwise, 
        /// retrieves from the database
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public Task<T> GetAsync<T>(string key)
        {
            T item = default(T);
            try
            {
                MqEventLog.LogInformation("GSuiteDataStore.GetAsync: external key:" + key);
                if (string.IsNullOrEmpty(key))
                {
                    throw new ArgumentException("Key MUST have a value");
                }
                // The lookup runs synchronously and the result is wrapped in an already completed
                // task.
                Item lukupItem = null;
                lock (typeof(SessionGsuite))
                {
                    lukupItem = SessionGsuite.Credentials.Where(x => x.Key == _integrationRecID + ":" + key).FirstOrDefault();
                }
                if (lukupItem != null)
                {
                    MqEventLog.LogInformation("GSuiteDataStore.GetAsync, value found for key: " + key);
                    item = lukupItem != null ? JsonConvert.DeserializeObject<T>(lukupItem.Value) : default(T);
                }
                else
                {
                    MqEventLog.LogInformation("GSuiteDataStore.GetAsync, no entry found for key: " + key);
                    //Means the datastore was probably cleared, so load from DB - a bit slow though
                    string dbToken = null;
                    // Keys containing "oauth_" live only in memory. All other keys map to one
                    // database token per integration, and the key is not part of the database
                    // lookup.
                    if (!key.Contains("oauth_"))
                    {
                        dbToken = GetTokenFromDB(_integrationRecID);
                        // An empty database value, as written by ClearToken, leaves item at
                        // default(T). A value read here is not added to the cache, so every miss
                        // opens a new database session.
                        if (!string.IsNullOrEmpty(dbToken))
                        {
                            item = JsonConvert.DeserializeObject<T>(dbToken);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                // Errors inside GetTokenFromDB are logged there and come back as "", so only key
                // and JSON errors reach this rethrow.
                throw;
            }
            return Task.FromResult<T>(item);
        }

        /// <summary>
        /// Stores a given "value" with the key. First, stores in application cache, and then in the database
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public async Task StoreAsync<T>(string key, T value)
        {
            await Task.Run(() =>
            {
                try
                {
                    MqEventLog.LogInformation("GSuiteDataStore.StoreAsync, key: " + key);

                    // The value is serialized once, so the cache and the database hold the same
                    // JSON text.
                    string token = JsonConvert.SerializeObject(value);
                    // The cache is updated before the database. SaveTokenToDB logs its own errors
                    // and its result is ignored here, so a failed save still leaves the cache
                    // updated.
                    AddTokenToCache(token, _integrationRecID + ":" + key);
                    if (!key.Contains("oauth_"))
                    {
                        SaveTokenToDB(token);
                    }
                }
                catch (Exception e)
                {
                    MqEventLog.LogError(e);
                    MqEventLog.LogError("GSuiteDataStore.StoreAsync:" + e.InnerException?.Message);
                    throw e;
                }
            });
        }
        /// <summary>
        /// Add the token to an in memory application cache - fast and efficient for quick retrieval for users using system concurrently.
        /// </summary>
        /// <param name="token"></param>
        public void AddTokenToCache(string token, string key)
        {
            MqEventLog.LogInformation("Adding the token to the cache with key: " + key);
            // Keys stay unique because an entry is added only when none matches. SingleOrDefault
            // throws InvalidOperationException if two entries ever share a key.
            lock (typeof(SessionGsuite))
            {
                Item item = SessionGsuite.Credentials.SingleOrDefault(x => x.Key == key);
                if (item == null)
                {
                    SessionGsuite.Credentials.Add(new Item { Key = key, Value = token });
                    return;
                }
                item.Value = token;
            }
        }

        /// <summary>
        /// Clear the token from DB and app cache
        /// </summary>
        public void ClearToken()
        {
            // Clears this integration's in-memory entries and blanks its stored token.
            MqEventLog.LogInformation("GSuiteDataStore.ClearToken for integration:" + _integrationRecID, MqEventLog.EventLogLevel.Minimal);
            //Session cache
            lock (typeof(SessionGsuite))
            {
                SessionGsuite.Credentials.RemoveAll(x => x.Key.StartsWith(_integrationRecID + ":"));
            }
            //DB
            SaveTokenToDB("");
        }

        /// <summary>
        /// Gets the token from the database - done only when loading data after some downtime
        /// </summary>
        /// <returns></returns>
        private string GetTokenFromDB(int integrationRecordID)
        {
            // Returns "" when no rule is found and on any error, so callers see both as "no
            // token".
            string DBToken = "";
            ImportRule iRule = null;

            try
            {
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile);
                // An ID of 0 falls back to the first Users/GSuite import rule. SaveTokenToDB has
                // no such fallback and always looks up _integrationRecID.
                if (integrationRecordID != 0)
                {
                    iRule = ImportRuleCollection.Get(integrationRecordID, session);
                }
                else
                {
                    iRule = ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.GSuite, session);
                }
                if (iRule != null)
                {
                    DBToken = MqCenUtils.IfNull(iRule.DtsRecord.GetFieldValue(ConfigurationItem.DtsFields.Configuration.ID));
                    MqEventLog.LogInformation("GSuiteDataStore.GetTokenFromDB, token found: " + !string.IsNullOrEmpty(DBToken));
                }
                session.CloseSession();
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return DBToken;
        }

        /// <summary>
        /// Saves the token to the database
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        private bool SaveTokenToDB(string token)
        {
            // Stays false when the rule does not exist or the update throws.
            bool done = false;
            try
            {
                MqEventLog.LogInformation("Updating the Google config token");
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile);

                ImportRule gSuiteAuthInfo = ImportRuleCollection.Get(_integrationRecID, session);

                if (gSuiteAuthInfo != null)
                {
                    FieldValueCollection setFVs = new FieldValueCollection(session.Projects.Get(VNProject.ProjTemplate.SystemProperties));
                    setFVs.Add(ConfigurationItem.DtsFields.Configuration, token);
                    done = gSuiteAuthInfo.DtsRecord.Update(setFVs, false);
                }
                session.CloseSession();
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return done;
        }
    }
}
