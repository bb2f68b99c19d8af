-- Example import rules for the README (MariaDB): one rule per job, the services at the stand-in on port 8765.
INSERT INTO MqCenConfig.tblDts (nID, RuleName, Enabled, AutoRun, ImportEntity, SourceType, ServiceURL, Username, Password, ClientID, SecretKey, EntitiesToSynchronize) VALUES
 (101, 'Staff file', 1, 1, 2, 1, NULL, NULL, NULL, NULL, NULL, NULL),
 (102, 'Device file', 1, 1, 1, 1, NULL, NULL, NULL, NULL, NULL, NULL),
 (103, 'JAMF', 1, 1, 1, 4, 'http://127.0.0.1:8765/', 'api', @jamf_password, NULL, NULL, 'Computers'),
 (107, 'JAMF mobile devices', 1, 1, 1, 4, 'http://127.0.0.1:8765/', 'api', @jamf_password, NULL, NULL, 'Mobile Devices'),
 (104, 'OneRoster', 1, 1, 2, 5, 'http://127.0.0.1:8765/', NULL, NULL, 'or-client', 'or-secret', NULL),
 (105, 'PowerSchool', 1, 1, 2, 6, 'http://127.0.0.1:8765/', NULL, NULL, 'ps-client', 'ps-secret', NULL);
UPDATE MqCenConfig.tblDts SET UniqueFields = 'Serial' WHERE nID = 102;
UPDATE MqCenConfig.tblDts SET TypesToImport_OneRoster = 'Students;Staff' WHERE nID = 1;
UPDATE MqCenConfig.tblDts SET TypesToImport_PowerSchool = 'Students;Staff' WHERE nID = 2;
INSERT INTO MqCenConfig.tblImportMappedFields (nID, nImportRuleID, tExternalFieldName, nFieldID, fCreateChoiceValIfMissing, fDisabled) VALUES
 (1001, 101, 'Login', 8041, 0, 0), (1002, 101, 'Employee', 8013, 0, 0), (1003, 101, 'Company', 8030, 1, 0),
 (1011, 102, 'Serial', 15036, 0, 0), (1012, 102, 'Type', 15005, 0, 0), (1013, 102, 'Device', 15026, 0, 0),
 (1021, 104, 'sourceId', 8012, 0, 0), (1022, 104, 'username', 8041, 0, 0), (1023, 104, 'familyName', 8025, 0, 0), (1024, 104, 'email', 8010, 0, 0),
 (1031, 105, 'id', 8014, 0, 0), (1032, 105, 'name.last_name', 8025, 0, 0), (1033, 105, 'contact_info.email', 8010, 0, 0),
 (1034, 105, 'emails.work_email', 8010, 0, 0), (1035, 105, 'EXT.u_students_extension.locker', 8027, 0, 0);
-- Mobile devices get no asset type from JAMF: the rule's default value gives it (2 Laptop).
INSERT INTO MqCenConfig.tblImportDefaultValues (nID, nImportRuleID, nFieldID, tDefaultValue) VALUES (1101, 107, 15005, '2');
