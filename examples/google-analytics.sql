-- Example Google import rule for the README (MariaDB): Directory and OAuth at the stand-in on port 8766,
-- the token JSON kept as the web service keeps it, /Staff as the excluded (deprovisioned) OU; one lost asset.
INSERT INTO MqCenConfig.tblDts (nID, RuleName, Enabled, ImportEntity, SourceType, ServiceURL, ClientID, SecretKey, TenantID, Exclude, Configuration) VALUES
 (106, 'Google', 1, 1, 3, 'http://127.0.0.1:8766/', 'g-client', 'g-secret', 'C01', '/Staff', '{"refresh_token":"rt-good"}');
INSERT INTO MqCenAssets.tblDts (nID, Name, SerialNumber, AssetType, Status, LastActiveTime) VALUES (901, 'Lost laptop', 'SN-LOST', 2, 4, NOW());
