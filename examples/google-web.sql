-- Example Google integration for the web service's Google routes (README, 009; MariaDB): Directory, Drive and
-- OAuth at the stand-in on port 8766, devices and users of /Schools (users into Students); the service's own
-- address (PublicURL) on port 8090; and a caller's logon with token 'readme-token'.
INSERT INTO MqCenConfig.tblDts (nID, RuleName, Enabled, ImportEntity, SourceType, Type, ServiceURL, ClientID, SecretKey, TenantID, Source_Filter_1, SyncUsers, Configuration) VALUES
 (108, 'Google web', 1, 1, 3, 1, 'http://127.0.0.1:8766/', 'g-client', 'g-secret', 'C01', '/Schools', 1, '');
INSERT INTO MqCenConfig.tblImportMappedGroups (nID, nImportRuleID, tExternalName, tInternalName) VALUES (108, 108, '/Schools', 'Students');
UPDATE MqCenConfig.tblDts SET PublicURL = 'http://127.0.0.1:8090/' WHERE nID = 1;
INSERT INTO Licenses_mdb.tblLogons (nID, tLogonName, tToken, dtLastAccess) SELECT COALESCE(MAX(nID), 0) + 1, 'portal', 'readme-token', NOW() FROM Licenses_mdb.tblLogons;
