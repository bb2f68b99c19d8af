-- Data for the README's example (MariaDB): employee 200 whose job ended yesterday, with a
-- de-provisioning command for the resource of that job; employee 300, newly hired, with a
-- provisioning command, a help-desk action and a welcome mail.
INSERT INTO MqCenUsers.tblUser (nID, UserName, Full_Name, Status, Can_Log_In) VALUES
    (200, 'jdoe', 'John Doe', 1, -1), (300, 'asmith', 'Ann Smith', 1, -1);
INSERT INTO MqCenUsers.tblUser_Employment (nID, Job_Position, Job_Title, Department, Unit, End_Date, End_Time) VALUES
    (200, 7, 1, 3, 4, CURDATE() - INTERVAL 1 DAY, '1900-01-01 17:00:00'),
    (300, 8, 2, 3, 4, CURDATE() + INTERVAL 1 YEAR, '1900-01-01 17:00:00');
INSERT INTO MqCenActions.tblDts (nID, Name, Action_Type, Event_Type, Employee_ID, PrevAction, EarliestStartDate, Command, Description) VALUES
    (201, 'Disable account', 3, 2, 200, 0, NOW(), 'echo disabled %UserName%', NULL),
    (202, 'Create home folder', 3, 1, 300, 0, NOW(), 'mkdir -p /tmp/home-%UserName%', NULL),
    (203, 'Laptop for new hire', 1, 1, 300, 202, NOW(), NULL, 'Set up a laptop for %Full_Name%'),
    (204, 'Welcome', 4, 1, 300, 0, NOW(), '%UserName%@mail.test', 'Welcome, %Full_Name%');
INSERT INTO MqCenAssets.tblDts (nID, Name, Status, nUsageType, tShowInSummary) VALUES (600, 'Laptop 600', 22, 1, -1);
INSERT INTO MqCenAssets.tblEmpRes (nEmpID, nResID, nRoleID) VALUES (200, 600, 7);
INSERT INTO MqCenAssets.tblActRes (nActID, nResID, nStatus) VALUES (201, 600, 23);
